// The player's scene table, ride scenes: the gameplay scene and the restart scene, and the ride summary prefab that
// the hub loads after a ride. A scene's objects are built asleep and woken together once every field is set.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class Scenes
{
	static readonly List<GameObject> ride = new List<GameObject>();

	// An object of the ride scene (parent null) or a child; scripts wake with WakeRide (or at once in a woken parent).
	static GameObject R(GameObject parent, string name, params Type[] scripts)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		if (parent != null) go.transform.SetParent(parent.transform, false);
		else ride.Add(go);
		foreach (Type t in scripts) go.AddComponent(t);
		if (parent != null) go.SetActive(true);
		return go;
	}
	static T R<T>(GameObject parent, string name, params Type[] more) where T : Component
	{
		var types = new List<Type> { typeof(T) };
		types.AddRange(more);
		return R(parent, name, types.ToArray()).GetComponent<T>();
	}
	static void WakeRide()
	{
		foreach (GameObject go in ride.ToArray()) go.SetActive(true);
		ride.Clear();
	}
	static MeshRenderer Shape(GameObject parent, string name)
	{
		GameObject go = R(parent, name, typeof(MeshFilter), typeof(MeshRenderer));
		var mr = go.GetComponent<MeshRenderer>();
		mr.sharedMaterial = new Material(Shader.Find("Diffuse"));
		return mr;
	}
	// A prefab that a scene field points at (an asset, not in the scene), set up once.
	static GameObject Prefab(string path, Action<GameObject> setup)
	{
		Resources.Prefabs[path] = setup;
		return (GameObject)Resources.Load(path);
	}
	static GameObject Sprites(GameObject parent, string name, params Type[] scripts)
	{
		var types = new List<Type> { typeof(MeshFilter), typeof(MeshRenderer), typeof(SpriteCache) };
		types.AddRange(scripts);
		return R(parent, name, types.ToArray());
	}
	static TextMesh Text(GameObject parent, string name) { return R<TextMesh>(parent, name, typeof(MeshRenderer)); }
	static Camera Cam(GameObject parent, string name, params Type[] more) { return R<Camera>(parent, name, more); }

	static void RegisterGameplay()
	{
		Add("GameplayTricky", BuildRide);
		Add("RestartGameplay", () => { R(null, "RestartGameplay", typeof(RestartGameplay)); WakeRide(); });
		Resources.Prefabs["RideSummary"] = RideSummaryPrefab;
	}

	static void BuildRide()
	{
		R(null, "UIGamepadManager", typeof(UIManager), typeof(UIGamepadManager));
		R(null, "GameplayLauncher", typeof(GameplayLauncher));
		R<YoutubeScreenLoader>(null, "YoutubeScreenLoader").youtubeScreenPrefab = (GameObject)Resources.Load("CoherentUI_YoutubePreviewer");
		ScoreManager scoreManager = R<ScoreManager>(null, "ScoreManager");

		// the puzzle grid the collected blocks fly to: grid (its sprites), renderer, flying blocks and powerups on one
		// object, the match overlay, the clone; the fly-ups
		GameObject puzzleGo = Sprites(null, "Puzzle", typeof(SetMaterialRenderQueue), typeof(Puzzle), typeof(PuzzleRenderer), typeof(PuzzleTransitionBlocks), typeof(SpecialPurpose));
		Puzzle puzzle = puzzleGo.GetComponent<Puzzle>();
		Flyups flyups = Sprites(null, "Flyups", typeof(Flyups)).GetComponent<Flyups>();
		flyups.spriteCache = flyups.GetComponent<SpriteCache>();
		flyups.flyupWithNumber = new Material(Shader.Find("Unlit/Transparent"));
		flyups.puzzle = puzzle;
		puzzle.flyups = flyups;
		PuzzleRenderer puzzleRenderer = puzzleGo.GetComponent<PuzzleRenderer>();
		puzzleRenderer.puzzle = puzzle;
		puzzleRenderer.laneSpacing = 3f;
		puzzleRenderer.cellWidth = puzzleRenderer.cellWidthMatched = 2.4f;
		puzzleRenderer.cellHeight = puzzleRenderer.cellHeightMatched = 0.85f;
		puzzleRenderer.rowSpacing = 1f;
		puzzleRenderer.ringOffsetFar = 10f;
		puzzleRenderer.ringOffsetClose = puzzleRenderer.ringOffsetFirst = 4f;
		puzzleRenderer.spriteCache = puzzleGo.GetComponent<SpriteCache>();
		puzzleRenderer.gridMatchRenderer = Sprites(null, "GridMatches", typeof(SetMaterialRenderQueue));
		puzzleRenderer.spriteCacheMatches = puzzleRenderer.gridMatchRenderer.GetComponent<SpriteCache>();
		puzzleRenderer.puzzleClone = Shape(null, "PuzzleClone").gameObject;
		puzzleRenderer.prefabPuzzleRow = Prefab("Gameplay/PuzzleRow", p => p.AddComponent<AttachToHighway_ManualUpdate>());
		puzzleRenderer.flyups = flyups.gameObject;
		puzzleRenderer.gridMaterialWhite = puzzleRenderer.gridMaterialBlack = new Material(Shader.Find("Grid"));
		puzzleRenderer.gridMatchMaterialWhite = puzzleRenderer.gridMatchMaterialBlack = new Material(Shader.Find("GridMatch"));
		flyups.puzzleRenderer = puzzleRenderer;
		PuzzleTransitionBlocks transition = puzzleGo.GetComponent<PuzzleTransitionBlocks>();
		transition.puzzle = puzzle;
		TrafficManager traffic = R<TrafficManager>(null, "TrafficManager");
		traffic.transitionBlocks = transition;
		traffic.flyups = flyups;
		traffic.puzzle = puzzle;
		traffic.material = traffic.materialSpike = new Material(Shader.Find("Diffuse"));
		traffic.defaultColorMesh = traffic.defaultSpikeMesh = new Mesh();
		traffic.colorBlockScale = Vector3.one;
		transition.trafficManager = traffic;

		// the surfer on the track, its character, wake and vehicle, and the tow boat ahead
		GameObject player = R(null, "Player", typeof(AttachToHighway));
		GameObject surferGo = R(player, "Surfer", typeof(SurferTricks), typeof(Surfer));
		Surfer surfer = surferGo.GetComponent<Surfer>();
		SurferTricks tricks = surferGo.GetComponent<SurferTricks>();
		surfer.puzzleRenderer = puzzleRenderer;
		surfer.puzzle = puzzle;
		surfer.trafficManager = traffic;
		surfer.root = player;
		surfer.maxStrafeMouse = 3.5f;	// the mouse reaches the side lanes (3 apart), and crosses the wake (6.5 out) charging a trick
		surfer.maxStrafeMouseJump = surfer.maxStrafeJump;
		SurferCharacter character = R<SurferCharacter>(surferGo, "Character");
		character.surferTricks = tricks;
		character.surferStandRenderer = Shape(character.gameObject, "Stand");
		character.surferSquatRenderer = Shape(character.gameObject, "Squat");
		character.surferBoardRenderer = Shape(character.gameObject, "Board");
		character.surferBoardTextRenderer = Shape(character.gameObject, "BoardText");
		character.skierStandRenderer = Shape(character.gameObject, "SkierStand");
		character.skierSquatRenderer = Shape(character.gameObject, "SkierSquat");
		surfer.surferCharacter = character;
		WakeWaves wake = R<WakeWaves>(surferGo, "Wake");
		wake.surfer = surfer;
		wake.railWaterSurface = traffic.railWaterSurface = R<Rail_WavingWater>(null, "WavingWater");
		wake.wakeMaterial = wake.wakeMaterialUnderwater = wake.wakeMaterialSpray = new Material(Shader.Find("Diffuse"));
		surfer.myWake = wake;
		Vehicle vehicle = R<Vehicle>(player, "Vehicle", typeof(AudioSource));
		vehicle.surfer = surfer;
		vehicle.surferTricks = tricks;
		vehicle.vehicle = R(vehicle.gameObject, "Model");
		vehicle.hoverPhysics = vehicle.vehicle.transform;
		vehicle.rooster = R<Rooster>(null, "Rooster");
		surfer.vehicle = vehicle;
		traffic.player = surfer;
		transition.surfer = surfer;
		puzzleRenderer.surfer = surfer;
		GameObject boatRoot = R(null, "BoatRoot", typeof(AttachToHighway));
		boatRoot.GetComponent<AttachToHighway>().ringOffset = 6f;
		surfer.myBoat = R<Boat>(boatRoot, "Boat");

		// the ride camera on the track, with its far, near and close cameras
		GameObject camRoot = R(null, "CameraRoot", typeof(AttachToHighway_NoRotation));
		Camera mainCam = Cam(camRoot, "Main Camera", typeof(Skybox), typeof(PostEffects));
		mainCam.gameObject.tag = "MainCamera";
		var cams = new List<Camera> { Cam(mainCam.gameObject, "FarCam"), mainCam };
		Camera closeCam = Cam(mainCam.gameObject, "CloseCam", typeof(PostEffects));
		cams.Add(closeCam);
		cams.Add(Cam(mainCam.gameObject, "SkyCam"));
		Camera blitter = Cam(mainCam.gameObject, "CloseCamBlitter", typeof(PostEffects));
		CameraTricky camTricky = mainCam.gameObject.AddComponent<CameraTricky>();
		camTricky.surfer = surfer;
		camTricky.surferTricks = tricks;
		camTricky.followedPlayerNum = 1;
		camTricky.root = camRoot;
		camTricky.cameras = cams.ToArray();
		camTricky.armTransform = R(mainCam.gameObject, "Arm").transform;
		camTricky.egoArmRenderers = new[] { Shape(camTricky.armTransform.gameObject, "ArmModel") };
		LegMover legs = R<LegMover>(mainCam.gameObject, "Legs");
		legs.surfer = surfer;
		legs.Leg = Shape(legs.gameObject, "Leg").transform;
		legs.minimalLeg = R(legs.gameObject, "MinimalLeg").transform;
		legs.minimalLegRenderers = new Renderer[0];
		legs.skiLegL = Shape(legs.gameObject, "SkiLegL").transform;
		legs.skiLegR = Shape(legs.gameObject, "SkiLegR").transform;
		legs.landingTransform = R(legs.gameObject, "Landing").transform;
		legs.skiLegL_LandingTransform = R(legs.gameObject, "SkiLegL_Landing").transform;
		legs.skiLegR_LandingTransform = R(legs.gameObject, "SkiLegR_Landing").transform;
		legs.LeftLane = R(legs.gameObject, "LeftLane").transform;
		legs.RightLane = R(legs.gameObject, "RightLane").transform;
		camTricky.legMover = legs;
		camTricky.uniCam1 = R<UniskyCamera>(null, "UniskyCam1", typeof(Camera));
		camTricky.uniCam2 = R<UniskyCamera>(null, "UniskyCam2", typeof(Camera));
		surfer.myBoat.cameraTricky = camTricky;
		puzzleRenderer.camTricky = camTricky;
		flyups.mainCam = mainCam;
		flyups.cameraTransform = mainCam.transform;

		// scoring: trick windows, ride stats, ghost, minimap
		BlockStash stash = R<BlockStash>(null, "BlockStash");
		TrickHUD_Manager hudManager = R<TrickHUD_Manager>(null, "TrickHUD_Manager");
		hudManager.surferTricks = tricks;
		hudManager.blockStash = stash;
		hudManager.puzzle = puzzle;
		var huds = new List<TrickHUD>();
		for (int i = 0; i < 2; i++)
		{
			TrickHUD hud = R<TrickHUD>(hudManager.gameObject, "TrickHUD" + i);
			hud.textMesh = Text(hud.gameObject, "Score");
			hud.multiplierText = Text(hud.gameObject, "Multiplier");
			hud.airTimeText = Text(hud.gameObject, "AirTime");
			hud.background = Shape(hud.gameObject, "Background");
			hud.poseDisplays = new Renderer[] { Shape(hud.gameObject, "PoseTimer") };
			hud.poseRadialTimer = new Material(Shader.Find("RadialTimer"));
			hud.holdPositionTime = 1f;
			hud.flightTime = 0.5f;
			huds.Add(hud);
		}
		hudManager.trickHUDs = huds.ToArray();
		tricks.trickHUDManager = hudManager;
		RideStatsRecorder stats = R<RideStatsRecorder>(null, "RideStatsRecorder");
		stats.surfer = surfer;
		stats.surferTricks = tricks;
		stats.blockStash = stash;
		stats.puzzle = puzzle;
		GhostRecorder ghost = R<GhostRecorder>(null, "GhostRecorder");
		ghost.surfer = surfer;
		ghost.surferTricks = tricks;
		ghost.scoreMangager = scoreManager;
		GhostScoreDisplay ghostScore = R<GhostScoreDisplay>(null, "GhostScoreDisplay");
		ghostScore.scoreText = Text(ghostScore.gameObject, "GhostScore");
		ghostScore.ghostRider = R(null, "GhostRider").transform;
		MinimapTexture minimap = R<MinimapTexture>(null, "Minimap", typeof(MeshRenderer));
		minimap.displayOnStart = false;
		minimap.lineMaterial = new Material(Shader.Find("Unlit/Transparent"));
		MinimapMarker marker = R<MinimapMarker>(minimap.gameObject, "MinimapMarker", typeof(GUITexture));
		marker.minimap = minimap;
		marker.surfer = surfer;
		marker.surferTricks = tricks;
		marker.jumpHeightScaler = 1f;
		marker.lineMaterial = minimap.lineMaterial;

		// the live scoreboard (the rider and the rivals, a row each) and the ride's sound effects
		LiveScoreboard board = R<LiveScoreboard>(null, "LiveScoreboard");
		board.scoreboardRow = Prefab("Gameplay/LiveScoreboardRow", row =>
		{
			Shape(row, "Avatar");
			Shape(row, "Background");
			R<GUITextCoach>(row, "Text_Name", typeof(GUIText));
			R<GUITextCoach>(row, "Text_Score", typeof(GUIText)).broadcastReceived = GUITextCoach.BroadcastType.SetText2;
		});
		board.rowSpacing = new Vector3(0f, -0.05f, 0f);
		R(null, "SoundEffectManager", typeof(SoundEffectManager));

		// the "in a row" and "MISS" texts of the traffic
		TrafficXInARow inARow = R<TrafficXInARow>(null, "TrafficXInARow");
		inARow.textMesh = inARow.missText = R<GUIText>(inARow.gameObject, "Text");
		inARow.displayThresholds = new[] { 10, 25, 50, 100 };
		inARow.textSuffix = " IN A ROW";
		inARow.displayTime = 1f;
		TrafficMISSText miss = R<TrafficMISSText>(null, "TrafficMISSText");
		miss.textMesh = R<GUIText>(miss.gameObject, "Text");
		miss.missString = "MISS";
		miss.displayTime = 0.5f;
		miss.cam = mainCam;

		// pause, lobby
		PauseScreenManager pause = R<PauseScreenManager>(null, "PauseScreen");
		pause.temporaryOnly = stats;
		R<Pauser>(null, "Pauser").psm = pause;

		// the training of a new player: popups with a text setter (the small one with yes/no buttons), the mission text
		// and alert, pointers, button pictures and the multiplier display; the rails it hides with the traffic
		TutorialPopups tutorial = R<TutorialPopups>(null, "TutorialPopups");
		GameObject part(string name, params Type[] scripts) { return R(tutorial.gameObject, name, scripts); }
		GameObject popup(string name)
		{
			GameObject p = part(name, typeof(TextSetter), typeof(OpenCloseEventManager));
			p.GetComponent<TextSetter>().staticMessage = "";
			Text(p, name + "Text");
			return p;
		}
		GameObject button(GameObject parent, string name, string method)
		{
			UIButton b = R<UIButton>(parent, name, typeof(UIGamepadCompass), typeof(GUIText), typeof(GUITextCoach));
			b.scriptWithMethodToInvoke = tutorial;
			b.methodToInvoke = method;
			return b.gameObject;
		}
		tutorial.popup = popup("Popup");
		tutorial.popup_YesButton = button(tutorial.popup, "YesButton", "");
		tutorial.popup_NoButton = button(tutorial.popup, "NoButton", "");
		tutorial.popupBig = popup("PopupBig");
		tutorial.closeButtonBig = button(tutorial.popupBig, "CloseButtonBig", "CloseBigPopup");
		tutorial.missionText = R<SpriteText>(tutorial.gameObject, "MissionText");
		tutorial.missionAlert = part("MissionAlert", typeof(GUIText), typeof(GUITextCoach), typeof(OpenCloseEventManager));
		tutorial.minimapPointer = part("MinimapPointer");
		tutorial.scorePointer = part("ScorePointer");
		tutorial.wakeL_Pointer = part("WakeL_Pointer");
		tutorial.wakeR_Pointer = part("WakeR_Pointer");
		tutorial.AApic = part("AApic");
		tutorial.howToJumpImage = Shape(tutorial.gameObject, "HowToJumpImage").gameObject;
		tutorial.buttonBlueImage = Shape(tutorial.gameObject, "ButtonBlueImage").gameObject;
		tutorial.buttonRedImage = Shape(tutorial.gameObject, "ButtonRedImage").gameObject;
		tutorial.buttonGreenImage = Shape(tutorial.gameObject, "ButtonGreenImage").gameObject;
		tutorial.buttonYellowImage = Shape(tutorial.gameObject, "ButtonYellowImage").gameObject;
		tutorial.multiplierDisplay = part("MultiplierDisplay", typeof(MeshFilter), typeof(MeshRenderer), typeof(OpenCloseEventManager));
		tutorial.multiplierDisplayTrack = part("MultiplierDisplayTrack");
		tutorial.trickHUD = tutorial.trickHUDManager = hudManager;
		tutorial.trafficManager = traffic;
		Chainspans rails = R<Chainspans>(null, "Chainspans", typeof(MeshFilter), typeof(MeshRenderer));
		rails.trafficManager = traffic;
		rails.surfer1 = surfer;
		rails.puzzle = puzzle;
		rails.beatflashes = R<BeatFlashes>(null, "BeatFlashes");
		tutorial.chainspans = rails;
		tutorial.psm = pause;
		pause.tutorialPopups = tutorial;
		LobbyUI lobby = R<LobbyUI>(null, "Lobby");
		lobby.HowToPlay = R(lobby.gameObject, "HowToPlay");
		lobby.HowToPlay_SteamBrowser = R(lobby.gameObject, "HowToPlay_SteamBrowser");
		lobby.backgroundCurtain = R(lobby.gameObject, "BackgroundCurtain");
		lobby.help_TrickButtons = R(lobby.gameObject, "Help_TrickButtons");
		lobby.minimap = R(lobby.gameObject, "LobbyMinimap");
		UIButton solo = R<UIButton>(lobby.gameObject, "SoloButton", typeof(UIGamepadCompass));
		solo.scriptWithMethodToInvoke = lobby;
		solo.methodToInvoke = "Play";
		lobby.soloButton = solo.gameObject;
		if (Array.IndexOf(Environment.GetCommandLineArgs(), "--launch") >= 0) PressWhenShown(solo);

		// the skin's scene builder (the game's SceneManager) and the skin's Lua, made after it
		global::SceneManager sm = R<global::SceneManager>(null, "SceneManager");
		sm.closeCam = closeCam;
		sm.closeCamBlitter = blitter;
		sm.theMainCamera = mainCam;
		sm.defaultPrefabs = new GameObject[0];
		sm.defaultLight = R<Light>(null, "Sun");
		sm.defaultHotloadHolder = R(null, "HotloadHolder");
		sm.setMaterialColorHolder = R(null, "SetMaterialColorHolder");
		sm.trafficManager = traffic;
		sm.puzzleRenderer = puzzleRenderer;
		sm.vehicle = vehicle.vehicle;
		sm.vehicleReflector = R<Reflector>(null, "VehicleReflector");
		sm.setAmbientLight = R<SetAmbientLight>(null, "AmbientLight");
		sm.skyscreenSetter = R<SkyscreenSetter>(null, "Skyscreen", typeof(PostEffects));
		LuaController lua = R<LuaController>(null, "LuaController", typeof(CodeEditor));
		lua.sm = sm;
		CodeEditor editor = lua.GetComponent<CodeEditor>();
		editor.controller = lua;
		editor.outputMarker = R(lua.gameObject, "OutputMarker");
		editor.outputText = R(lua.gameObject, "OutputText", typeof(GUIText), typeof(GUITextCoach));
		editor.outputTextMod = R(lua.gameObject, "OutputTextMod", typeof(GUIText), typeof(GUITextCoach));
		editor.lobbyWebWindow = R(lua.gameObject, "LobbyWebWindow");
		editor.skinDevOutputText = R(lua.gameObject, "SkinDevOutputText", typeof(GUIText), typeof(GUITextCoach));
		WakeRide();
	}

	// Started with --launch, the player also clicks the lobby's play button once the lobby shows it.
	static void PressWhenShown(UIButton button)
	{
		Callback press = null;
		press = () =>
		{
			Messenger.RemoveListener("GameplayStart_LateOne", press);
			if (!button || !button.gameObject.activeInHierarchy) return;
			Debug.Log("Player: pressing " + button.name);
			button.OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP });
		};
		Messenger.AddListener("GameplayStart_LateOne", press);
	}

	// The results after a ride: the summary text, the stats of the best jump, the ride's minimap with its jump
	// labels, and the buttons (OK, retry, challenge, favourite).
	static void RideSummaryPrefab(GameObject p)
	{
		RideSummaryManager manager = p.AddComponent<RideSummaryManager>();
		manager.popupRootParent = p;
		manager.summaryText = R<GUITextCoach>(p, "Summary", typeof(GUIText));
		GameObject button(string name, string method)
		{
			UIButton b = R<UIButton>(p, name, typeof(UIGamepadCompass));
			b.scriptWithMethodToInvoke = manager;
			b.methodToInvoke = method;
			return b.gameObject;
		}
		manager.OKButton = button("OK", "Clicked_OK");
		manager.retryButton = button("Retry", "Clicked_Retry");
		manager.challengeButton = button("Challenge", "SendChallenge");
		manager.favoriteButton = button("Favorite", "AddSongToFavorites");
		manager.challengeSentText = R(p, "ChallengeSent");
		manager.challengeSentText.SetActive(false);
		RideStatsDisplay stats = p.AddComponent<RideStatsDisplay>();
		SpriteText label(string name) { return R<SpriteText>(p, name); }
		stats.tricks = new SpriteText[4];
		stats.trickPoints = new SpriteText[4];
		for (int i = 0; i < 4; i++)
		{
			stats.tricks[i] = label("Trick" + (i + 1));
			stats.trickPoints[i] = label("TrickPoints" + (i + 1));
		}
		stats.blocksCarried = label("BlocksCarried");
		stats.blocksBonus = label("BlocksBonus");
		stats.bestJumpPoints = label("BestJumpPoints");
		stats.numJumps = label("NumJumps");
		stats.finalScore = label("FinalScore");
		MinimapTexture minimap = p.AddComponent<MinimapTexture>();
		minimap.displayOnStart = true;
		minimap.lineMaterial = new Material(Shader.Find("Unlit/Transparent"));
		MinimapRideSummary jumps = p.AddComponent<MinimapRideSummary>();
		jumps.minimap = minimap;
		jumps.lineMaterial = minimap.lineMaterial;
		jumps.airTimeTextPrefab = Prefab("Gameplay/AirTimeText", t => R<SpriteText>(t, "Text"));
		jumps.jumpPointsText_Parent = R(p, "JumpPoints").transform;
		jumps.spriteText_Heading = label("Heading");
		jumps.spriteText_BlocksPoints = label("BlocksPoints");
		jumps.spriteText_TrickPoints = label("TrickPoints");
		jumps.spriteText_FinalPoints = label("FinalPoints");
	}
}
