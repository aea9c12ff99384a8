/*
 * Acts as a persistent navigation frame: it survives scene loads and exposes itself through the
 * static instance. Every scene change goes through ChangeSceneX, which resets time and gameplay
 * state, starts the NavBarFader overlay and loads the scene a frame later. Launching gameplay runs
 * a coroutine that waits for the song loader, applies the version and repeat-click checks and
 * verifies the song file before changing scene. Messenger events update the mode and skin text,
 * toggle a busy spinner through a shared bitmask and allow bottom-bar repositioning during
 * gameplay. It also supplies gamepad focus targets, and on quit it releases media and saves the
 * database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AS2;
using UnityEngine;

public class NavFrame : MonoBehaviour
{
	public GameObject leftPanel;

	public GameObject bottomPanel;

	public GUITextCoach[] topTabs;

	public GUITextCoach[] subTexts;

	public GUITextCoach bottomBarModeText;

	public GameObject progressSpinner;

	public bool isTop;

	public GUITextCoach bottomBarSkinText;

	public NavBarFader navBarFader;

	public GameObject bottomLaunchButton;

	[NonSerialized]
	public UIButton bottomPlaylistButton;

	public Texture2D[] modeIconsForLeagues;

	public GameObject[] topGameplayHideObjects;

	public iTweenEvent modIcon;

	public iTweenEvent skinIcon;

	public GUITextCoachComposer bottomTextComposer;

	public UIGamepadCompass settingsCompass;

	private GameObject bottomBarBackground;

	public float leftPanelSlideSpeed = 1f;

	/// <summary>
	/// Set in Start; the static ChangeScene goes through it, so Start must have run first.
	/// </summary>
	public static NavFrame instance;

	public static bool shuttingDown;

	/// <summary>
	/// Holds one bit per busy channel; the spinner stays visible while any bit is set. It is
	/// static, so every instance shares it.
	/// </summary>
	private static int busyState;

	/// <summary>
	/// Real time of the last accepted gameplay launch, used to refuse launches that come within 2
	/// seconds of it.
	/// </summary>
	private float timeGoToScene_Gameplay_Clicked;

	private bool busyStartingGameplay;

	/// <summary>
	/// Set by the video and song-start messages to let Update run once during running gameplay;
	/// Update clears it at the end.
	/// </summary>
	private bool allowBottomBarRepositionThisFrame;

	[NonSerialized]
	public UIButton discordButton;

	/// <summary>
	/// The previous frame's realtimeSinceStartup, so Update moves the panel by real time even when
	/// timeScale is 0.
	/// </summary>
	private float prevRealtime;

	private const string lib = "ASMedia";

	[DllImport("ASMedia", EntryPoint = "cppDispose")]
	private static extern void cppDispose();

	private void Awake()
	{
	}

	private void OnEnable()
	{
		Messenger.AddListener("SkinChanged", OnSkinChanged);
		Messenger.AddListener("ModeChanged", OnModeChanged);
		Messenger<Song>.AddListener("SongChanged", OnSongChanged);
		Messenger<int>.AddListener("ShowBusyAnimation", OnShowBusyAnimation);
		Messenger<int>.AddListener("HideBusyAnimation", OnHideBusyAnimation);
		Messenger.AddListener("VideoPlay", OnVideoPlay);
		Messenger.AddListener("SongStartedPlaying", OnSongStartedPlaying);
	}

	private void OnDisable()
	{
		Messenger.RemoveListener("SkinChanged", OnSkinChanged);
		Messenger.RemoveListener("ModeChanged", OnModeChanged);
		Messenger<Song>.RemoveListener("SongChanged", OnSongChanged);
		Messenger<int>.RemoveListener("ShowBusyAnimation", OnShowBusyAnimation);
		Messenger<int>.RemoveListener("HideBusyAnimation", OnHideBusyAnimation);
		Messenger.RemoveListener("VideoPlay", OnVideoPlay);
		Messenger.RemoveListener("SongStartedPlaying", OnSongStartedPlaying);
	}

	private void OnApplicationQuit()
	{
		shuttingDown = true;
		// Downloads are cancelled first, and cached web song files are deleted before the database
		// is saved.
		SongLoader.instance.cancelDownloading();
		// Media is disposed through the native plugin; if that library cannot be found, the
		// managed MediaPlayer is disposed instead.
		try { cppDispose(); } catch (DllNotFoundException) { MediaPlayer.Instance.Dispose(); }
		SongLoader.DeleteCachedWebSongFiles();
		ASDatabase.instance.Save();
	}

	/// <summary>
	/// Returns null during unpaused gameplay, in a lobby or during a tutorial pause. Otherwise it
	/// returns the first active compass flagged selectIfGamepadCursorLost, then any active compass,
	/// then the first tab's compass. Compasses with x outside -999 to 999 are skipped.
	/// </summary>
	public UIGamepadCompass GetDefaultGamepadHoverTarget()
	{
		bool menuActive = true;
		if (Application.loadedLevelName == "GameplayTricky" || Application.loadedLevelName == Game.GetGameplaySceneName())
		{
			menuActive = false;
			// A time scale under 0.5 counts as paused, which makes the menus available again
			// inside a gameplay scene.
			if (Time.timeScale < 0.5f && !LobbyUI.inLobby && !TutorialPopups.isTutorialPaused)
			{
				menuActive = true;
			}
		}
		if (menuActive)
		{
			UIGamepadCompass[] array = UnityEngine.Object.FindObjectsOfType<UIGamepadCompass>();
			for (int i = 0; i < array.Length; i++)
			{
				if (array[i].selectIfGamepadCursorLost && array[i].gameObject.transform.position.x < 999f && array[i].gameObject.transform.position.x > -999f && array[i].gameObject.activeInHierarchy)
				{
					return array[i];
				}
			}
			for (int j = 0; j < array.Length; j++)
			{
				if (array[j].gameObject.transform.position.x < 999f && array[j].gameObject.transform.position.x > -999f && array[j].gameObject.activeInHierarchy)
				{
					return array[j];
				}
			}
			return GetTabCompass(0);
		}
		return null;
	}

	public UIGamepadCompass GetSettingsCompass()
	{
		return settingsCompass;
	}

	/// <summary>
	/// The tab is activated only long enough to fetch its compass, then returned to its previous
	/// state.
	/// </summary>
	public UIGamepadCompass GetTabCompass(int tabID)
	{
		GameObject tabObject = topTabs[tabID].gameObject;
		bool wasActive = tabObject.activeSelf;
		bool activatedTemporarily = false;
		if (!wasActive)
		{
			tabObject.SetActive(true);
			activatedTemporarily = true;
		}
		UIGamepadCompass compass = tabObject.GetComponent<UIGamepadCompass>();
		if (activatedTemporarily)
		{
			tabObject.SetActive(false);
		}
		return compass;
	}

	public UIGamepadCompass GetLaunchCompass()
	{
		bool wasActive = bottomLaunchButton.activeSelf;
		bool activatedTemporarily = false;
		if (!wasActive)
		{
			bottomLaunchButton.SetActive(true);
			activatedTemporarily = true;
		}
		// GetComponentInChildren skips inactive objects by default, which is why the button is
		// activated around this lookup.
		UIGamepadCompass compass = bottomLaunchButton.GetComponentInChildren<UIGamepadCompass>();
		if (activatedTemporarily)
		{
			bottomLaunchButton.SetActive(false);
		}
		return compass;
	}

	private void Start()
	{
		createAS2DiscordButton();
		// DontDestroyOnLoad keeps this frame and its child buttons alive across scene loads.
		UnityEngine.Object.DontDestroyOnLoad(base.gameObject);
		instance = this;
		LoadDefaults();
		bottomBarBackground = bottomPanel.transform.Find("BottomBarBackground").gameObject;
		bottomBarBackground.GetComponent<Renderer>().sharedMaterial.color = new Color(0f, 0f, 0f, 0.78f);
		UIButton launchButton = bottomLaunchButton.GetComponentInChildren<UIButton>();
		// The playlist button is a clone of the launch button, placed 10 units to its left and
		// wired to call PlaylistGo.
		bottomPlaylistButton = UnityEngine.Object.Instantiate(launchButton);
		bottomPlaylistButton.name = "PlaylistButton";
		bottomPlaylistButton.transform.parent = bottomLaunchButton.transform;
		bottomPlaylistButton.transform.localPosition = new Vector3(-10f, 0f);
		bottomPlaylistButton.transform.localScale = new Vector3(7f, 7f);
		bottomPlaylistButton.gameObject.SetActive(true);
		bottomPlaylistButton.scriptWithMethodToInvoke = this;
		bottomPlaylistButton.methodToInvoke = "PlaylistGo";
		GameObject playIcon = GameObject.Find("PlayIcon");
		bottomPlaylistButton.hideFlags = HideFlags.DontUnloadUnusedAsset;
		bottomPlaylistButton.gameObject.hideFlags = HideFlags.DontUnloadUnusedAsset;
		GameObject playlistIcon = UnityEngine.Object.Instantiate(playIcon);
		playlistIcon.transform.parent = bottomPlaylistButton.transform;
		playlistIcon.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);
		playlistIcon.transform.localPosition = new Vector3(0f, 0f, 0f);
		playlistIcon.name = "PlaylistIcon";
		MeshRenderer iconRenderer = playlistIcon.GetComponentInChildren<MeshRenderer>();
		Texture2D iconTexture = new Texture2D(200, 200);
		// LoadImage replaces the 200 by 200 size with the size of the decoded image.
		iconTexture.LoadImage(OurAssets.PlaylistIconBytes);
		iconRenderer.material.mainTexture = iconTexture;
		UIGamepadCompass launchCompass = bottomLaunchButton.GetComponentInChildren<UIGamepadCompass>();
		UIGamepadCompass playlistCompass = bottomPlaylistButton.GetComponentInChildren<UIGamepadCompass>();
		// Linking both directions lets the gamepad cursor move between the launch and playlist
		// buttons.
		launchCompass.nextLeft = playlistCompass;
		playlistCompass.nextRight = launchCompass;
		playlistCompass.mirrorChanges = UIGamepadCompass.MirrorChanges.none;
		// Hidden when auto song change is disabled in PlayerPrefs or the playlist is null or
		// empty.
		if (PlayerPrefs.GetInt("Disable Auto Song Change", 0) > 0 || Playlist.songs == null || !Playlist.songs.Any())
		{
			bottomPlaylistButton.gameObject.SetActive(false);
		}
		else
		{
			bottomPlaylistButton.gameObject.SetActive(true);
		}
	}

	private void createAS2DiscordButton()
	{
		// First throws if no child button is named "5.Options"; the clone keeps its world position
		// under the same parent and is then shifted 10 units left.
		UIButton prefab = GetComponentsInChildren<UIButton>().First((UIButton x) => x.name == "5.Options");
		discordButton = UnityEngine.Object.Instantiate(prefab, prefab.transform.parent, true);
		Vector3 localPosition = prefab.transform.localPosition;
		discordButton.transform.localPosition = new Vector3(localPosition.x - 10f, localPosition.y);
		discordButton.gameObject.SetActive(true);
		discordButton.scriptWithMethodToInvoke = this;
		discordButton.methodToInvoke = "Clicked_AS2InfoDiscord";
		Texture2D tex = new Texture2D(2, 2);
		tex.LoadImage(OurAssets.DiscordIconBytes);
		discordButton.SetTexture(tex);
	}

	private void Clicked_AS2InfoDiscord()
	{
		Application.OpenURL("https://discord.gg/EXAMPLE");
	}

	public void PlaylistGo()
	{
		Globals.PlaylistGo = true;
		UIButton launchButton = bottomLaunchButton.GetComponentInChildren<UIButton>();
		// Runs the launch button's own handler after 0.1 seconds, with Globals.PlaylistGo already
		// set.
		launchButton.scriptWithMethodToInvoke.Invoke(launchButton.methodToInvoke, 0.1f);
	}

	private void OnShowBusyAnimation(int channel)
	{
		// Example: showing channels 0 and 2 gives 0b101; hiding channel 0 leaves 0b100, so the
		// spinner stays on.
		busyState |= 1 << channel;
		progressSpinner.SetActive(busyState != 0);
	}

	private void OnHideBusyAnimation(int channel)
	{
		busyState &= ~(1 << channel);
		progressSpinner.SetActive(busyState != 0);
	}

	/// <summary>
	/// Applies the default mode and skin first, then replaces them with the saved pair only when
	/// both saved strings are non-empty. If reading the saved mode's code throws or returns null,
	/// the mode reverts to the default while the saved skin is kept.
	/// </summary>
	private void LoadDefaults()
	{
		string previousMode = PlayerPrefs.GetString("Audiosurf2PreviousMode");
		string previousSkin = PlayerPrefs.GetString("Audiosurf2PreviousSkin");
		string defaultMode = "mods/mono";
		defaultMode = "mono";
		string defaultSkin = "/skins/stadium";
		ModeSelect.SetModeScript(defaultMode);
		RingDesignManager.SetSkinPath(defaultSkin);
		if (!string.IsNullOrEmpty(previousMode) && !string.IsNullOrEmpty(previousSkin))
		{
			if (!string.IsNullOrEmpty(previousSkin))
			{
				RingDesignManager.SetSkinPath(previousSkin);
			}
			if (!string.IsNullOrEmpty(previousMode))
			{
				ModeSelect.SetModeScript(previousMode);
				string modCode;
				try
				{
					modCode = ModeSelect.ReadModCode();
				}
				catch (Exception)
				{
					modCode = null;
				}
				if (modCode == null)
				{
					ModeSelect.SetModeScript(defaultMode);
				}
			}
		}
		else
		{
			RingDesignManager.SetSkinPath(defaultSkin);
			ModeSelect.SetModeScript(defaultMode);
		}
	}

	private void OnModeChanged()
	{
		bottomTextComposer.BroadcastMessage("SetText2", ModeSelect.selectedModeScript.dir.Name + "    ");
		// Icon tweens replay only after 5 real seconds, so changes made during startup update the
		// text without animating; the existing tween's time is zeroed before the replay.
		if (modIcon != null && Time.realtimeSinceStartup > 5f)
		{
			iTween tween = modIcon.gameObject.GetComponent<iTween>();
			if (tween != null)
			{
				tween.time = 0f;
			}
			modIcon.Play();
		}
	}

	private void OnSkinChanged()
	{
		bottomTextComposer.BroadcastMessage("SetText3", RingDesignManager.selectedSkinFriendlyName + "    ");
		if (skinIcon != null && Time.realtimeSinceStartup > 5f)
		{
			iTween tween = skinIcon.gameObject.GetComponent<iTween>();
			if (tween != null)
			{
				tween.time = 0f;
			}
			skinIcon.StopAllCoroutines();
			skinIcon.Play();
		}
	}

	private void Clicked_Options()
	{
		Settings.extendedSettings = false;
		UnityEngine.Object.Instantiate(Resources.Load("SettingsPopup"));
	}

	private void OnSongChanged(Song theSong)
	{
	}

	public void GoToScene_Home()
	{
		ChangeScene("TitleScreen");
	}

	public void GoToScene_ModeBrowser()
	{
		ChangeScene("CharacterSelector_Jump");
	}

	public void GoToScene_SkinBrowser()
	{
		ChangeScene("Unlocks");
	}

	public void GoToScene_SongBrowser()
	{
		ChangeScene("SongAndScoresBrowser_overlay");
	}

	public void GoToScene_HUB()
	{
		ChangeScene("Hub");
	}

	public void GoToScene_PreGameplay()
	{
		ChangeScene("PreGameplay");
	}

	public void GoToScene_Options()
	{
		ChangeScene("Options");
	}

	public void GoToScene_Exit_EvenIfRetailDemo()
	{
		ChangeScene("Exit");
	}

	public void GoToScene_Exit()
	{
		ChangeScene("Exit");
	}

	/// <summary>
	/// Returns false and replaces the current song when its file looks unusable. Paths starting
	/// with youtube: pass unchecked, and sc: paths are resolved through getSpecialPath. A file
	/// under 10000 bytes counts as too small, as does one whose size cannot be read and so stays 0.
	/// The replacement is the first radio song if there is one, otherwise one random database song.
	/// </summary>
	private bool SongFileNotEmpty()
	{
		Song currentSong = Music.Instance.GetCurrentSong();
		if (currentSong.Path != null && currentSong.Path.ToLower().StartsWith("youtube:"))
		{
			return true;
		}
		string path = currentSong.Path;
		if (string.IsNullOrEmpty(path))
		{
			return false;
		}
		if (path.StartsWith("sc:"))
		{
			path = currentSong.getSpecialPath();
		}
		long fileSize = 0L;
		try
		{
			FileInfo fileInfo = new FileInfo(path);
			if (fileInfo == null)
			{
				return false;
			}
			fileSize = fileInfo.Length;
		}
		catch (Exception ex)
		{
			Debug.Log("error verifying song file before playback:" + ex);
		}
		Debug.Log("SONG FILE BYTES: " + fileSize);
		if (fileSize < 10000)
		{
			Debug.Log("error tried to play too small song file");
			if (Radio.radioSongs != null && Radio.radioSongs.Count > 0)
			{
				Debug.Log("setting song to current song of the day");
				Music.Instance.SetCurrentSong(Radio.radioSongs[0], discreetly: false);
			}
			else
			{
				Debug.Log("setting song to random selection");
				Song song = null;
				try
				{
					song = ASDatabase.instance.GetRandomSongs(1)[0];
				}
				catch (Exception ex2)
				{
					Logger.LogError(ex2.ToString());
				}
				if (song != null)
				{
					Music.Instance.SetCurrentSong(song, discreetly: false);
				}
				else
				{
					Logger.Log("no random song could be found");
				}
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Hides the launch button, waits for the loader and stops if its last load was aborted. It
	/// then applies the free/demo rule, stops music a frame later and rejects repeat launches
	/// within 2 real seconds. Finally it starts gameplay by one of three paths.
	/// </summary>
	private IEnumerator GoToScene_GameplayCO()
	{
		bool launchWasShown = bottomLaunchButton.activeSelf;
		bottomLaunchButton.SetActive(false);
		VR_ControllerUI._currentState = VR_ControllerUI.ShieldHubState.finishingsongload;
		while (SongLoader.busy)
		{
			yield return null;
		}
		if (SongLoader.didAbortLastSongLoad)
		{
			yield break;
		}
		bool shallNotPass = false;
		// Free versions, and demos with no songs left, may only launch the newest song-of-the-day
		// entry, matched by name, artist name and link.
		if (SteamUserFriends.GameVersion == SteamUserFriends.GameVersions.free || (SteamUserFriends.GameVersion == SteamUserFriends.GameVersions.demo && SteamUserFriends.instance.GetDemoSongsRemaining() < 1))
		{
			shallNotPass = true;
			Song currentSong = Music.Instance.GetCurrentSong();
			Song songOfTheDay = null;
			List<SocialContent.SocialboardEntry> history = SocialContent.instance.socialBoards["songofthedayhistory"];
			if (history != null && history.Count > 0)
			{
				songOfTheDay = history[0].song;
			}
			if (songOfTheDay != null && currentSong != null)
			{
				if (currentSong.Name == songOfTheDay.Name && currentSong.artist.Name == songOfTheDay.artist.Name && currentSong.Link == songOfTheDay.Link)
				{
					shallNotPass = false;
				}
			}
		}
		yield return new WaitForEndOfFrame();
		Music.Instance.Pause(shouldPause: true);
		Music.Instance.Stop();
		Debug.Log("GoToScene_GameplayCO 1");
		// The timestamp is updated only after this check passes, so a rejected click does not
		// extend the wait.
		if (!(Time.realtimeSinceStartup - timeGoToScene_Gameplay_Clicked > 2f))
		{
			Debug.Log("cant proceed, button clicked too recently");
			bottomLaunchButton.SetActive(launchWasShown);
			yield break;
		}
		timeGoToScene_Gameplay_Clicked = Time.realtimeSinceStartup;
		if (shallNotPass)
		{
			Debug.Log("shall not pass");
			Messenger.Broadcast("ClosePopups_DemoSOTDReminderComingThrough", MessengerMode.DONT_REQUIRE_LISTENER);
			UnityEngine.Object.Instantiate(Resources.Load("DemoSotdNag_Popup"));
			bottomLaunchButton.SetActive(true);
			yield break;
		}
		bottomLaunchButton.SetActive(false);
		// A song set discreetly is loaded first through StartGameplayAfterMakingSureSongIsLoaded.
		// While that is pending, busyStartingGameplay sends another such request on to the file
		// check instead.
		if (Music.LastSongWasSetDiscreetly && !busyStartingGameplay)
		{
			busyStartingGameplay = true;
			Debug.Log("need to make sure song is loaded");
			StartCoroutine(StartGameplayAfterMakingSureSongIsLoaded());
		}
		else if (SongFileNotEmpty())
		{
			Messenger.Broadcast("AboutToLoadGameplayScene");
			ChangeScene(Game.GetGameplaySceneName());
		}
		else if (!SongLoader.busy)
		{
			bottomLaunchButton.SetActive(true);
		}
	}

	public void GoToScene_Gameplay()
	{
		StartCoroutine(GoToScene_GameplayCO());
	}

	private IEnumerator StartGameplayAfterMakingSureSongIsLoaded()
	{
		yield return StartCoroutine(SongLoader.instance.OnSongChangedCO(Music.Instance.GetCurrentSong()));
		bottomLaunchButton.SetActive(false);
		busyStartingGameplay = false;
		Messenger.Broadcast("AboutToLoadGameplayScene");
		Debug.Log("about to load gameplay scene");
		ChangeScene(Game.GetGameplaySceneName());
	}

	public static void ChangeScene(string sceneName)
	{
		instance.ChangeSceneX(sceneName);
	}

	public void ChangeSceneX(string sceneName)
	{
		// Lua events are blocked and timeScale reset to 1 before any change, so a paused scene
		// does not carry a stopped clock into the next one.
		LuaMods.BlockLuaEventsWhileShittingDownScene();
		Time.timeScale = 1f;
		// Leaving a gameplay scene stops music and resets the game.
		if (Application.loadedLevelName == "GameplayTricky" || Application.loadedLevelName == Game.GetGameplaySceneName())
		{
			Music.Instance.Stop();
			Game.Instance.Reset();
		}
		if (sceneName != "GameplayTricky" && sceneName != Game.GetGameplaySceneName())
		{
			bottomLaunchButton.SetActive(true);
		}
		Screen.lockCursor = false;
		// Exit never loads a scene; it runs ShutdownGracefully instead.
		if (sceneName == "Exit")
		{
			StartCoroutine(ShutdownGracefully());
			return;
		}
		// Scenes missing from ReadSceneNames still load, only without the PendingSceneChangeAlert
		// broadcast.
		if (ReadSceneNames.sceneIndicesByName.ContainsKey(sceneName))
		{
			int index = ReadSceneNames.sceneIndicesByName[sceneName];
			Messenger<int>.Broadcast("PendingSceneChangeAlert", index, MessengerMode.DONT_REQUIRE_LISTENER);
		}
		StartCoroutine(ChangeSceneAfterOneFrame(sceneName));
	}

	private IEnumerator ChangeSceneAfterOneFrame(string sceneName)
	{
		// The fader starts before the frame wait, so its overlay is drawn once before loading
		// begins; YouTube songs heading into gameplay get another 0.5 real seconds.
		navBarFader.PreStartFade(sceneName);
		yield return new WaitForEndOfFrame();
		if (sceneName == "GameplayTricky" || sceneName == Game.GetGameplaySceneName())
		{
			if (CoherentYoutubeHandler.currentSongIsYoutube)
			{
				yield return new WaitForSecondsRealtime(0.5f);
			}
		}
		yield return Application.LoadLevelAsync(sceneName);
	}

	private IEnumerator ShutdownGracefully()
	{
		Music.Instance.Stop();
		shuttingDown = true;
		Messenger.Broadcast("ShuttingDown", MessengerMode.DONT_REQUIRE_LISTENER);
		// Two frames give ShuttingDown listeners time to react, then it waits for the song loader
		// before calling ReInitBASS and quitting.
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		while (SongLoader.busy)
		{
			yield return new WaitForEndOfFrame();
		}
		Music.Instance.ReInitBASS();
		Application.Quit();
	}

	private void OnVideoPlay()
	{
		allowBottomBarRepositionThisFrame = true;
	}

	private void OnSongStartedPlaying()
	{
		allowBottomBarRepositionThisFrame = true;
	}

	private void Update()
	{
		// Real time is measured before the early return, so the delta always covers a single frame
		// when repositioning resumes.
		float deltaRealtime = Time.realtimeSinceStartup - prevRealtime;
		prevRealtime = Time.realtimeSinceStartup;
		// During running, unpaused gameplay nothing is repositioned unless a video or song start
		// allowed this one frame.
		if (Game.Instance.gameIsRunning && Time.timeScale >= 0.5f && !allowBottomBarRepositionThisFrame)
		{
			return;
		}
		bool showPanel = true;
		if (Application.loadedLevelName == "RestartGameplay")
		{
			showPanel = false;
		}
		if (Application.loadedLevelName == "GameplayTricky" || Application.loadedLevelName == Game.GetGameplaySceneName())
		{
			showPanel = false;
		}
		// showTopObjects keeps the scene-based visibility for the top objects, while showPanel is
		// cleared, so the left panel heads toward its hidden position.
		bool showTopObjects = showPanel;
		showPanel = false;
		float hiddenOffset = 15f;
		Vector3 localPosition = leftPanel.transform.localPosition;
		if (!isTop)
		{
			float targetX = ((!showPanel) ? (-100f) : 0f);
			// Each frame covers a fraction of speed times delta of the remaining gap: with speed 1
			// and delta 0.016, x goes from 0 toward -100 and reaches -1.6.
			localPosition.x += leftPanelSlideSpeed * deltaRealtime * (targetX - localPosition.x);
			leftPanel.transform.localPosition = localPosition;
		}
		else
		{
			localPosition.y = (showPanel ? 0f : hiddenOffset);
			leftPanel.transform.localPosition = localPosition;
			if (topGameplayHideObjects != null)
			{
				if (topGameplayHideObjects[0] != null)
				{
					UnityEngine.Object.Destroy(topGameplayHideObjects[0]);
				}
				// Outside menus the second top object is moved 150 units up; in menus it returns
				// to the origin.
				topGameplayHideObjects[1].transform.localPosition = ((!showTopObjects) ? new Vector3(0f, 150f, 0f) : new Vector3(0f, 0f, 0f));
			}
		}
		Vector3 localPosition2 = bottomPanel.transform.localPosition;
		bottomPanel.transform.localPosition = localPosition2;
		allowBottomBarRepositionThisFrame = false;
	}
}
