// The hub, menus, settings, pause and quit: the player's start run in-process, driven by clicks, keys and the gamepad.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using UnityEngine;
using Xunit;

public class HubTests
{
	// Starts the game in the folder as the player does (content installed, quality test already done) and runs it to
	// the hub, until the song card has set the focus.
	static void BootToHub(string dir)
	{
		string content = Path.Combine(AppContext.BaseDirectory, "content");
		foreach (string file in Directory.GetFiles(content, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(dir, Path.GetRelativePath(content, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			if (!File.Exists(target)) File.Copy(file, target);
		}
		Directory.SetCurrentDirectory(dir);
		Application.SetBaseFolder(dir);
		PlayerPrefs.SetInt("QualityManuallyChanged", 1);
		Scenes.Register();
		// A prefab gets the script named like it from this copy of the game (the engine's FindType takes the first copy loaded).
		Assembly[] game = AssemblyLoadContext.GetLoadContext(typeof(HubTests).Assembly).Assemblies.ToArray();
		Resources.DefaultPrefab = (path, go) =>
		{
			Type t = game.Select(a => a.GetType(path.Substring(path.LastIndexOf('/') + 1))).FirstOrDefault(x => x != null);
			if (t != null && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract) go.AddComponent(t);
		};
		UnityEngine.SceneManagement.SceneManager.LoadNow(Scenes.First);
		Assert.True(Net.Until(() => Application.loadedLevelName == "Hub" && NavFrame.instance != null, 60));
		Net.Until(() => UIGamepadManager.instance.activeControl != null, 6);
	}

	// Runs the phases one after the other in the same new folder, each in a fresh copy of the game and engine (their
	// static fields new), as separate starts of the player would: phase(string folder), a static method of this class.
	static void InFreshGames(params string[] phases)
	{
		string dir = PlayerRun.NewFolder();
		foreach (string phase in phases)
		{
			var context = new FreshGame();
			try { context.LoadFromAssemblyPath(typeof(HubTests).Assembly.Location).GetType("HubTests").GetMethod(phase, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { dir }); }
			catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
		}
	}
	class FreshGame : AssemblyLoadContext
	{
		protected override Assembly Load(AssemblyName name)
		{
			string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
			return name.Name.StartsWith("xunit") || !File.Exists(path) ? null : LoadFromAssemblyPath(path);
		}
	}

	static T Find<T>(string name) where T : Component { return UnityEngine.Object.FindObjectsOfType<T>().First(x => x.name == name); }
	static void Click(Component control)
	{
		((IUIObject)control).OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP });
		Net.Until(() => false, 0.2);
	}

	[Fact]
	public void PlayerBootsToHubAndLoadingPopupFades()
	{
		string output = PlayerRun.Run(PlayerRun.NewFolder(), "+noperformancetest", "--seconds", "8");
		Assert.Contains("Loading scene Hub", output);
		Assert.Contains("LoadingProfile - Logo end fade", output);
		Assert.DoesNotContain("\nException:", output);
	}

	[Fact]
	public void HubPanelsQuickButtonsAndLastModeRestored() { InFreshGames(nameof(PickModeByQuickButton), nameof(ModeRestored), nameof(DeletedModeFallsBackToMono), nameof(SongCardRefreshes)); }
	static void PickModeByQuickButton(string dir)
	{
		Directory.CreateDirectory(Path.Combine(dir, "mods", "other"));
		File.Copy(Path.Combine(AppContext.BaseDirectory, "content", "mods", "mono", "mono.lua"), Path.Combine(dir, "mods", "other", "other.lua"));
		BootToHub(dir);
		HubCard modeCard = Find<HubCard>("ModeCard");
		Click(modeCard.browseButton.GetComponentInChildren<UIButton>());
		Assert.Equal(HubManager.HubState.modes, HubManager.currentState);
		Assert.True(Find<UIButton>("BackButton").gameObject.activeSelf);
		Click(Find<UIButton>("BackButton"));
		Assert.Equal(HubManager.HubState.hub, HubManager.currentState);
		Assert.Equal("mono", ModeSelect.selectedModeScript.dir.Name);
		Click(modeCard.quickButtons.First(q => q.topText.GetComponent<GUIText>().text == "other").GetComponentInChildren<UIButton>());
		Assert.Equal("other", ModeSelect.selectedModeScript.dir.Name);
		Assert.StartsWith("other", NavFrame.instance.bottomBarModeText.GetComponent<GUIText>().text);
	}
	static void ModeRestored(string dir)
	{
		BootToHub(dir);
		Assert.Equal("other", ModeSelect.selectedModeScript.dir.Name);
	}
	static void DeletedModeFallsBackToMono(string dir)
	{
		Directory.Delete(Path.Combine(dir, "mods", "other"), true);
		BootToHub(dir);
		Assert.Equal("mono", ModeSelect.selectedModeScript.dir.Name);
	}
	// The song card shown again with no song picked, then its quick buttons after a pick of a recent song shortens the list.
	static void SongCardRefreshes(string dir)
	{
		BootToHub(dir);
		Click(Find<UIButton>("2.Songs"));
		Click(Find<UIButton>("1.Hub"));
		Assert.True(Net.Until(() => Application.loadedLevelName == "Hub" && NavFrame.instance != null, 10));
		Net.Until(() => false, 0.5);
		HubCard card = Find<HubCard>("SongCard");
		Assert.Equal("CURRENT SONG", card.heading.GetComponent<GUIText>().text);
		var mode = new ModeSelect.Mode { dir = new DirectoryInfo(Path.Combine(dir, "mods", "mono")) };
		foreach (string name in new[] { "A", "B", "C", "D", "Picked" })
		{
			Net.Wav(Path.Combine(dir, name + ".wav"), 3f);
			Song song = Music.Instance.GetSongWithMetaData(Path.Combine(dir, name + ".wav"));
			Music.Instance.SetCurrentSong(song);
			Assert.True(Net.Until(() => !SongLoader.busy));
			if (name != "Picked") ASDatabase.instance.RecordRideSettings(song, mode, "skins/Classic");
		}
		Assert.True(Net.Until(() => !SongLoader.busy && card.quickButtons.All(q => q.gameObject.activeSelf)));
		Click(card.quickButtons[3].GetComponentInChildren<UIButton>());
		Net.Until(() => false, 0.5);
		Assert.True(Net.Until(() => !SongLoader.busy));
		Assert.Equal(3, card.quickButtons.Count(q => q.gameObject.activeSelf));
	}

	// The song browser's search box is cleared by a click, takes typed text through OnGUI, and Enter searches the library.
	[Fact]
	public void TypedSearchInTheSongBrowserListsTheSong() { InFreshGames(nameof(TypedSearch)); }
	static void TypedSearch(string dir)
	{
		BootToHub(dir);
		string path = Path.Combine(dir, "Typed Tune.wav");
		Net.Wav(path, 3f);
		Music.Instance.SetCurrentSong(Music.Instance.GetSongWithMetaData(path));
		Net.Until(() => !SongLoader.busy);
		Click(Find<UIButton>("BrowseButton"));
		Assert.Equal(HubManager.HubState.songs, HubManager.currentState);
		Click(Find<UIButton>("SearchBox"));
		Input.inputString = "Typ";
		EngineLoop.Frame();
		Input.SetKey(KeyCode.Return, true);
		EngineLoop.Frame();
		Input.SetKey(KeyCode.Return, false);
		Assert.Equal("Typ", SongSelector_SongPane.searchString);
		Net.Until(() => false, 0.1);
		Assert.Equal("Typed Tune", UnityEngine.Object.FindObjectOfType<SongSelector_SongPane>().results.Single().Name);
	}

	// A favourite is listed under the song browser's Favorites entry and picked from there like a folder's song.
	[Fact]
	public void FavouritePickedFromTheSongBrowser() { InFreshGames(nameof(PickFavourite)); }
	static void PickFavourite(string dir)
	{
		BootToHub(dir);
		foreach (string name in new[] { "Fav Tune", "Other Tune" })
		{
			Net.Wav(Path.Combine(dir, name + ".wav"), 3f);
			Music.Instance.SetCurrentSong(Music.Instance.GetSongWithMetaData(Path.Combine(dir, name + ".wav")));
			Net.Until(() => !SongLoader.busy);
			if (name == "Fav Tune") ASDatabase.instance.AddSongToFavorites(Music.Instance.GetCurrentSong());
		}
		Click(Find<UIButton>("BrowseButton"));
		Click(Row("Favorites"));
		Click(Row("Fav Tune.wav"));
		Assert.Equal("Fav Tune", Music.Instance.GetCurrentSong().Name);
	}
	static UIListItem Row(string text) { return UnityEngine.Object.FindObjectsOfType<UIListItem>().Single(r => r.GetComponentInChildren<GUIText>().text == text); }

	[Fact]
	public void SettingsAndGraphicsLevelSavedAreReadBackAfterRestart() { InFreshGames(nameof(ChangeSettings), nameof(SettingsReadBack)); }
	static void ChangeSettings(string dir)
	{
		BootToHub(dir);
		Click(Find<UIButton>("5.Options"));
		Settings settings = UnityEngine.Object.FindObjectOfType<Settings>();
		settings.contents[0].GetComponent<UISlider>().Value = 0.25f;
		settings.contents[8].GetComponent<UISlider>().Value = 1f / 3f;
		settings.contents[9].GetComponent<UISlider>().Value = 1f;
		Click(settings.contents[4].GetComponent<UIButton>());
		Assert.True(Game.Instance.settings.blockGameplayLiveScoreboards);
		Click(Find<UIButton>("OK"));
		Assert.Null(UnityEngine.Object.FindObjectOfType<Settings>());
		Assert.Equal(8, QualitySettings.antiAliasing);
		Assert.Equal(Game.Instance.settings.serialize(), File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "user", "settings.bin")));
	}
	static void SettingsReadBack(string dir)
	{
		BootToHub(dir);
		Assert.Equal(8, QualitySettings.antiAliasing);
		Click(Find<UIButton>("5.Options"));
		Settings settings = UnityEngine.Object.FindObjectOfType<Settings>();
		Assert.Equal(0.25f, settings.contents[0].GetComponent<UISlider>().Value);
		Assert.Equal("Fast", settings.contents[8].GetComponentsInChildren<GUIText>().Last().text);
		Assert.Equal("8x", settings.contents[9].GetComponentsInChildren<GUIText>().Last().text);
	}

	// Down moves the focus from the first row of the options to the next; Right then raises that row's slider. The options
	// open after the hub card's first fill, which takes the focus to its browse button (late on a busy machine).
	[Fact]
	public void DownAndRightKeysRaiseTheSecondOptionsRow()
	{
		string output = PlayerRun.Run(PlayerRun.NewFolder(), "+noperformancetest", "--seconds", "15", "--click", "12", "5.Options",
			"--at", "13.5", "DownArrow", "--at", "14", "RightArrow", "--screen", "14.5");
		Assert.Contains("Name: Music Volume\n  Value: 100%\n  Name: Sound Effects Volume\n  Value: 60%", output);
	}

	// An exception thrown by the script that a click runs is logged and the game goes on: OK in the options throws when
	// extras.xml lacks the auto-centering node.
	[Fact]
	public void ExceptionFromAClickIsLoggedAndThePlayerGoesOn()
	{
		string dir = PlayerRun.NewFolder();
		File.WriteAllText(Path.Combine(dir, "extras.xml"), "<extras><controls></controls></extras>");
		string output = PlayerRun.Run(dir, "+noperformancetest", "--seconds", "11", "--click", "7", "5.Options", "--click", "8", "NextPage",
			"--click", "8.5", "Auto Vehicle Centering", "--click", "9", "OK");
		Assert.Contains("Exception: System.NullReferenceException", output);
		Assert.DoesNotContain("Unhandled exception", output);
		Assert.Contains("Player stopped after", output);
	}

	[Fact]
	public void GamepadMovesFocusToLaunchAndTheFreeVersionGateStopsIt() { InFreshGames(nameof(GamepadLaunch)); }
	static void GamepadLaunch(string dir)
	{
		BootToHub(dir);
		InControl.InputDevice pad = InControl.InputManager.ActiveDevice;
		SteamUserFriends.GameVersion = SteamUserFriends.GameVersions.free;
		pad.Direction.Y = -1f;
		Net.Until(() => false, 0.1);
		pad.Direction.Y = 0f;
		Assert.Equal("Launch", UIGamepadManager.instance.activeControl.name);
		pad.Action1.WasPressed = true;
		EngineLoop.Frame();
		pad.Action1.WasPressed = false;
		Assert.True(Net.Until(() => DemoSongNagPopup.isOpen, 5));
		Assert.Equal(SteamUserFriends.GameVersions.free, SteamUserFriends.GameVersion);
		Assert.Equal("Hub", Application.loadedLevelName);
		// a second launch within 2 s is refused and leaves the launch button showing
		NavFrame.instance.GoToScene_Gameplay();
		Net.Until(() => false, 0.5);
		Assert.True(NavFrame.instance.bottomLaunchButton.activeSelf);
	}

	[Fact]
	public void PauseStopsTheSongResumeGoesOnAndRestartCountsARetryPast15Percent() { InFreshGames(nameof(PauseAndRestart)); }
	static void PauseAndRestart(string dir)
	{
		BootToHub(dir);
		Net.Wav(Path.Combine(dir, "ride.wav"), 20f);
		Song song = Music.Instance.GetSongWithMetaData(Path.Combine(dir, "ride.wav"));
		Music.Instance.SetCurrentSong(song);
		Assert.True(Net.Until(() => !SongLoader.busy));
		Music.Instance.Play2(song);
		var go = new GameObject("Pause");
		PauseScreenManager pause = go.AddComponent<PauseScreenManager>();
		go.AddComponent<Pauser>().psm = pause;
		LobbyUI.inLobby = false;
		Net.Until(() => false, 0.5);
		Input.SetKey(KeyCode.Escape, true);
		EngineLoop.Frame();
		Input.SetKey(KeyCode.Escape, false);
		float paused = Music.Instance.GetPosition();
		Assert.True(Time.timeScale < 0.5f && paused > 0.3f);
		Net.Until(() => false, 0.5);
		Assert.Equal(paused, Music.Instance.GetPosition());
		Click(pause.contents[0].GetComponent<UIButton>());
		Net.Until(() => false, 0.5);
		Assert.Equal(1f, Time.timeScale);
		Assert.InRange(Music.Instance.GetPosition(), paused + 0.3f, paused + 1.5f);
		string key = song.GetIdentifier() + "mono";
		UIButton restart = pause.contents[2].GetComponent<UIButton>();
		restart.OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP });
		Assert.False(AS2.Globals.SongRetries.ContainsKey(key));
		Music.Instance.SetPosition(5f);
		restart.OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP });
		Assert.Equal(1, AS2.Globals.SongRetries[key]);
	}

	[Fact]
	public void ExitTabShutsDownAndQuits() { InFreshGames(nameof(Exit)); }
	static void Exit(string dir)
	{
		BootToHub(dir);
		bool shuttingDown = false;
		Messenger.AddListener("ShuttingDown", () => shuttingDown = true);
		Click(Find<UIButton>("6.Exit"));
		Assert.True(Net.Until(() => EngineLoop.quitRequested, 5));
		Assert.True(shuttingDown && NavFrame.shuttingDown);
	}

	[Fact]
	public void TitleMenuButtonsTrialItemAndModalDialog() { InFreshGames(nameof(TitleMenu)); }
	static void TitleMenu(string dir)
	{
		BootToHub(dir);
		NavFrame.instance.GoToScene_Home();
		Assert.True(Net.Until(() => Application.loadedLevelName == "TitleScreen", 5));
		Net.Until(() => false, 0.2);
		Assert.False(GameObject.Find("UnlockFullGame").GetComponent<UIButton>().enabled);
		Assert.Equal(Find<UIGamepadCompass>("Exit"), Find<UIGamepadCompass>("Help").nextDown);
		Click(Find<UIButton>("Options"));
		Assert.True(Net.Until(() => UnityEngine.Object.FindObjectOfType<Settings>() != null, 5));
		Assert.Equal("Options", Application.loadedLevelName);
		Click(Find<UIButton>("ToTitle"));
		Assert.True(Net.Until(() => Application.loadedLevelName == "TitleScreen", 5));
		bool? confirmed = null;
		Messenger<bool>.AddListener("ModalConfirmed", b => confirmed = b);
		GameObject dialog = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("Modal_Dialog"));
		Click(dialog.GetComponentsInChildren<UIButton>().First(b => b.name == "OK"));
		Assert.True(confirmed == true && dialog == null);
	}
}
