// Stand-in for the MasterAudio asset (DarkTonic): the scripts only import its namespace; it plays nothing.
using UnityEngine;

namespace DarkTonic.MasterAudio
{
	public partial class MasterAudio : MonoBehaviour
	{
	}
}
