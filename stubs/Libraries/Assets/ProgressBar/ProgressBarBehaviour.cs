// Stand-in for the ProgressBar asset: keeps the value (0..100) it is given, draws no bar.
using UnityEngine;

namespace ProgressBar
{
	public partial class ProgressBarBehaviour : MonoBehaviour
	{
		public float Value { get; set; }
	}
}
