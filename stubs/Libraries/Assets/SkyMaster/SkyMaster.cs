// Stand-in for the Sky Master asset's components that src/Nordarex lacks: they keep what is set and render nothing.
using UnityEngine;

namespace Nordarex.SKYMASTER
{
	public partial class AtmosphericScatteringSkyMaster : MonoBehaviour
	{
	}

	public partial class AtmosphericScatteringDeferredSkyMaster : MonoBehaviour
	{
	}

	public partial class SeasonalTerrainSKYMASTER : MonoBehaviour
	{
		public float Shafts_intensity, fog_depth, ExposureBias;
	}

	public partial class WeatherSM
	{
		public enum Volume_Weather_State { FadeIn }

		public Volume_Weather_State currentState;
	}

	public partial class WaterHandlerSM : MonoBehaviour
	{
		public enum WaterPreset { Caribbean, Lake, Atoll, DarkOcean, FocusOcean, Muddy, River, SmallWaves, Ocean }

		public WaterPreset waterType;
		public Vector3 waterScaleOffset;
		public float FresnelOffset, FresnelBias, BumpFocusOffset, DepthColorOffset, ShoreBlendOffset, FoamOffset;
	}

	public partial class WaterHeightSM : MonoBehaviour
	{
		public float BoatSpeed;
	}
}
