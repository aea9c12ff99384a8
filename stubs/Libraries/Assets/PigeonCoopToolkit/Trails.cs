// Stand-in for the PigeonCoopToolkit trails asset: trail components keep their settings and emit nothing.
using UnityEngine;

namespace PigeonCoopToolkit.Effects.Trails
{
	public partial class TrailRenderer_Base : MonoBehaviour
	{
		public bool Emit;
	}

	public partial class SmokePlume : TrailRenderer_Base
	{
		public Vector3 ConstantForce;
	}
}

namespace PigeonCoopToolkit.Utillities
{
	[System.Serializable]
	public partial struct Range
	{
		public float Min, Max;
	}
}
