// Stand-in for the Sky Master asset's other half of SkyMasterManager (its sky logic is not in the project): the weather enums and the fields the sky scripts read, kept as set; nothing is rendered.
namespace Nordarex.SKYMASTER
{
	public partial class SkyMasterManager
	{
		public enum Volume_Weather_types { Weather_Day, Weather_DayClear, Cloudy, SnowStorm, HeavyStorm, HeavyStormDark, Rain }
		public enum Weather_types { Weather_Day, Weather_DayClear, Cloudy, SnowStorm, HeavyStorm, HeavyStormDark, Rain }

		public float NightTimeMax = 22f;
		public float m_fRayleighScaleDepth;
		public float m_Kr = 1.3f;
		public float m_Km = 1f;
		public float SPEED = 1f;
		public float VolCloudTransp;
		public float WeatherSeverity;
		public float Max_sun_intensity = 1f;
		public float Rot_Sun_Y;
		public float Latitude;
		public float Longitude;
		public float L1Ambience;
		public float L1CloudSize = 1f;
		public float MoonSize = 1f;
	}
}
