/*
 * Renders an IMGUI panel that edits a SkyMasterManager, the water's WaterHandlerSM and
 * WaterHeightSM, and the main camera's parent. Most sliders read their current value from the
 * object they edit on each pass, so they follow changes made elsewhere. Start caches these
 * components and must run before Update and OnGUI use them. Update eases the mesh terrain's fog
 * depth and exposure bias toward day or night targets, chosen by the sun's X rotation. OnGUI
 * always shows the HUD toggle and an Eclipse button; with the HUD on, it adds sky, location, date,
 * cloud, snow, water, boat, weather and camera-view controls.
 */
using UnityEngine;

namespace Nordarex.SKYMASTER {
	public class SKYMASTER_DemoV33_MOBILE : MonoBehaviour
	{
		public float Sun_time_start = 14.43f;
		public bool HUD_ON = true;

		public bool offsetsON = false;
		public bool colorsON = false;

		public GameObject SKYMASTER_OBJ;
		private SkyMasterManager SUNMASTER;
		private bool set_sun_start = false;

		public Material CloudMat1;
		public Material CloudMat2;
		public Material CloudMat3;
		public Material CloudMat4;
		int sky_preset = 11;

		int cloud_mat_counter = 0;

		private float Dome_rot;
		private float Camera_up;
		private float TOD;
		private float SPEED;
		private WaterHeightSM WaterHeightHandle;
		private WaterHandlerSM WaterHandler;
		private int windowsON = 0;

		public Transform planeVIEW;
		public Transform backVIEW;


		/// <summary>
		/// Tracks which parent the camera uses. It starts false, so the first press of the view
		/// button moves the camera under planeVIEW.
		/// </summary>
		bool inPlane = false;

		public Material SnowMat;


		void Start()
		{
			if (SKYMASTER_OBJ != null)
			{
				// Every method below dereferences SUNMASTER, so SKYMASTER_OBJ must be assigned and
				// must carry a SkyMasterManager.
				SUNMASTER = (SKYMASTER_OBJ.GetComponent(typeof(SkyMasterManager)) as SkyMasterManager);
			}
			SPEED = SUNMASTER.SPEED;
			SUNMASTER.Seasonal_change_auto = false;
			TOD = SUNMASTER.Current_Time;

			WaterHeightHandle = SUNMASTER.water.gameObject.GetComponent<WaterHeightSM>();
			WaterHandler = SUNMASTER.water.gameObject.GetComponent<WaterHandlerSM>();

			Dome_rot = SUNMASTER.Rot_Sun_Y;
		}


		void Update()
		{
			// A positive sun X rotation selects the day targets. Lerp with Time.deltaTime closes
			// that fraction of the remaining gap each frame. At 60 fps that is about 1.7% per
			// frame, or roughly 64% of the gap in one second, so values approach the target
			// without a hard jump.
			if (SUNMASTER.Rot_Sun_X > 0f)
			{
				SUNMASTER.Mesh_Terrain_controller.fog_depth = Mathf.Lerp(SUNMASTER.Mesh_Terrain_controller.fog_depth, 7.0f, Time.deltaTime);
				SUNMASTER.Mesh_Terrain_controller.ExposureBias = Mathf.Lerp(SUNMASTER.Mesh_Terrain_controller.ExposureBias, 0.02f, Time.deltaTime);

			}
			else
			{
				// Night targets: fog depth eases toward 0 and exposure bias toward 0.002.
				SUNMASTER.Mesh_Terrain_controller.fog_depth = Mathf.Lerp(SUNMASTER.Mesh_Terrain_controller.fog_depth, 0.00f, Time.deltaTime);
				SUNMASTER.Mesh_Terrain_controller.ExposureBias = Mathf.Lerp(SUNMASTER.Mesh_Terrain_controller.ExposureBias, 0.002f, Time.deltaTime);
			}

		}

		void OnGUI()
		{
			float YY = 100.0f;
			float GUIoffset = 30f;
			string LABEL = "Disable HUD";
			if (!HUD_ON)
				LABEL = "Enable HUD";

			if (GUI.Button(new Rect(2, 0.0f * GUIoffset, YY - 2, 22), LABEL))
			{
				if (HUD_ON)
					HUD_ON = false;
				else
					HUD_ON = true;
			}

			float GUIOffsetX = 5f;


			// Drawn outside the HUD check, so it works with the HUD hidden. It jumps the manager
			// to latitude -15, longitude 0 and day 120.1, and leaves the time of day unchanged.
			if (GUI.Button(new Rect(1*YY + 5, 0.0f * GUIoffset, YY-2, 22), "Eclipse"))
			{

				SUNMASTER.Latitude = -15;
				SUNMASTER.Longitude = 00;
				SUNMASTER.Current_Day = 120.1f;

			}

			if (HUD_ON)
			{

				GUI.TextArea(new Rect(2, 1.0f * GUIoffset, 98, 20), "Sun Speed");
				SPEED = GUI.HorizontalSlider(new Rect(2, 1.0f * GUIoffset + 25f, 98, 30), SPEED, 0.2f, 70f);
				SUNMASTER.SPEED = SPEED;

				GUI.TextArea(new Rect(2, 1.0f * GUIoffset + 50f, 98, 20), "Sun Intensity");
				SUNMASTER.Max_sun_intensity = GUI.HorizontalSlider(new Rect(2, 1.0f * GUIoffset + 25f + 50f, 98, 15), SUNMASTER.Max_sun_intensity, 0.5f, 2.5f);


				// Toggles between presets 11 and 0; any other value, such as 5, goes to 11 on the
				// next press. The label shows the current preset number.
				if(GUI.Button(new Rect(5f * (YY + GUIOffsetX), 0f, YY+50, 22), "Cycle sky presets:"+ SUNMASTER.Preset)) {

					if (SUNMASTER.Preset == 11)
						SUNMASTER.Preset = 0;
					else
						SUNMASTER.Preset = 11;
				}


				// The slider appears only when SnowMat is assigned, but it edits the manager's
				// SnowCoverage rather than the material.
				if (SnowMat != null)
				{
					GUI.TextArea(new Rect(2, 4.0f * GUIoffset, 98, 20), "Terrain cover");
					SUNMASTER.SnowCoverage = GUI.HorizontalSlider(new Rect(2, 4.0f * GUIoffset + 25f, 98, 15), SUNMASTER.SnowCoverage, 0f, 3.5f);

				}

				GUI.TextArea(new Rect(1 * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f, 98, 20), "Sky ambience");
				SUNMASTER.SkyColorationOffset = GUI.HorizontalSlider(new Rect(1 * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f + 50f, 98, 15), SUNMASTER.SkyColorationOffset, -0.4f, 0.4f);


				GUI.TextArea(new Rect(1 * (YY+ GUIOffsetX), 4.0f * GUIoffset, 98, 20), "Cloud glow");
				SUNMASTER.L1Ambience = GUI.HorizontalSlider(new Rect(1 * (YY + GUIOffsetX), 4.0f * GUIoffset + 25f, 98, 15), SUNMASTER.L1Ambience, 0f, 1.2f);

				GUI.TextArea(new Rect(1 * (YY + GUIOffsetX), 5.0f * GUIoffset+10, 98, 20), "Cloud size");
				SUNMASTER.L1CloudSize = GUI.HorizontalSlider(new Rect(1 * (YY + GUIOffsetX), 5.0f * GUIoffset + 25f+10, 98, 15), SUNMASTER.L1CloudSize, 0f, 2f);

				GUI.TextArea(new Rect(2 * (YY + GUIOffsetX), 5.0f * GUIoffset + 10, 98, 20), "Cloud cover");
				SUNMASTER.L1CloudCoverOffset = GUI.HorizontalSlider(new Rect(2 * (YY + GUIOffsetX), 5.0f * GUIoffset + 25f + 10, 98, 15), SUNMASTER.L1CloudCoverOffset, 0f, 0.2f);



				string VIEWLABEL = "Front of Plane View";
				if (inPlane)
					VIEWLABEL = "Behind Plane View";

				// The && short-circuit means that without a planeVIEW the button is never drawn
				// and cannot be pressed.
				if (planeVIEW != null && GUI.Button(new Rect(6f * (YY + GUIOffsetX), 0f, YY + 30, 22), VIEWLABEL))
				{
					if (inPlane)
					{
						inPlane = false;
						// Assigning transform.parent keeps the camera's world pose, so only the
						// local position is reset to 12 units above backVIEW. The rotation carried
						// over from the plane view stays as it was.
						Camera.main.transform.parent = backVIEW;
						Camera.main.transform.localPosition = new Vector3(0f, 12, 0f);
					}
					else
					{
						inPlane = true;
						// The forward direction is aligned to the plane first; then the local
						// offset puts the camera 17 units up and 19 units back along planeVIEW's
						// local axes.
						Camera.main.transform.parent = planeVIEW;
						Camera.main.transform.forward = planeVIEW.forward;
						Camera.main.transform.localPosition = new Vector3(0f, 17, -19f);
					}
				}

				GUI.TextArea(new Rect(2f * (YY + GUIOffsetX), 1.0f * GUIoffset, YY, 20), "Latitude="+SUNMASTER.Latitude);
				// The latitude range stops just short of ±90.
				SUNMASTER.Latitude = GUI.HorizontalSlider(new Rect(2f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f, YY, 30), SUNMASTER.Latitude, -89.99f, 89.99f);

				GUI.TextArea(new Rect(2f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f, YY, 20), "Longitude=" + SUNMASTER.Longitude);
				SUNMASTER.Longitude = GUI.HorizontalSlider(new Rect(2f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f +25f, YY, 30), SUNMASTER.Longitude, -180f, 180.0f);


				GUI.TextArea(new Rect(2 * (YY + GUIOffsetX), 4.0f * GUIoffset, YY, 20), "Moon size");

				SUNMASTER.MoonSize = GUI.HorizontalSlider(new Rect(2 * (YY + GUIOffsetX), 4.0f * GUIoffset + 25f, YY, 30), SUNMASTER.MoonSize, 0.035f, 5.0f);


				// The 365-pixel width gives the 0 to 365 day range about one day per pixel.
				GUI.TextArea(new Rect(3f * (YY + GUIOffsetX), 1.0f * GUIoffset, 365, 20), "Day=" + SUNMASTER.Current_Day);
				SUNMASTER.Current_Day = GUI.HorizontalSlider(new Rect(3f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f, 365, 30), SUNMASTER.Current_Day, 0f, 365f);

				GUI.TextArea(new Rect(1f * (YY + GUIOffsetX), 1.0f * GUIoffset, YY, 20), "Time ("+SUNMASTER.Current_Time.ToString("F2") + ")");
				// Unlike the other panel, this time slider runs up to a full 24.
				TOD = GUI.HorizontalSlider(new Rect(1f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f, YY, 20), SUNMASTER.Current_Time, 0, 24f);
				SUNMASTER.Current_Time = TOD;



				GUI.TextArea(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset+50f, YY, 20), "Wave height");
				// Only the y component of waterScaleOffset is set; x and z keep their values.
				WaterHandler.waterScaleOffset.y = GUI.HorizontalSlider(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f + 50f, YY, 20), WaterHandler.waterScaleOffset.y, 0, 3f);

				GUI.TextArea(new Rect(4f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f, YY, 20), "Boat Speed");
				WaterHeightHandle.BoatSpeed = GUI.HorizontalSlider(new Rect(4f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f + 50f, YY, 20), WaterHeightHandle.BoatSpeed, 0.3f, 5f);

				// Resets five water offsets to 0. FoamOffset and the wave-height scale keep their
				// values.
				if (GUI.Button(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f + 50f, YY, 20), "Reset water"))
				{
					WaterHandler.FresnelOffset = 0f;
					WaterHandler.FresnelBias = 0f;
					WaterHandler.BumpFocusOffset = 0f;
					WaterHandler.DepthColorOffset = 0f;
					WaterHandler.ShoreBlendOffset = 0f;
				}
				if (GUI.Button(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f + 50f + 25f, YY, 20), "Water controls"))
				{
					if (offsetsON)
						offsetsON = false;
					else
						offsetsON = true;
				}
				// The offset sliders are stacked 50 pixels apart below the Water controls button,
				// each 300 pixels wide (YY * 3).
				if (offsetsON)
				{
					GUI.TextArea(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f + 50f + 50f, YY * 1.0f, 20), "Fresnel Power");
					WaterHandler.FresnelOffset = GUI.HorizontalSlider(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f + 50f + 50f + 50f, YY * 3, 20), WaterHandler.FresnelOffset, -0.5f, 1.7905f);

					GUI.TextArea(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f + 50f + 100f, YY * 1.0f, 20), "Foam");
					WaterHandler.FoamOffset = GUI.HorizontalSlider(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f + 50f + 50f + 100f, YY * 3, 20), WaterHandler.FoamOffset, 0f, 24f);

					GUI.TextArea(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f + 50f + 150f, YY * 1.0f, 20), "Specular focus");
					WaterHandler.BumpFocusOffset = GUI.HorizontalSlider(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f + 50f + 50f + 150f, YY * 3, 20), WaterHandler.BumpFocusOffset, -4f, 4);

					GUI.TextArea(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f + 50f + 200f, YY * 1.0f, 20), "Depth Offset");
					WaterHandler.ShoreBlendOffset = GUI.HorizontalSlider(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f + 50f + 50f + 200f, YY * 3, 20), WaterHandler.ShoreBlendOffset, -0.155f, 0.1f);

					GUI.TextArea(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 50f + 50f + 250f, YY * 1.0f, 20), "Depth FX");
					WaterHandler.DepthColorOffset = GUI.HorizontalSlider(new Rect(5f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f + 50f + 50f + 250f, YY * 3, 20), WaterHandler.DepthColorOffset, -140f, 10);
				}


				// The condition reduces to having no current weather, or having one that is not
				// fading in, so the weather buttons disappear during a fade-in.
				if ((SUNMASTER.currentWeather != null && !(SUNMASTER.currentWeather.currentState == WeatherSM.Volume_Weather_State.FadeIn)) || SUNMASTER.currentWeather == null)
				{
					if (GUI.Button(new Rect(2f * (YY + GUIOffsetX), 0f, YY, 22), "Cloudy"))
					{
						SUNMASTER.currentWeatherName = SkyMasterManager.Volume_Weather_types.Cloudy;
					}
					if (GUI.Button(new Rect(3f * (YY + GUIOffsetX), 0f, YY, 22), "Snow"))
					{
						SUNMASTER.currentWeatherName = SkyMasterManager.Volume_Weather_types.SnowStorm;
					}
					if (GUI.Button(new Rect(4f * (YY + GUIOffsetX), 0f, YY, 22), "Rain"))
					{
						SUNMASTER.currentWeatherName = SkyMasterManager.Volume_Weather_types.HeavyStorm;
					}
				}

				// This latch sits inside the HUD block, so it is checked only while the HUD is
				// shown; nothing here resets it.
				if (SUNMASTER.Current_Time != Sun_time_start && !set_sun_start)
				{
					set_sun_start = true;
				}
			}
		}
	}


}
