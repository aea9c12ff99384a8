using System.IO;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/** Settings System
 * <p>
 * Generates a menu where certain user variables can be set. </p>
 * The options which can be changed are
 * - Music Volume
 * - Sound Fx Volume
 * - Mouse Speed
 * - Autofind Music
 * - Live Gameplay Scoreboards
 * - Windowed
 * - Resolution
 * - Graphics Level
 * - Anti-Aliasing
 * - Vsync
 */
public class Settings : Menu
{

	// variables that control how the settings are displayed and iterated
	// mouse speed change value
	public float mouseSpeedScaler = 3f;

	// minimum user defined mouse speed is scaled to
	public float minMouseSpeed = 0.033f;

	// number of graphics level quality entries in Unity
	private int numQualitySettings = 4;

	// index of resolution in the resolution dropdown which is selected
	private int selectedResolutionIndex = -1;

	// true if the user changes any setting
	private bool changed, changedScreen;

	private bool initing = true;

	// physical screen resolutions allowed on the user's monitor
	private Resolution[] resolutions;

	private int changedQualitySetting = -1;

	public UIGamepadCompass okButtonCompass;


	// used to check approximately if song is currently in progress, this
	// prevents showing the warning message that restarting is required

	private bool isGameplayScene;

	private int qualityLevelWhenOpened;

	public static bool dialogOpen;

	Dictionary<string, int> itemIndices;

	public GameObject dialogRoot;

	public static bool extendedSettings = false;
	private static bool isPaginating = false;

	public static bool AllowAspect(int width, int height)
	{
	    return true; // Unity 2D with multiple aspect ratios
	}


	/**
	 * Called after the scene has been laoded and this script has been initialized
	 * - Read from preferences file and determine which values should
	 *   initialize the settings we show the player.
	 * - Sets up contents of the menu
	 */
	public override void Start()
	{
		dialogOpen = true;

		initing = true;

		// need to call super in order to write to the menu's contents array
		base.Start();

		numQualitySettings = QualitySettings.names.Length;

		List<Resolution> permissibleResolutions = new List<Resolution>();

		// build resolution array using only screen resolutions permissable by AllowAspect()
		for (int i = 0; i < Screen.resolutions.Length; i++)
		{
			if (AllowAspect(Screen.resolutions[i].width, Screen.resolutions[i].height))
				permissibleResolutions.Add(Screen.resolutions[i]);
		}

		// assign a default value to selected resolution index, may change it below
		for (int i = 0; i < permissibleResolutions.Count; i++)
		{
			if (permissibleResolutions[i].width == Screen.width)
			{
				if (permissibleResolutions[i].height == Screen.height)
				{
					selectedResolutionIndex = i;
					break; // stop searching for a default value
				}
			}
		}

		resolutions = permissibleResolutions.ToArray();


		// if in middle of a song, show the warning message that we need to rebuild
		// certain things, so graphics level and aa changes will take effect
		isGameplayScene = Application.loadedLevelName.Equals("GameplayTricky") ||
						  Application.loadedLevelName.Equals(Game.GetGameplaySceneName());

		qualityLevelWhenOpened = QualitySettings.GetQualityLevel();
		changedQualitySetting = qualityLevelWhenOpened;


		// contents must be initialized before calling activate
		// initialize gui items. callbacks are how we know what function to call when a user
		// changes value in gui. initial value is the value read from the preferences file.
		// last parameter specifies if the item should be checked or not initially.

		if (!extendedSettings)
		{
			buildOriginalSettings();
		}
		else
		{
			buildAS2InfoSettings();
		}



		UIGamepadManager.instance.HoverFocusTo(contents[0].gameObject, false);

		var lastSetting = contents[contents.Count - 1].GetComponentInChildren<UIGamepadCompass>();
		okButtonCompass.nextUp = lastSetting;
		lastSetting.nextDown = okButtonCompass;

		if (dialogRoot != null)
		{
			var cams = dialogRoot.GetComponentsInChildren<Camera>();
			foreach (var cam in cams)
			{
				cam.gameObject.AddComponent<RenderTargetReleaser>();
			}
		}
		initing = false;
	}

	private void buildOriginalSettings()
	{
		Item[] itemList = new Item[]
		{
			new SliderItem(Localization.localize("Music Volume"), changeMusicVolume,
				PlayerPrefs.GetFloat("Music Volume", 1f), 1f),
			new SliderItem(Localization.localize("Sound Effects Volume"), changeSFXVolume,
				Game.Instance.settings.sfxVolume, 1f),
			new SliderItem(Localization.localize("Mouse Speed"), changeMouseSpeed,
				Game.Instance.settings.mouseSpeed / mouseSpeedScaler, mouseSpeedScaler),
			new CheckItem(Localization.localize("Autofind Music"), changeAutofindMusic,
				SongScanner.scanningManuallyEnabledForThisSession, true),
			new CheckItem(Localization.localize("Live Gameplay Scoreboards"), changeLiveGameplayScoreboards,
				!Game.Instance.settings.blockGameplayLiveScoreboards),
			new CheckItem(Localization.localize("Scoreboard Comments"), changeScoreboardComments,
				!Game.Instance.settings.blockScoreboardComments),
			new SliderItem(Localization.localize("Resolution"), changeResolutionSlider,
				Mathf.Max(0f, (float)selectedResolutionIndex / (float)Mathf.Max(1, resolutions.Length - 1)),
				1f, resolutions.Length),
			new CheckItem(Localization.localize("Windowed"), changeWindowedMode,
				PlayerPrefs.GetInt("Screenmanager Is Fullscreen mode", 1) < 1),
			new SliderItem(Localization.localize(!isGameplayScene ? "Graphics Level" : "Graphics Level (requires song restart)"), changeGraphicDetailSlider,
				(float)QualitySettings.GetQualityLevel() / (float)(numQualitySettings - 1), 1f, numQualitySettings),
			new SliderItem(Localization.localize("Anti-Aliasing"), changeAASlider,
				(float)PlayerPrefs.GetInt("Antialiasing amount", 0) / 3, 1f, 4),
			new CheckItem(Localization.localize("Vsync"), changeVsync, PlayerPrefs.GetInt("Use Vsync", 0) > 0),
		};

		setContents(itemList, 12);

		itemIndices = new Dictionary<string, int>();
		for (int i = 0; i < itemList.Length; ++i)
		{
			if (itemList[i] is SliderItem)
				itemIndices.Add(((SliderItem)itemList[i]).name, i);
			else if (itemList[i] is ButtonItem)
				itemIndices.Add(((ButtonItem)itemList[i]).name, i);
			else if (itemList[i] is CheckItem)
				itemIndices.Add(((CheckItem)itemList[i]).name, i);
		}

		UpdateMusicVolPercentageDisplay();
		UpdateGraphicsLevelDisplayName();
		UpdateAADisplayName();
		UpdateResolutionDisplayText();
		UpdateMouseSpeedPercentageDisplay();
		UpdateSFXVolPercentageDisplay();
	}
	public void triggerChangePage ()
	{
		extendedSettings = !extendedSettings;
		isPaginating = true;
		Clicked_OK();
		isPaginating = false;
		GameObject.Instantiate(Resources.Load("SettingsPopup"));
	}
	private void buildAS2InfoSettings()
	{
		List<Item> itemList = new List<Item>{
			new SliderItem(!isGameplayScene ? "Target Frame Rate" : "Target Frame Rate (requires song restart)", changeTargetFrameRate,
				PlayerPrefs.GetInt("TargetFrameRate", 0) / 6f, 1f, 7),

			new CheckItem("Autoplay After Load", changeSkipLoadingScreen,
				PlayerPrefs.GetInt("Skip Loading Screen",0) > 0),
			new CheckItem("Autoplay Youtube Videos", changeAutoPlayYoutube,
				PlayerPrefs.GetInt("AutoPlay Youtube",0) > 0),
			new CheckItem("Skip Artificial Loading Delay", changeFastLoad,
				PlayerPrefs.GetInt("FastLoad",0) > 0),

			new CheckItem(Localization.localize(!isGameplayScene ? "Scoreboard colors" : "Scoreboard colors (requires song restart)"), changeScoreboardColor,
				!Game.Instance.settings.blockScoreboardColors),

			new CheckItem("No Hub Background (needs restart)", changeNoHubBackground,
				PlayerPrefs.GetInt("Disable Background",0) > 0),

			new CheckItem(Localization.localize("Rich Presences (needs restart)"), changeRPC, !Game.Instance.settings.blockRPC),
			new SliderItem("Track Start Delay", changeInitialPosition,
				PlayerPrefs.GetFloat("Initial Position", 5f) / 5f, 1f),

			new SliderItem("Music Fade-In Time", changeFadeInTime,
				PlayerPrefs.GetFloat("Fade-In Time", -1f) / 5f, 1f),
			new CheckItem("Disable Auto Song Change", changeAutoSongChange,
				PlayerPrefs.GetInt("Disable Auto Song Change",0) > 0),

			new CheckItem("Disable Local Cover Art", changeDisableCoverArt,
				PlayerPrefs.GetInt("DisableCoverArt",0) > 0),
			new CheckItem("Auto Vehicle Centering", changeAutoCenterVehicle,
				PlayerPrefs.GetInt("AutoCenterVehicle",1) > 0)
		};


		setContents(itemList.ToArray(), 12, 50f);
		itemIndices = new Dictionary<string, int>();

		for (int i = 0; i < itemList.Count; ++i)
		{
			if (itemList[i] is SliderItem)
				itemIndices.Add(((SliderItem)itemList[i]).name, i);
			else if (itemList[i] is ButtonItem)
				itemIndices.Add(((ButtonItem)itemList[i]).name, i);
			else if (itemList[i] is CheckItem)
				itemIndices.Add(((CheckItem)itemList[i]).name, i);
		}
		UpdateInitialPositionDisplay();
		UpdateFadeInTimeDisplay();
		UpdateTargetFrameRateDisplay();
	}
	void OnEnable()
	{
		// This is needed to clear the glow from the previous focused object when
		// going back to main menu from the Settings menu
		activate();
	}
	void OnDisable()
	{
		dialogOpen = false;
	}

	/**
	 * <summary> Called by onclick event of OK button at bottom of options. </summary>
	 * <remarks>
	 * Saves changed settings, applies screen and quality changes and closes the dialog. </remarks>
	 */
	public void Clicked_OK()
	{
		if (changed)
		{
			Logger.Log2("SAVING OPTIONS");
			Game.Instance.settings.save();


			// Replace the value of this one field in the extras.xml file.
			var unityProjectSiblingDirectory = Directory.GetParent(Application.dataPath).FullName;
			var extrasConfigFilePath = unityProjectSiblingDirectory + Path.DirectorySeparatorChar + "extras.xml";
			if(File.Exists(extrasConfigFilePath))
			{
				try
				{
					var xmlData = File.ReadAllText(extrasConfigFilePath);
					XmlDocument extrasDoc = new XmlDocument();
					extrasDoc.XmlResolver = null;
					extrasDoc.LoadXml(xmlData);

					var autocenterVehicleNode = extrasDoc.SelectSingleNode("/extras/controls/autocentervehicle");
					autocenterVehicleNode.InnerText = PlayerPrefs.GetInt("AutoCenterVehicle", 1) > 0 ? "true" : "false";
					extrasDoc.Save(extrasConfigFilePath);
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
					throw;
				}
			}
		}

		//Check for songs and show/hide bottom right "Play" button appropriately
		bool autoChange = PlayerPrefs.GetInt("Disable Auto Song Change", 0) > 0;
		
		var nav = UnityEngine.Object.FindObjectOfType<NavFrame>();
		if(autoChange || Playlist.songs == null || !Playlist.songs.Any())
		{
			nav.bottomPlaylistButton.gameObject.SetActive(false);
		}
		else
		{
			nav.bottomPlaylistButton.gameObject.SetActive(true);
		}

		// do not use Game.Instance.settings, there is no instance of Settings in main menu when we set the value.
		if (!Application.isEditor && changedScreen)
		{
			bool fullscreen = PlayerPrefs.GetInt("Screenmanager Is Fullscreen mode", 1) > 0;
			if (selectedResolutionIndex >= 0 && selectedResolutionIndex < resolutions.Length)
				Screen.SetResolution(resolutions[selectedResolutionIndex].width, resolutions[selectedResolutionIndex].height, fullscreen);
		}


		if (qualityLevelWhenOpened != changedQualitySetting)
		{
			ChangeAndSaveQualityLevelNow(changedQualitySetting);
			//Restart_skipLobby will skip N Prefab loading sequence which essentially skips the entire edge loading stuff since it's already done by the Initialize_Skip()
			if (isGameplayScene)
			{

				Game.Instance.restart_skipLobby = true;
				NavFrame.ChangeScene("RestartGameplay");
			}

		}

		// Might need to update Music volume
		Music.Instance.SetVolume(PlayerPrefs.GetFloat("Music Volume", 1f));

        ChangeToAALevel(PlayerPrefs.GetInt("Antialiasing amount", 0));

		if (!isPaginating)
		{
			// sent to NavFrame and menus to reset button presses
			Messenger.Broadcast("SettingsClosed", MessengerMode.DONT_REQUIRE_LISTENER);
		}


		if (dialogRoot != null)
		{
			var cams = dialogRoot.GetComponentsInChildren<Camera>();
			foreach (var cam in cams)
			{
				cam.targetTexture = null;
			}
			dialogRoot.SetActive(false);
			RageToolsExtension.SmartDestroy(dialogRoot);
		}
	}

	// Update display which shows starting point in current song where game will start
	public void UpdateInitialPositionDisplay()
	{
		float f = PlayerPrefs.GetFloat("Initial Position", 5f);
		contents[itemIndices[Localization.localize("Track Start Delay")]].BroadcastMessage("SetText2", f.ToString("#.#"));
	}

	// Update display of fade in time text
	public void UpdateFadeInTimeDisplay()
	{
		float f = PlayerPrefs.GetFloat("Fade-In Time", -1f);

		if (f < 0f)
		{
			contents[itemIndices[Localization.localize("Music Fade-In Time")]].BroadcastMessage("SetText2", "off");
			return;
		}

		contents[itemIndices[Localization.localize("Music Fade-In Time")]].BroadcastMessage("SetText2", f.ToString("#.#"));
	}

	// Update the display which shows user's target frame rate
	public void UpdateTargetFrameRateDisplay()
	{
		int tempIndex = PlayerPrefs.GetInt("TargetFrameRate", 0);
		string displayKey = !isGameplayScene ? "Target Frame Rate" : "Target Frame Rate (requires song restart)";

		if (tempIndex < 1)
		{
			contents[itemIndices[displayKey]].BroadcastMessage("SetText2", "unlimited");
			return;
		}

		int intRate = 1;
		switch (tempIndex)
		{
			case 1:
				intRate = 60;
				break;
			case 2:
				intRate = 120;
				break;
			case 3:
				intRate = 144;
				break;
			case 4:
				intRate = 165;
				break;
			case 5:
				intRate = 240;
				break;
			case 6:
				intRate = 360;
				break;
		}

		contents[itemIndices[displayKey]].BroadcastMessage("SetText2", "" + intRate);
	}


	// Update the display which shows user's mouse speed
	public void UpdateMouseSpeedPercentageDisplay()
	{
		float ms = Game.Instance.settings.mouseSpeed;
		contents[itemIndices[Localization.localize("Mouse Speed")]].BroadcastMessage("SetText2", (100 * ms).ToString("#") + "%");
	}


	// updates display which shows what user has set volume to
	public void UpdateMusicVolPercentageDisplay()
	{
		float mv = PlayerPrefs.GetFloat("Music Volume", 1f);
		if (mv == 0f)
		{
			contents[itemIndices[Localization.localize("Music Volume")]].BroadcastMessage("SetText2", "off");
			return;
		}

		contents[itemIndices[Localization.localize("Music Volume")]].BroadcastMessage("SetText2", (100 * mv).ToString("#") + "%");
	}


	// Update display which shows what percentage of volume user has set sfx to
	public void UpdateSFXVolPercentageDisplay()
	{
		float mv = Game.Instance.settings.sfxVolume;
		if (mv == 0f)
		{
			contents[itemIndices[Localization.localize("Sound Effects Volume")]].BroadcastMessage("SetText2", "off");
			return;
		}

		contents[itemIndices[Localization.localize("Sound Effects Volume")]].BroadcastMessage("SetText2", (100 * mv).ToString("#") + "%");
	}




	// Update display which shows what graphics level user has set
	public void UpdateGraphicsLevelDisplayName()
	{
		// the menu item title depends on whether the user is in a song, where a restart is required
		int indexOfMenuItem = 0;
		if (!itemIndices.ContainsKey(Localization.localize("Graphics Level")))
		{
			indexOfMenuItem = itemIndices[Localization.localize("Graphics Level (requires song restart)")];
		}
		else
		{
			indexOfMenuItem = itemIndices[Localization.localize("Graphics Level")];
		}

		contents[indexOfMenuItem].BroadcastMessage("SetText2", QualitySettings.names[changedQualitySetting], SendMessageOptions.RequireReceiver);
	}


	// Update display which shows what AA level user has set
	public void UpdateAADisplayName()
	{
		int currentAA = PlayerPrefs.GetInt("Antialiasing amount", 0);
		string aaName = "off";
		switch (currentAA)
		{
			case 1:
				aaName = "2x";
				break;
			case 2:
				aaName = "4x";
				break;
			case 3:
				aaName = "8x";
				break;
		}

		contents[itemIndices[Localization.localize("Anti-Aliasing")]].BroadcastMessage("SetText2", aaName, SendMessageOptions.RequireReceiver);
	}


	// Update display which shows user's selected resolution
	public void UpdateResolutionDisplayText()
	{
		string resolutionName = " ";
		if (selectedResolutionIndex >= 0 && selectedResolutionIndex < resolutions.Length)
			resolutionName = resolutions[selectedResolutionIndex].width + " x " + resolutions[selectedResolutionIndex].height;

		contents[itemIndices[Localization.localize("Resolution")]].BroadcastMessage("SetText2", resolutionName, SendMessageOptions.RequireReceiver);
	}

	public override void onBack()
	{
		if (changed)
			Game.Instance.settings.save();
		base.onBack();
	}

	public void changeFadeInTime(float pos)
	{
		changed = true;
		float newFadeInTime = pos * 5.0f;

		// when slider is all the way to left, set fade in to off
		if (newFadeInTime < 0.5f)
		{
			newFadeInTime = -1f;
			Music.s_volume = 1f;// set volume back since fade-in is off
		}
		else
			Music.s_volume = 0f; // turn volume off initially prior to fade in turning it back on

		newFadeInTime = (float)Math.Round(newFadeInTime, 1);
		PlayerPrefs.SetFloat("Fade-In Time", newFadeInTime);

		UpdateFadeInTimeDisplay();
	}

	public void changeTargetFrameRate(float x)
	{
		changed = true;

		int intFrameRate = Mathf.RoundToInt(6f * x);

		Debug.Log(intFrameRate);

		PlayerPrefs.SetInt("TargetFrameRate", intFrameRate);

		UpdateTargetFrameRateDisplay();
	}

	// called when user drags position slider
	public void changeInitialPosition(float pos)
	{
		changed = true;
		float newTrackStartDelay = pos * 5.0f;

		if (newTrackStartDelay < 0.1f)
			newTrackStartDelay = 0.1f;

		newTrackStartDelay = (float)Math.Round(newTrackStartDelay, 1);
		PlayerPrefs.SetFloat("Initial Position", newTrackStartDelay);

		UpdateInitialPositionDisplay();
	}

	public void changeSkipLoadingScreen(float state)
	{
		changed = true;
		PlayerPrefs.SetInt("Skip Loading Screen", (int)state);
	}

	public void changeAutoPlayYoutube(float state)
	{
		changed = true;
		PlayerPrefs.SetInt("AutoPlay Youtube", (int)state);
	}

	public void changeFastLoad(float state)
	{
		changed = true;
		PlayerPrefs.SetInt("FastLoad", (int)state);
	}

	public void changeNoHubBackground(float state)
	{
		changed = true;
		PlayerPrefs.SetInt("Disable Background", (int)state);
	}

	public void changeAutoSongChange(float state)
	{
		changed = true;
		PlayerPrefs.SetInt("Disable Auto Song Change", (int)state);
	}

	public void changeDisableCoverArt(float state)
	{
		changed = true;
		PlayerPrefs.SetInt("DisableCoverArt", (int)state);
	}

	public void changeAutoCenterVehicle(float state)
	{
		changed = true;
		PlayerPrefs.SetInt("AutoCenterVehicle", (int)state);
		Extras.autocenterVehicle = state > 0f; // Kickstart the change immediately.
	}

	public void changeVibration(float state)
	{
		changed = true;
		Game.Instance.settings.vibration = (state == 0) ? false : true;
	}

	public void changeAutofindMusic(float b)
	{
		changed = true;
		// user needs to restart scanning or restart game
		SongScanner.scanningManuallyEnabledForThisSession = (b > 0 ? true : false);
	}

	public void changeLiveGameplayScoreboards(float b)
	{
		changed = true;
		Game.Instance.settings.blockGameplayLiveScoreboards = (b > 0 ? false : true);
	}

	public void changeScoreboardComments(float b)
	{
		changed = true;
		Game.Instance.settings.blockScoreboardComments = (b > 0 ? false : true);
	}

	public void changeVsync(float b)
	{
		if (!initing)
			changedScreen = true;

		// do not use Game.Instance.settings. it is not initialized until we enter the gameplay scene
		if (!Application.isEditor)
		{
			PlayerPrefs.SetInt("Use Vsync", (b > 0) ? 1 : 0);
		}
	}

	public void changeWindowedMode(float b)
	{
		if (!initing)
			changedScreen = true;

		// do not use Game.Instance.settings, there is no instance when we set the value.
		if (!Application.isEditor)
		{
			PlayerPrefs.SetInt("Screenmanager Is Fullscreen mode", (b > 0) ? 0 : 1);
		}
	}
	public static void SetResolutionInPlayerPrefs(int width, int height)
	{
		PlayerPrefs.SetInt("Screenmanager Resolution Width", width);
		PlayerPrefs.SetInt("Screenmanager Resolution Height", height);
	}

	public void changeResolutionSlider(float x)
	{
		if (!Application.isEditor)
		{
			if (!initing)
				changedScreen = true;

			selectedResolutionIndex = Mathf.RoundToInt((resolutions.Length - 1) * x);
			if (selectedResolutionIndex >= 0 && selectedResolutionIndex < resolutions.Length)
				SetResolutionInPlayerPrefs(resolutions[selectedResolutionIndex].width, resolutions[selectedResolutionIndex].height);

			UpdateResolutionDisplayText();
		}
	}

	public static void ChangeToAALevel(int currentAA)
	{
		if (!Application.isEditor)
		{
			switch (currentAA)
			{
				case 1:
					QualitySettings.antiAliasing = 2;
					break;
				case 2:
					QualitySettings.antiAliasing = 4;
					break;
				case 3:
					QualitySettings.antiAliasing = 8;
					break;
				default:
					QualitySettings.antiAliasing = 0;
					break;
			}
		}
	}

    public static void ChangeAndSaveQualityLevelNow (int newLevel)
	{
		bool applyExpensiveChanges = true;

		// do not use Game.Instance.settings, there is no instance of Settings in main menu when we set the value.
		if (!Application.isEditor)
		{
			QualitySettings.SetQualityLevel(newLevel, applyExpensiveChanges);
			PlayerPrefs.SetInt("UnityGraphicsQuality", QualitySettings.GetQualityLevel());
		}

        ChangeToAALevel(PlayerPrefs.GetInt("Antialiasing amount", 0));

	}

	// set antialiasing level from slider
	public void changeAASlider(float x)
	{
		int newAALevel = Mathf.RoundToInt(3 * x);
		PlayerPrefs.SetInt("Antialiasing amount", newAALevel);

		UpdateAADisplayName();
	}

	// set graphic level from slider, update menu display
	public void changeGraphicDetailSlider(float x)
	{
		changedQualitySetting = Mathf.RoundToInt((numQualitySettings - 1) * x);
		ChangeAndSaveQualityLevelNow(changedQualitySetting);
		PlayerPrefs.SetInt("UnityGraphicsQuality", QualitySettings.GetQualityLevel());

		PlayerPrefs.SetInt("QualityManuallyChanged", 1);	// for telemetry

		UpdateGraphicsLevelDisplayName();
	}


	// changes a variable in game settings. is called when the user makes a change in settings menu
	public void changeMouseSpeed(float x)
	{
		changed = true;
		Game.Instance.settings.mouseSpeed = (minMouseSpeed > x * mouseSpeedScaler) ? minMouseSpeed : x * mouseSpeedScaler;
		UpdateMouseSpeedPercentageDisplay();
	}

	public void changeMusicVolume(float x)
	{
		// take care of floating point errors and users just choosing very small number
		if (x <= .01f)
			x = 0;
		PlayerPrefs.SetFloat("Music Volume", x);
		UpdateMusicVolPercentageDisplay();
	}

	public void changeSFXVolume(float x)
	{
		changed = true;
		if (x <= .01f)
			x = 0;
		Game.Instance.settings.sfxVolume = x;
		UpdateSFXVolPercentageDisplay();
	}

	public void changeScoreboardColor(float b)
	{
		changed = true;
		Game.Instance.settings.blockScoreboardColors = (b <= 0f);
	}
	public void changeRPC(float b)
	{
		changed = true;
		Game.Instance.settings.blockRPC = (b <= 0f);
	}
}
