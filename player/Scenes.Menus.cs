// The player's scene table, menu scenes: title, name entry, hub, options and the other front-end scenes, and the
// menu prefabs (nav frame, settings popup, menu rows, song browser). A scene's objects are built asleep and woken
// together once every field is set, as a scene load does.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class Scenes
{
	static readonly List<GameObject> asleep = new List<GameObject>();

	// An object of the scene (parent null) or of a prefab; its scripts wake when Wake runs (or at once in a woken parent).
	static GameObject Node(GameObject parent, string name, params Type[] scripts)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		if (parent != null) go.transform.SetParent(parent.transform, false);
		else asleep.Add(go);
		foreach (Type t in scripts) go.AddComponent(t);
		if (parent != null) go.SetActive(true);
		return go;
	}
	static void Wake()
	{
		foreach (GameObject go in asleep.ToArray()) go.SetActive(true);
		asleep.Clear();
	}
	static GameObject Drawn(GameObject parent, string name, params Type[] scripts)
	{
		GameObject go = Node(parent, name, scripts);
		go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/Transparent"));
		return go;
	}
	static GUITextCoach Label(GameObject parent, string name, GUITextCoach.BroadcastType receives = GUITextCoach.BroadcastType.SetText)
	{
		GUITextCoach coach = Node(parent, name, typeof(GUIText), typeof(GUITextCoach)).GetComponent<GUITextCoach>();
		coach.broadcastReceived = receives;
		return coach;
	}
	static T Button<T>(GameObject parent, string name, MonoBehaviour target, string method) where T : UIButton
	{
		T b = Node(parent, name, typeof(T), typeof(UIGamepadCompass)).GetComponent<T>();
		b.scriptWithMethodToInvoke = target;
		b.methodToInvoke = method;
		Node(b.gameObject, "Text", typeof(GUIText));
		return b;
	}
	static UIButton Button(GameObject parent, string name, MonoBehaviour target, string method) { return Button<UIButton>(parent, name, target, method); }
	// A prefab that the scene points at (not in the scene): set up once, loaded as an asset.
	static GameObject Asset(string path, Action<GameObject> setup)
	{
		Resources.Prefabs[path] = setup;
		return (GameObject)Resources.Load(path);
	}

	static void RegisterMenus()
	{
		Resources.Prefabs["__NavFrameTop"] = NavFramePrefab;
		Resources.Prefabs["LeaderboardEntry"] = p =>
		{
			GameObject user = Node(p, "Text_Username", typeof(UIButton), typeof(UIGamepadCompass), typeof(GUIText), typeof(SteamidHolder));
			user.AddComponent<GUITextCoach>();
			Label(p, "Text_Score", GUITextCoach.BroadcastType.SetText2);
			Label(Node(p, "Text_Comment", typeof(UIButton), typeof(UIGamepadCompass)), "Text", GUITextCoach.BroadcastType.SetText6);
			Node(p, "COMMENT Button", typeof(UIButton), typeof(UIGamepadCompass));
			Node(Node(p, "CommentInputParent"), "CommentInput", typeof(TextInput)).SetActive(false);
			Node(p, "FLAG Button", typeof(UIButton));
			foreach (string n in new[] { "Avatar", "ModeGraphic", "SongGraphic", "ModeIcon", "TrackShape" }) Drawn(p, n);
		};
		Resources.Prefabs["InControlManager"] = p => p.AddComponent<InControl.InControlManager>().customProfiles.Add("CustomProfileExample.KeyboardAndMouseProfileAS2");
		Resources.Prefabs["ModeSelect"] = p =>
		{
			ModeSelect m = Node(p, "ModeSelect", typeof(ModeSelect)).GetComponent<ModeSelect>();
			m.prefab_ListRowParent = ListRowPrefab();
			m.prefab_ListRowHeading = m.prefab_ListRowHeadingWithLink = ListHeadingPrefab();
			m.prefab_ListItem = m.prefab_ListItemLocked = ListItemPrefab();
			m.workshopItemsParent_ForHidingWorkshop = Node(p, "Workshop");
		};
		Resources.Prefabs["SkinSelect"] = p =>
		{
			RingDesignManager r = Node(p, "SkinSelect", typeof(RingDesignManager)).GetComponent<RingDesignManager>();
			r.prefab_ListRowParent = ListRowPrefab();
			r.prefab_ListRowHeading = r.prefab_ListRowHeadingWithLink = ListHeadingPrefab();
			r.prefab_ListItem = ListItemPrefab();
		};
		Resources.Prefabs["MenuButton"] = p => MenuRow(p, typeof(UIButton));
		Resources.Prefabs["MenuCheckbox"] = p => MenuRow(p, typeof(UIButton));
		Resources.Prefabs["MenuSlider"] = p => MenuRow(p, typeof(UISlider));
		Resources.Prefabs["SettingsPopup"] = Resources.Prefabs["SettingsMenu"] = p =>
		{
			Settings settings = p.AddComponent<Settings>();
			settings.dialogRoot = p;
			settings.okButtonCompass = Button(p, "OK", settings, "Clicked_OK").GetComponent<UIGamepadCompass>();
			Button(p, "NextPage", settings, "triggerChangePage");
		};
		Resources.Prefabs["HelpOptionsMenu"] = p => p.AddComponent<HelpOptions>();
		Resources.Prefabs["Modal_Dialog"] = Resources.Prefabs["ModalDialog"] = p =>
		{
			ModalDialog dialog = p.AddComponent<ModalDialog>();
			Label(p, "Heading");
			Label(Button(p, "OK", dialog, "ConfirmOK").gameObject, "OKText", GUITextCoach.BroadcastType.SetText2);
			Label(Button(p, "Cancel", dialog, "ConfirmCancel").gameObject, "CancelText", GUITextCoach.BroadcastType.SetText3);
		};
		// The cheat report's confirm dialog shows the flagged ride's shape too.
		Resources.Prefabs["Modal_Dialog_CheatReport"] = p => { Resources.Prefabs["Modal_Dialog"](p); Drawn(p, "RideShape", typeof(TextureSetter)); };
		Resources.Prefabs["DemoSotdNag_Popup"] = p =>
		{
			DemoSongNagPopup nag = p.AddComponent<DemoSongNagPopup>();
			nag.popupRootParent = p;
			nag.startingHover = Button(p, "OK", nag, "Clicked_OK").GetComponent<UIGamepadCompass>();
		};
		Resources.Prefabs["EmailTextEntry"] = p =>
		{
			UIListItem item = p.AddComponent<UIListItem>();
			p.AddComponent<UIGamepadCompass>();
			TextInput input = Node(p, "EmailInput", typeof(TextInput)).GetComponent<TextInput>();
			input.broadcastRelevantText = true;
			input.goToEnableAfterSending = Node(p, "Saved");
			input.goToEnableAfterSending.SetActive(false);
			item.scriptWithMethodToInvoke = input;
			item.methodToInvoke = "ClearEntryText";
			Label(input.gameObject, "Email");
		};
		Resources.Prefabs["SongBrowser"] = p =>
		{
			GameObject row = Asset("Hub/SongRow", r => { r.AddComponent<UIListItem>(); r.AddComponent<UIGamepadCompass>(); Label(r, "Name"); });
			SongSelector folders = Node(p, "Folders", typeof(SongSelector), typeof(ButtonScripts)).GetComponent<SongSelector>();
			folders.list = Node(folders.gameObject, "List", typeof(UIScrollList), typeof(UIGamepadCompass)).GetComponent<UIScrollList>();
			folders.listItemPrefab = row;
			Button(folders.gameObject, "Back", folders.GetComponent<ButtonScripts>(), "Back_OnSongSelector");
			SongSelector_SongPane pane = Node(p, "Search", typeof(SongSelector_SongPane)).GetComponent<SongSelector_SongPane>();
			TextInput search = Node(pane.gameObject, "SearchInput", typeof(TextInput)).GetComponent<TextInput>();
			search.songPane = pane;
			Button(pane.gameObject, "SearchBox", search, "ClearEntryText");
			pane.resultsList = Node(pane.gameObject, "Results", typeof(UIScrollList), typeof(UIGamepadCompass)).GetComponent<UIScrollList>();
			pane.resultItemPrefab = row;
		};
		// The song loader's video screen (the view with its audio filter and video handler) and its explanation text.
		Resources.Prefabs["CoherentUI_YoutubePreviewer"] = p =>
		{
			p.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
			p.AddComponent<AudioSource>();
			foreach (Type t in new[] { typeof(CoherentUIView), typeof(CoherentAudioPlayerFilter), typeof(CoherentYoutubeHandler) }) p.AddComponent(t);
		};
		Resources.Prefabs["VideoPreloadExplanationText"] = p => p.AddComponent<TextMesh>();
		Resources.Prefabs["ModeListRoot"] = Resources.Prefabs["SkinListRoot"] = p => Node(p, "List", typeof(UIScrollList), typeof(UIGamepadCompass));
		Add("PreTitleScreen", () =>
		{
			Node(null, "SteamManager", typeof(SteamManagerAS2), typeof(SteamUserFriends), typeof(SteamWorkshop));
			Node(null, "StartUp", typeof(Start_GetActiveController), typeof(Extras));
			GameObject popup = Node(null, "LoadingPopup");
			var lp = popup.AddComponent<LoadingPopup>();
			lp.animatedLogo = Node(popup, "AnimatedLogo");
			lp.logo = Node(popup, "Logo");
			lp.backgroundBlocker = Drawn(popup, "BackgroundBlocker");
			lp.loadingText = Node(popup, "LoadingText");
			Node(lp.loadingText, "Text", typeof(GUIText));
			Node(null, "Advance", typeof(AdvanceSceneAfterTime)).GetComponent<AdvanceSceneAfterTime>().nextScene = "Hub";
			Wake();
		});
		Add("LocalnameEntry", () => { Node(null, "LocalnameEntry", typeof(LocalnameEntry)); Wake(); });
		Add("TitleScreen", BuildTitle);
		Add("Hub", BuildHub);
		Add("Options", () => MenuScene(menu => Place("SettingsMenu", menu), "ToTitle"));
		Add("HelpOptions", () => MenuScene(menu => menu.AddComponent<FrontEndMenuStarter>(), "ToTitle"));
		Add("Help", () => MenuScene(null, "ToTitle", "ToController", "ToHelpOptions"));
		Add("Controller", () => MenuScene(null, "ToTitle", "ToHelp"));
		Add("Unlocks", () => MenuScene(menu => menu.AddComponent<SkinSelectorLoader>(), "ToTitle", "ToCharacterSelector"));
		Add("CharacterSelector_Jump", () => MenuScene(menu => menu.AddComponent<ModeSelectorLoader>(), "ToTitle", "ToDesignSelector", "ToPreSongSelector"));
		Add("CharacterSelector_Puzzle", () => MenuScene(menu => menu.AddComponent<ModeSelectorLoader>(), "ToTitle", "ToDesignSelector", "ToPreSongSelector"));
		Add("PreSongBrowser", () => MenuScene(null, "ToTitle", "ToSongSelectorFromPreSongBrowser"));
		Add("SongAndScoresBrowser_overlay", () => MenuScene(SongsAndScores, "ToTitle", "ToGameplay"));
		Add("Upsell", () => MenuScene(null, "ToTitle", "ExitGame"));
		Add("alphadump", () => { Node(null, "alphadump", typeof(alphadump)).GetComponent<alphadump>().guiText = Node(null, "Text", typeof(GUIText)).GetComponent<GUIText>(); Wake(); });
	}

	static void Place(string prefab, GameObject parent)
	{
		((GameObject)UnityEngine.Object.Instantiate(Resources.Load(prefab))).transform.SetParent(parent.transform, false);
	}

	// A front-end menu scene: the gamepad manager (which brings the nav frame), a menu with the given buttons handled by
	// ButtonScripts, and what else the scene holds.
	static void MenuScene(Action<GameObject> setup, params string[] buttons)
	{
		Node(null, "UIGamepadManager", typeof(UIManager), typeof(UIGamepadManager));
		Wake();
		GameObject menu = Node(null, "Menu", typeof(ButtonScripts));
		foreach (string method in buttons) Button(menu, method, menu.GetComponent<ButtonScripts>(), method);
		setup?.Invoke(menu);
		Wake();
	}

	// The title menu: play, options, help, the full-game item that the full version hides, exit.
	static void BuildTitle()
	{
		Node(null, "UIGamepadManager", typeof(UIManager), typeof(UIGamepadManager));
		Wake();
		GameObject menu = Node(null, "TitleMenu", typeof(ButtonScripts), typeof(ChangeMainMenuToTrial));
		ButtonScripts scripts = menu.GetComponent<ButtonScripts>();
		UIButton play = Button(menu, "Play", scripts, "FromTitle_Play");
		Button(menu, "Options", scripts, "FromTitle_Options");
		UIButton help = Button(menu, "Help", scripts, "FromTitle_Help");
		UIButton unlock = Button(menu, "UnlockFullGame", scripts, "FromTitle_UnlockFullGame");
		unlock.gameObject.AddComponent<TrialCheck>().action = TrialCheck.TRIALACTIONS.Disable_If_Full;
		UIButton exit = Button(menu, "Exit", scripts, "ExitGame");
		play.gameObject.AddComponent<TrialCheck>().action = TrialCheck.TRIALACTIONS.NONE;
		var change = menu.GetComponent<ChangeMainMenuToTrial>();
		change.disableOnTrial = unlock.gameObject;
		change.moveToDisabledObjectPosition = exit.gameObject;
		change.connectItemsTop = help.GetComponent<UIGamepadCompass>();
		change.connectItemsBottom = exit.GetComponent<UIGamepadCompass>();
		GameObject quit = Node(null, "QuitMenu", typeof(CoherentUIMenu), typeof(QuitMenu));
		QuitMenu quitMenu = quit.GetComponent<QuitMenu>();
		typeof(QuitMenu).GetField("MainMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(quitMenu, Node(null, "MainMenu", typeof(CoherentUIView), typeof(CoherentUIMenu)).GetComponent<CoherentUIMenu>());
		Button(quit, "Quit", quitMenu, "DoQuit");
		Button(quit, "Cancel", quitMenu, "CancelQuit");
		asleep.Remove(quit);
		Wake();
	}

	// The song and scores browser: the song browser loader and the social boards (featured, feed, popular) beside a
	// scoreboard.
	static void SongsAndScores(GameObject go)
	{
		go.AddComponent<SongSelectorLoader>();
		Leaderboard leaderboard = Node(go, "Leaderboard", typeof(Leaderboard), typeof(UIGamepadCompass)).GetComponent<Leaderboard>();
		GameObject sbGo = Node(go, "Socialboard", typeof(Socialboard));
		Socialboard sb = sbGo.GetComponent<Socialboard>();
		sb.leaderboard = leaderboard;
		sb.slider = Node(sbGo, "Slider", typeof(UISlider), typeof(UIGamepadCompass)).GetComponent<UISlider>();
		sb.soundCloudIcon = Node(sbGo, "SoundCloudIcon");
		var sbTabs = new List<UIGamepadCompass>();
		foreach (var tab in new[] { ("Tab0", ""), ("FeaturedTab", "SetBoard_Featured"), ("FeedTab", "SetBoard_Feed"), ("PopularTab", "SetBoard_Popular"), ("PopularMyModeTab", "SetBoard_PopularMyMode") })
			sbTabs.Add(Button(sbGo, tab.Item1, sb, tab.Item2).GetComponent<UIGamepadCompass>());
		sb.tabs = sbTabs.ToArray();
		sb.scrollListPrefab = Asset("Hub/SocialboardList", p => { p.AddComponent<UIScrollList>(); p.AddComponent<UIGamepadCompass>(); });
		sb.scrollListItemPrefab = Asset("Hub/SocialboardListItem", p =>
		{
			p.AddComponent<UIListItem>();
			p.AddComponent<UIGamepadCompass>();
			Drawn(p, "Avatar");
			Button(p, "Heading_Featured_PlayButton", null, "");
			foreach (var t in new[] { GUITextCoach.BroadcastType.SetText, GUITextCoach.BroadcastType.SetText2, GUITextCoach.BroadcastType.SetText3 })
				Label(p, t.ToString(), t);
		});
	}

	// The nav frame: top tabs (hub, songs and scores browser, options with the discord button made beside it, exit), the
	// bottom bar with the launch button, mode and skin texts, the busy spinner and the scene fader.
	static void NavFramePrefab(GameObject root)
	{
		GameObject frame = Node(root, "NavFrame");
		NavFrame nav = frame.AddComponent<NavFrame>();
		nav.isTop = true;
		nav.leftPanel = Node(frame, "TopPanel");
		var tabs = new List<GUITextCoach>();
		foreach (var tab in new[] { ("1.Hub", "GoToScene_HUB"), ("2.Songs", "GoToScene_SongBrowser"), ("5.Options", "Clicked_Options"), ("6.Exit", "GoToScene_Exit") })
		{
			UIButton b = Button(nav.leftPanel, tab.Item1, nav, tab.Item2);
			tabs.Add(b.gameObject.AddComponent<GUITextCoach>());
		}
		nav.topTabs = tabs.ToArray();
		nav.subTexts = new GUITextCoach[0];
		nav.settingsCompass = tabs[2].GetComponent<UIGamepadCompass>();
		nav.topGameplayHideObjects = new[] { Node(frame, "TopDecoration"), Node(frame, "TopObjects") };
		nav.bottomPanel = Node(frame, "BottomBar");
		GameObject bottomBackground = Drawn(nav.bottomPanel, "BottomBarBackground");
		nav.bottomLaunchButton = Node(nav.bottomPanel, "LaunchButton");
		Drawn(Button(nav.bottomLaunchButton, "Launch", nav, "GoToScene_Gameplay").gameObject, "PlayIcon");
		nav.bottomTextComposer = Node(nav.bottomPanel, "BottomText", typeof(GUITextCoachComposer)).GetComponent<GUITextCoachComposer>();
		nav.bottomBarModeText = Label(nav.bottomTextComposer.gameObject, "ModeText", GUITextCoach.BroadcastType.SetText2);
		nav.bottomBarSkinText = Label(nav.bottomTextComposer.gameObject, "SkinText", GUITextCoach.BroadcastType.SetText3);
		nav.bottomTextComposer.texts = new[] { Label(nav.bottomTextComposer.gameObject, "SongText", GUITextCoach.BroadcastType.SetText4), nav.bottomBarModeText, nav.bottomBarSkinText };
		SongLoader loader = frame.AddComponent<SongLoader>();
		loader.launchButton = nav.bottomLaunchButton;
		loader.bottomTextComposer = nav.bottomTextComposer;
		loader.decodeProgressSlider = Node(nav.bottomPanel, "DecodeProgress", typeof(UISlider)).GetComponent<UISlider>();
		loader.songText = Label(nav.bottomPanel, "Song");
		loader.artistText = Label(nav.bottomPanel, "Artist");
		nav.progressSpinner = Node(nav.bottomPanel, "BusySpinner");
		nav.progressSpinner.SetActive(false);
		nav.modeIconsForLeagues = new Texture2D[0];
		NavBarFader fader = Node(frame, "Fader", typeof(NavBarFader)).GetComponent<NavBarFader>();
		nav.navBarFader = fader;
		fader.fadeMat = new Material(Shader.Find("Unlit/Transparent"));
		fader.screenshot = Drawn(fader.gameObject, "Screenshot");
		fader.screenshotFader = Node(fader.gameObject, "ScreenshotFader");
		fader.screenshotTop = Drawn(fader.gameObject, "ScreenshotTop");
		fader.screenshotTopFader = Node(fader.gameObject, "ScreenshotTopFader");
		fader.screenshotBottom = Drawn(fader.gameObject, "ScreenshotBottom");
		fader.screenshotBottomFader = Node(fader.gameObject, "ScreenshotBottomFader");
		fader.curtain = Node(fader.gameObject, "Curtain");
		fader.bottomBarBackground = bottomBackground;
		fader.bottomBarUIBlocker = Node(fader.gameObject, "BottomBarUIBlocker");
	}

	// The hub: the song, mode and skin cards, the social card with the scoreboard, the loaders of the song, mode and
	// skin browsers, the grid sky behind, the e-mail field.
	static void BuildHub()
	{
		Node(null, "UIGamepadManager", typeof(UIManager), typeof(UIGamepadManager));
		Wake();
		GameObject managerGo = Node(null, "HubManager", typeof(HubManager), typeof(SongSelectorLoader), typeof(ModeSelectorLoader), typeof(SkinSelectorLoader));
		HubManager hub = managerGo.GetComponent<HubManager>();
		hub.songSelectorLoader = managerGo.GetComponent<SongSelectorLoader>();
		hub.modesLoader = managerGo.GetComponent<ModeSelectorLoader>();
		hub.skinsLoader = managerGo.GetComponent<SkinSelectorLoader>();
		hub.hubDisplayObjectsRoot = Node(null, "HubDisplay");
		hub.backgroundDialogBox_Skin = Node(null, "BackgroundDialogBox_Skin");
		hub.backgroundDialogBox_Mode = Node(null, "BackgroundDialogBox_Mode");
		hub.backButton = Button(Node(null, "Back"), "BackButton", hub, "BackClicked").gameObject;
		hub.songCard = HubCardObject(hub.hubDisplayObjectsRoot, "SongCard", HubCard.HubCardType.song);
		HubCardObject(hub.hubDisplayObjectsRoot, "ModeCard", HubCard.HubCardType.mode);
		HubCardObject(hub.hubDisplayObjectsRoot, "SkinCard", HubCard.HubCardType.skin);
		SocialCard(hub.hubDisplayObjectsRoot);
		GameObject sky = Node(null, "SkyscreenTheGrid", typeof(GridSkyUICoach));
		GridSkyUICoach coach = sky.GetComponent<GridSkyUICoach>();
		coach.gridSkyUI = new Material(Shader.Find("GridSkyUI"));
		coach.shadersByQualityLvl = new[] { Shader.Find("GridSkyUI") };
		coach.mats_setUIColor0 = new Material[0];
		coach.mats_setUIColor1 = new Material[0];
		coach.blurRend = Drawn(sky, "Blur").GetComponent<Renderer>();
		coach.blurMat = new Material(Shader.Find("Blur"));
		coach.blurMatLow = new Material(Shader.Find("BlurLow"));
		HotseatPlayerNames names = Node(null, "LocalNames", typeof(HotseatPlayerNames)).GetComponent<HotseatPlayerNames>();
		names.dropdown = Node(names.gameObject, "Dropdown", typeof(UnityEngine.UI.Dropdown), typeof(CanvasGroup)).GetComponent<UnityEngine.UI.Dropdown>();
		names.inputField = Node(names.gameObject, "NewName", typeof(UnityEngine.UI.InputField), typeof(CanvasGroup)).GetComponent<UnityEngine.UI.InputField>();
		Wake();
	}

	static HubCard HubCardObject(GameObject parent, string name, HubCard.HubCardType type)
	{
		GameObject go = Node(parent, name, typeof(HubCard), typeof(UIGamepadCompass));
		HubCard card = go.GetComponent<HubCard>();
		card.myType = type;
		card.heading = Label(go, "Heading");
		card.midHeading = Label(go, "MidHeading");
		HubCardContent_Song song = Node(go, "SongContent", typeof(HubCardContent_Song), typeof(UIFrameCoach)).GetComponent<HubCardContent_Song>();
		song.GetComponent<UIFrameCoach>().insiderChild = Node(song.gameObject, "Inside");
		song.uiListButton = Button<UIListButton>(song.gameObject, "Banner", card, "SelectedSong_BannerClicked");
		song.albumArt = Drawn(song.gameObject, "AlbumArt");
		song.topText = Label(song.gameObject, "TopText");
		song.bottomText = Label(song.gameObject, "BottomText");
		song.soundcloudLogo = Node(song.gameObject, "SoundcloudLogo");
		song.soundCloudButton = Button(song.gameObject, "SoundCloudButton", null, "");
		song.youtubeButton = Button(song.gameObject, "YoutubeButton", null, "");
		card.songContent = song;
		HubCardContent_SkinOrMode other = Node(go, "SkinOrModeContent", typeof(HubCardContent_SkinOrMode)).GetComponent<HubCardContent_SkinOrMode>();
		other.image = Drawn(other.gameObject, "Image");
		other.topText = Node(other.gameObject, "TopText", typeof(GUITextCoachComposer)).GetComponent<GUITextCoachComposer>();
		other.topText.texts = new[] { Label(other.topText.gameObject, "Kind"), Label(other.topText.gameObject, "Name") };
		other.descriptionText = Label(other.gameObject, "Description");
		card.skinOrModeContent = other;
		var quick = new List<HubCard_QuickButton>();
		for (int i = 0; i < 4; i++)
		{
			HubCard_QuickButton q = Node(go, "QuickButton" + (i + 1), typeof(HubCard_QuickButton)).GetComponent<HubCard_QuickButton>();
			Button(q.gameObject, "Button", card, "SelectedQuickButton" + (i + 1));
			q.image = Drawn(q.gameObject, "Image");
			q.topText = Label(q.gameObject, "TopText");
			q.buttomText = Label(q.gameObject, "BottomText");
			q.gameObject.SetActive(false);
			quick.Add(q);
		}
		card.quickButtons = quick.ToArray();
		card.quickButtonsExtra = new HubCard_QuickButton[0];
		card.quickButtonTextureOverrides = new Texture2D[0];
		card.browseButton = Node(go, "Browse");
		Button(card.browseButton, "BrowseButton", card, "");
		card.defaultAlbumArt = new Texture2D(2, 2);
		return card;
	}

	// The social card: the scoreboard with its tabs and boards, the dethrones and challenges lists, the social boards.
	static void SocialCard(GameObject parent)
	{
		GameObject go = Node(parent, "SocialCard", typeof(HubCardSocial));
		HubCardSocial social = go.GetComponent<HubCardSocial>();
		GameObject boardGo = Node(go, "Leaderboard", typeof(Leaderboard), typeof(UIGamepadCompass));
		social.leaderboard = boardGo.GetComponent<Leaderboard>();
		GameObject tabs = Node(boardGo, "Tabs");
		foreach (var tab in new[] { ("GlobalTab", "ClickedLeaderboardGlobalTab", "GlobalScoreTab"), ("RegionTab", "ClickedLeaderboardRegionTab", "RegionalScoreTab"), ("FriendTab", "ClickedLeaderboardFriendTab", "FriendScoreTab"), ("DethronesTab", "ClickedDethronesTab", "DethronesScoreTab") })
		{
			UIButton b = Button(tabs, tab.Item1, social, tab.Item2);
			b.gameObject.AddComponent<ForceHoverByCurrentScene>().specialTest = tab.Item3;
		}
		social.tabCompass = tabs.transform.GetChild(0).GetComponent<UIGamepadCompass>();
		GameObject boards = Node(boardGo, "Boards");
		Label(boards, social.leaderboard.noEntriesTextName);
		Node(boards, "EntriesCompassParent", typeof(UIGamepadCompass));
		Node(boards, "TabsCompassParent", typeof(UIGamepadCompass));
		foreach (string name in new[] { "boardpublic", "boardregion", "boardfriends" })
		{
			LeaderboardBoard b = Node(boards, name, typeof(LeaderboardBoard)).GetComponent<LeaderboardBoard>();
			b.textInput = Node(b.gameObject, "CommentInput", typeof(TextInput));
			b.textInput.GetComponent<TextInput>().leaderboardBoard = b;
			b.textInput.SetActive(false);
		}
		social.dethroneListItem = Button<UIListItem>(go, "DethroneListItem", null, "");
		// A dethrone row: its frame, the song and mode graphics, the rival's avatar, the video button, the song (SetText2)
		// and rival (SetText3) texts, and the button that loads the row's song and mode.
		GameObject row = social.dethroneListItem.gameObject;
		row.AddComponent<UIFrameCoach>().insiderChild = Node(row, "Inside");
		foreach (string n in new[] { "SongGraphic", "ModeGraphic", "Avatar" }) Drawn(row, n);
		Button(row, "youtubeButton", null, "");
		Label(row, "SongName", GUITextCoach.BroadcastType.SetText2);
		Label(row, "Rival", GUITextCoach.BroadcastType.SetText3);
		Button<UIListButton>(row, "LoadButton", null, "");
		social.dethronesUIList = Node(go, "DethronesList", typeof(UIScrollList), typeof(UIGamepadCompass)).GetComponent<UIScrollList>();
		social.challengesUIList = Node(go, "ChallengesList", typeof(UIScrollList), typeof(UIGamepadCompass)).GetComponent<UIScrollList>();
	}

	// A row of the old item menus (settings, help, pause): the control with its name (SetText) and value (SetText2).
	static void MenuRow(GameObject p, Type control)
	{
		p.AddComponent(control);
		p.AddComponent<UIGamepadCompass>();
		Node(p, "Text", typeof(GUIText));
		Label(p, "Name");
		Label(p, "Value", GUITextCoach.BroadcastType.SetText2);
	}

	// The rows of the mode and skin browsers: a row holds items; an item is a button with the name and tip texts,
	// its picture and the workshop buttons.
	static GameObject ListRowPrefab() { return Asset("Hub/ListRow", p => { p.AddComponent<UIListItem>(); p.AddComponent<UIGamepadCompass>(); }); }
	static GameObject ListHeadingPrefab()
	{
		return Asset("Hub/ListHeading", p => { p.AddComponent<UIListItem>(); p.AddComponent<UIGamepadCompass>(); Label(p, "Heading"); });
	}
	static GameObject ListItemPrefab()
	{
		return Asset("Hub/ListItem", p =>
		{
			GameObject b = Button<UIListButton>(p, "Button", null, "").gameObject;
			Label(b, "Name", GUITextCoach.BroadcastType.SetText2);
			Label(b, "Tip", GUITextCoach.BroadcastType.SetText3);
			Node(b, "selectbutton");
			Drawn(p, "Picture", typeof(RingDesignMaterialPointer));
			foreach (string name in new[] { "UPLOAD Button", "DELETE Button", "COMMENT Button" })
				Button(p, name, null, "").gameObject.SetActive(false);
		});
	}
}
