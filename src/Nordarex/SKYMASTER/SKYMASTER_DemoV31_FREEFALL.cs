/*
 * Draws an immediate-mode control panel on every OnGUI pass. Each slider and button writes its
 * result straight back to the SkyMasterManager found on SKYMASTER_OBJ, to the main camera, or to
 * the water's WaterHandlerSM. Start must run first, because it caches those components and seeds
 * the local sun speed and dome rotation that the sliders then drive. The HUD toggle is always
 * shown. While the HUD is on, sliders set sun speed, intensity, dome rotation, time of day and
 * camera height, and buttons switch water presets and the depth-cue objects.
 */
using UnityEngine;

namespace Nordarex.SKYMASTER {
	public class SKYMASTER_DemoV31_FREEFALL : MonoBehaviour
	{
		/// <summary>
		/// OnGUI compares this value with the manager's current time to latch set_sun_start.
		/// </summary>
		public float Sun_time_start = 14.43f;
		public bool HUD_ON = true;

		public GameObject DepthCue1;
		public GameObject DepthCue2;

		public GameObject SKYMASTER_OBJ;
		private SkyMasterManager SUNMASTER;
		private bool set_sun_start = false;

		private float Dome_rot;
		private float Camera_up;
		private float TOD;
		private float SPEED;
		private WaterHeightSM WaterHeightHandle;
		private WaterHandlerSM WaterHandler;
		/// <summary>
		/// Selects which controls OnGUI draws: 0 and 3 show the camera-height slider, and 2 hides
		/// the water preset buttons. It starts at 0.
		/// </summary>
		private int windowsON = 0;

		public Transform windowsSpot;
		public Transform underwaterSpot;
		public Transform AtollViewSpot;
		public Transform oceanSpot;
		public Transform boatSpot;
		public Transform boatSpot2;
		public Transform smokeSPOT;

		public GameObject farOceanplane;

		bool offsetsON = false;
		bool colorsON = false;

		void Start()
		{
			if (SKYMASTER_OBJ != null)
			{
				// SUNMASTER is dereferenced unconditionally below, so the scene must assign
				// SKYMASTER_OBJ and give it a SkyMasterManager.
				SUNMASTER = (SKYMASTER_OBJ.GetComponent(typeof(SkyMasterManager)) as SkyMasterManager);
			}
			SPEED = SUNMASTER.SPEED;
			SUNMASTER.Seasonal_change_auto = false;
			TOD = SUNMASTER.Current_Time;

			// Both water components are taken from the object that the manager's water reference
			// points to; OnGUI uses WaterHandler for the preset buttons.
			WaterHeightHandle = SUNMASTER.water.gameObject.GetComponent<WaterHeightSM>();
			WaterHandler = SUNMASTER.water.gameObject.GetComponent<WaterHandlerSM>();

			Dome_rot = SUNMASTER.Rot_Sun_Y;
		}

		void OnGUI()
		{
			// YY is the base column width in pixels, and column n starts at n * (YY + GUIOffsetX);
			// for example, column 6 starts at 6 * 105 = 630.
			float YY = 100.0f;
			float GUIoffset = 30f;
			string LABEL = "Disable HUD";
			if (!HUD_ON)
				LABEL = "Enable HUD";

			// This button is drawn outside the HUD check so a hidden HUD can be switched back on.
			if (GUI.Button(new Rect(2, 0.0f * GUIoffset, YY - 2, 22), LABEL))
			{
				if (HUD_ON)
					HUD_ON = false;
				else
					HUD_ON = true;
			}


			float GUIOffsetX = 5f;

			if (HUD_ON)
			{

				if (GUI.Button(new Rect(4f * (YY + GUIOffsetX), 0.0f, YY * 2, 22), "Toggle Depth cues"))
				{
					// The second cue always copies the first cue's state, so a single press brings
					// the two back into step even if they had differed.
					if (DepthCue1.activeInHierarchy)
					{
						DepthCue1.SetActive(false);
						DepthCue2.SetActive(false);
					}
					else
					{
						DepthCue1.SetActive(true);
						DepthCue2.SetActive(true);
					}
				}

				GUI.TextArea(new Rect(2, 1.0f * GUIoffset, 98, 20), "Sun Speed");
				// The slider starts from the cached SPEED, not the manager's value, and is written
				// back every frame, so while the HUD is on the panel's value replaces any other
				// change to SUNMASTER.SPEED.
				SPEED = GUI.HorizontalSlider(new Rect(2, 1.0f * GUIoffset + 25f, 98, 30), SPEED, 0.01f, 70f);
				SUNMASTER.SPEED = SPEED;

				GUI.TextArea(new Rect(2, 1.0f * GUIoffset + 50f, 98, 20), "Sun Intensity");
				SUNMASTER.Max_sun_intensity = GUI.HorizontalSlider(new Rect(2, 1.0f * GUIoffset + 25f + 50f, 98, 15), SUNMASTER.Max_sun_intensity, 0.5f, 3.5f);

				if (SUNMASTER.Terrain_controller != null)
				{
					// Light-shaft intensity follows the sun-intensity slider whenever a terrain
					// controller is present.
					SUNMASTER.Terrain_controller.Shafts_intensity = SUNMASTER.Max_sun_intensity;
				}

				if (windowsON == 0 || windowsON == 3)
				{
					GUI.TextArea(new Rect(6f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f, YY, 20), "Camera height");
					float start_up = 8800f;
					// The slider reads the camera's current height and writes it back, changing
					// only y and keeping x and z; its range is 8800 to 11850.
					Camera_up = GUI.HorizontalSlider(new Rect(6f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f + 25f, YY + 315f, 30), Camera.main.transform.position.y, start_up, 11850);
					Camera.main.transform.position = new Vector3 (Camera.main.transform.position.x, Camera_up, Camera.main.transform.position.z);

				}
				// This runs every frame even when the height slider is not drawn. It uses the last
				// stored Camera_up, which is 0 before any slider pass, so the far ocean plane
				// shows only at heights of 200 or less.
				if(Camera_up > 200)
				{
					if(farOceanplane.activeInHierarchy)
						farOceanplane.SetActive(false);

				}
				else
				{
					if(!farOceanplane.activeInHierarchy)
						farOceanplane.SetActive(true);
				}

				GUI.TextArea(new Rect(2f * (YY + GUIOffsetX), 1.0f * GUIoffset, YY, 20), "SkyDome rot");
				Dome_rot = GUI.HorizontalSlider(new Rect(2f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f, YY, 30), Dome_rot, 0, 360);
				SUNMASTER.Rot_Sun_Y = Dome_rot;

				GUI.TextArea(new Rect(1f * (YY + GUIOffsetX), 1.0f * GUIoffset, YY, 20), "Time of Day");
				// Reading Current_Time rather than TOD lets changes made elsewhere to the
				// manager's time move the slider; the range stops at 23.9.
				TOD = GUI.HorizontalSlider(new Rect(1f * (YY + GUIOffsetX), 1.0f * GUIoffset + 25f, YY, 20), SUNMASTER.Current_Time, 0, 23.9f);
				SUNMASTER.Current_Time = TOD;


				// The nine preset buttons are hidden only when windowsON is 2.
				if (!(windowsON == 2))
				{
					if (GUI.Button(new Rect(6f * (YY + GUIOffsetX), 30f, YY, 22), "Caribbean"))
					{
						WaterHandler.waterType = WaterHandlerSM.WaterPreset.Caribbean;
					}
					if (GUI.Button(new Rect(6f * (YY + GUIOffsetX), 0.0f, YY, 22), "Lake"))
					{
						WaterHandler.waterType = WaterHandlerSM.WaterPreset.Lake;
					}
					if (GUI.Button(new Rect(10f * (YY + GUIOffsetX), 0.0f, YY, 22), "Atoll"))
					{
						WaterHandler.waterType = WaterHandlerSM.WaterPreset.Atoll;


					}
					if (GUI.Button(new Rect(9f * (YY + GUIOffsetX), 0.0f, YY, 22), "Dark Ocean"))
					{
						WaterHandler.waterType = WaterHandlerSM.WaterPreset.DarkOcean;
					}
					if (GUI.Button(new Rect(8f * (YY + GUIOffsetX), 0.0f, YY, 22), "Focus Ocean"))
					{
						WaterHandler.waterType = WaterHandlerSM.WaterPreset.FocusOcean;
					}
					if (GUI.Button(new Rect(7f * (YY + GUIOffsetX), 0.0f, YY, 22), "Muddy Water"))
					{
						WaterHandler.waterType = WaterHandlerSM.WaterPreset.Muddy;
					}
					if (GUI.Button(new Rect(7f * (YY + GUIOffsetX), 30f, YY, 22), "River"))
					{
						WaterHandler.waterType = WaterHandlerSM.WaterPreset.River;
					}
					if (GUI.Button(new Rect(8f * (YY + GUIOffsetX), 30f, YY, 22), "Small Waves"))
					{
						WaterHandler.waterType = WaterHandlerSM.WaterPreset.SmallWaves;
					}
					if (GUI.Button(new Rect(9f * (YY + GUIOffsetX), 30f, YY, 22), "Ocean"))
					{
						WaterHandler.waterType = WaterHandlerSM.WaterPreset.Ocean;
					}
				}
			}

			// Latches to true on the first frame the manager's time differs from Sun_time_start,
			// even with the HUD hidden; nothing here resets it.
			if (SUNMASTER.Current_Time != Sun_time_start && !set_sun_start)
			{
				set_sun_start = true;
			}
		}
	}


}
