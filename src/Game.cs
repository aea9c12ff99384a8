/*
 * Holds global game state behind a lazily created singleton: player, mode, league, input and
 * visual options, plus a Settings struct of options and tutorial and unlock progress stored as a
 * fixed byte layout. LaunchGame is a coroutine that prepares each ride. It prescans the current
 * song, builds the track through BuildTrack, and optionally derives traffic blocks per frequency
 * bin and realigns them to the final rings. It announces each loading stage and build step through
 * Messenger broadcasts before flagging gameplay as started. When the SongEnded message arrives,
 * OnSongEnded fills ScorecardFinal, submits the score, saves settings and changes to the Hub
 * scene, while lane, strafe and puzzle-column helpers convert positions using laneSpacing and
 * laneCount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Game
{
    /// <summary>
    /// Assigning mode changes only the backing field; SetMode also broadcasts GameplayModeSet so
    /// listeners learn of the change.
    /// </summary>
    public Game.Modes mode { get { return _mode; } set { _mode = value; } }
    private Game.Modes _mode = Game.Modes.NA;
    public VisualizerModes visMode;
    public Skins skin;
    public int playerCount;
    public int userid;
    public int usersession;
    public float laneSpacing;
    public int laneCount;
    public bool gameIsRunning;
    public uint userIndex;
    public string username = "username";
    public bool guideUp;
    /// <summary>
    /// Starts at 1 and is raised by SetUserIndex only when a different index is assigned, so a
    /// change of user shows up as a changed count.
    /// </summary>
    public int userChanges = 1;
    public bool bUseAirPoses;
    
    /// <summary>
    /// Filled by BuildTrack from the flight plan prescan and passed to Highway.MarkOptimalJumps;
    /// LaunchGame's build log reads it afterwards.
    /// </summary>
    public FlightPlanPrescanner.JUMPNODE[] bestJumps;
    public float minimumBestJumpTime = 2.5f;
    public int songsStartedThisSession;

    /// <summary>
    /// OneTimeInit replaces this initial value with Pro during construction.
    /// </summary>
    private Game.Leagues league = Game.Leagues.Casual;
    private float trickScoreMultiplier = 1;
    private bool isCameraExternal = true;

    /// <summary>
    /// Sized to five entries in OneTimeInit, so valid indices are 0 to 4; TrickUnlocked refuses
    /// indices below 1.
    /// </summary>
    public bool[] trickUnlockStates;
    /// <summary>
    /// Set by LaunchGame only on the ride that first marks finishedFirstPlay; OnSongEnded applies
    /// justUnlockedCharacter as the mode script only when this is true and that string is
    /// non-empty.
    /// </summary>
    public bool justUnlockedCharacters;
    public string justUnlockedCharacter = string.Empty;

    public string environment = "none";
    public int glowPasses = 4;
    public float glowSpread = 0.5f;
    public float minWaterDarknessScaler = 0.5f;
    public bool hideDefaultRails = true;
    public string minimap_colormode = "track";

    public GameObject startingHover;

    public bool uiAltClick;

    public Texture2D selectedRingDesign;
    public WakeWaves.LuaParams wakeWavelparams;
    public TunnelSprites.LuaParams tunnelSpritelparams;
    public TunnelSprites.LuaParams tunnelSpritelparams_Air;
    public Color? waterTint;
    public string waterTextureName;
    public uint graphicsLevel = 10;
    public bool useCubeWater = true;
    public bool useWater = true;
    public int numGreysHit = 0;
    public bool showScoreboardTrainingPopup = false;
    public bool highwayBuilt;
    public bool gameplayStarted;

    /// <summary>
    /// Because this struct is held in the settings field, members are changed in place through
    /// Game.instance.settings; turning that field into a property would make calls such as
    /// settings.reset() act on a copy.
    /// </summary>
    public struct Settings
    {
        public float mouseSpeed;
        public float sfxVolume;
        public bool vibration;
        public int trainingLevel;
        public int puzzleLevel;
        public bool basicTrainingDone;
        public bool finishedTutorialPro;
        public bool finishedTutorialElite;
        public bool blockAutoSongScanning;
        public bool blockGameplayLiveScoreboards;
        public bool passedTutorial1_Checkpoint3;
        public bool passedTutorial1_Checkpoint4;
        public bool passedTutorial1_Checkpoint5;
        public bool finishedTutorial1;
        public bool passedTutorialPro_Checkpoint1;
        public bool taughtJumpingWithoutWhiteLines;
        public bool showJumpSigns;
        public bool hidePreSongBrowserDialog;
        public bool blockScoreboardComments;

        public bool taughtProUnlock;
        public bool finishedFirstPlay;
        public bool unlockedAllTricks;
        public bool unlockedPro;
        public bool taughtGrid;
        public bool unlockedElite;
        public bool taughtMulticolorGrid;
        public bool taughtProPushCrash;

        public bool blockScoreboardColors;

        public bool blockRPC;

        /// <summary>
        /// Writes fields in a fixed order that unserialize must read back identically, and that
        /// order is not the declaration order (basicTrainingDone follows blockScoreboardComments).
        /// The layout is two 4-byte floats, one bool byte, two 4-byte ints and 24 bool bytes, 41
        /// bytes in all, in the machine's byte order as BitConverter uses it. A new field appended
        /// at the end of both methods still reads as zero or false from a shorter buffer.
        /// </summary>
        public byte[] serialize()
        {
            return BitConverter.GetBytes(mouseSpeed).Concat(BitConverter.GetBytes(sfxVolume))
                .Concat(BitConverter.GetBytes(vibration))
                .Concat(BitConverter.GetBytes(trainingLevel))
                .Concat(BitConverter.GetBytes(puzzleLevel))
                .Concat(BitConverter.GetBytes(finishedTutorialPro))
                .Concat(BitConverter.GetBytes(finishedTutorialElite))
                .Concat(BitConverter.GetBytes(blockAutoSongScanning))
                .Concat(BitConverter.GetBytes(blockGameplayLiveScoreboards))
                .Concat(BitConverter.GetBytes(passedTutorial1_Checkpoint3))
                .Concat(BitConverter.GetBytes(passedTutorial1_Checkpoint4))
                .Concat(BitConverter.GetBytes(passedTutorial1_Checkpoint5))
                .Concat(BitConverter.GetBytes(finishedTutorial1))
                .Concat(BitConverter.GetBytes(passedTutorialPro_Checkpoint1))
                .Concat(BitConverter.GetBytes(taughtJumpingWithoutWhiteLines))
                .Concat(BitConverter.GetBytes(showJumpSigns))
                .Concat(BitConverter.GetBytes(hidePreSongBrowserDialog))
                .Concat(BitConverter.GetBytes(blockScoreboardComments))
                .Concat(BitConverter.GetBytes(basicTrainingDone))
                .Concat(BitConverter.GetBytes(finishedFirstPlay))
                .Concat(BitConverter.GetBytes(unlockedAllTricks))
                .Concat(BitConverter.GetBytes(taughtProUnlock))
                .Concat(BitConverter.GetBytes(unlockedPro))
                .Concat(BitConverter.GetBytes(taughtGrid))
                .Concat(BitConverter.GetBytes(unlockedElite))
                .Concat(BitConverter.GetBytes(taughtMulticolorGrid))
                .Concat(BitConverter.GetBytes(taughtProPushCrash))
                .Concat(BitConverter.GetBytes(blockScoreboardColors))
                .Concat(BitConverter.GetBytes(blockRPC))
                .ToArray();
        }

        public void unserialize(byte[] data)
        {
            int i = 0;
            // Appends 42 zero bytes, more than the 41-byte layout, so a short or empty buffer
            // never reads past its end and missing trailing fields come out as 0 or false. A
            // 17-byte buffer fills mouseSpeed through puzzleLevel and leaves every bool false; an
            // empty one also gives mouseSpeed 0 rather than reset()'s 1. A null array makes Concat
            // throw ArgumentNullException.
            data = data.Concat(new byte[42]).ToArray();
            mouseSpeed = BitConverter.ToSingle(data, i); i += sizeof(Single);
            sfxVolume = BitConverter.ToSingle(data, i); i += sizeof(Single);
            // sizeof(Boolean) is 1, matching the single byte that BitConverter.GetBytes(bool)
            // writes; ToBoolean reads any nonzero byte as true.
            vibration = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            trainingLevel = BitConverter.ToInt32(data, i); i += sizeof(Int32);
            puzzleLevel = BitConverter.ToInt32(data, i); i += sizeof(Int32);
            finishedTutorialPro = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            finishedTutorialElite = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            blockAutoSongScanning = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            blockGameplayLiveScoreboards = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            passedTutorial1_Checkpoint3 = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            passedTutorial1_Checkpoint4 = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            passedTutorial1_Checkpoint5 = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            finishedTutorial1 = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            passedTutorialPro_Checkpoint1 = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            taughtJumpingWithoutWhiteLines = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            showJumpSigns = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            hidePreSongBrowserDialog = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            blockScoreboardComments = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            basicTrainingDone = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            finishedFirstPlay = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            unlockedAllTricks = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            taughtProUnlock = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            unlockedPro = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            taughtGrid = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            unlockedElite = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            taughtMulticolorGrid = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            taughtProPushCrash = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            blockScoreboardColors = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
            blockRPC = BitConverter.ToBoolean(data, i); i += sizeof(Boolean);
        }

        /// <summary>
        /// Writes to user storage as settings.bin only if a StorageManager exists; otherwise the
        /// values stay in memory and only a log line records the attempt.
        /// </summary>
        public void save()
        {
            if (StorageManager.instance != null)
                StorageManager.instance.save(StorageManager.Content.User, "settings.bin", serialize());
            else
                Debug.Log("error Tried to save, but storagemanager was null");
        }

        /// <summary>
        /// Defaults applied by OneTimeInit at startup; unlike a zero-filled unserialize, these give
        /// mouseSpeed 1, sfxVolume 0.5 and vibration on.
        /// </summary>
        public void reset()
        {
            mouseSpeed = 1;
            sfxVolume = 0.5f;
            vibration = true;
            trainingLevel = 0;
            puzzleLevel = 0;
            finishedTutorialPro = false;
            finishedTutorialElite = false;
            blockAutoSongScanning = false;
            blockGameplayLiveScoreboards = false;
            passedTutorial1_Checkpoint3 = false;
            passedTutorial1_Checkpoint4 = false;
            passedTutorial1_Checkpoint5 = false;
            finishedTutorial1 = false;
            passedTutorialPro_Checkpoint1 = false;
            taughtJumpingWithoutWhiteLines = false;
            showJumpSigns = false;
            hidePreSongBrowserDialog = false;
            blockScoreboardComments = false;
            basicTrainingDone = false;
            finishedFirstPlay = false;
            unlockedAllTricks = false;
            taughtProUnlock = false;
            unlockedPro = false;
            taughtGrid = false;
            unlockedElite = false;
            taughtMulticolorGrid = false;
            taughtProPushCrash = false;
            blockScoreboardColors = false;
            blockRPC = false;
        }
    }

    public enum Skins { Black, White }

    public enum Modes { Tricky, Puzzle, Duel, Visualizer, NA, Gameplay, Endless, normal, Arcade }
    public enum VisualizerModes { Kaleid, Breaker, Main }

    public enum Leagues { MonoClassic, Casual, Pro, Elite, NA }
    public enum ControlMethod { gamepad, mouse, keyboard, touch }

    /// <summary>
    /// Starts equal to manifoldGameplaySceneName; GetGameplaySceneName returns its own literal
    /// rather than any of these fields.
    /// </summary>
    public static string currentGameplaySceneName = "GameplayTricky_GI_Manifold_Sports3";

    public static string manifoldGameplaySceneName = "GameplayTricky_GI_Manifold_Sports3";
    public static string customSkinGameplaySceneName = "GameplayTricky_GI_Manifold_Sports2_BLANK";
    public static string waterSkinGameplaySceneName = "GameplayTricky_GI_Manifold_Sports4_WATER";
    public static string stoneSkinGameplaySceneName = "GameplayTricky_GI_Manifold_Sports5_ROCKS";

    //non serialized settings:
    public bool renderGameCamerasToTexture;

    public List<LuaMods.NOTATRANSFORM> visualizerTransforms;

    public static bool isVR;
    public ScoreManager theScoreManager;

    /// <summary>
    /// Starts as mouse, but Reset, run during construction, chooses mouse or gamepad from the
    /// joystick count.
    /// </summary>
    private Game.ControlMethod currentControlMethod = Game.ControlMethod.mouse;

    /// <summary>
    /// Starts false, so on a machine without controllers the first Reset broadcasts
    /// ControlMethodChanged with true, while a start with a gamepad broadcasts nothing.
    /// </summary>
    private bool isMouseControl;

    public Game.Settings settings;

    public bool skipTutorial;
    public bool loopGameplay;
    public bool restart_skipLobby;
    public static bool skipPostRideScoreboard = false;

    /// <summary>
    /// Creates the single Game on first access; the constructor stores itself in instance, so the
    /// discarded result of new is what gets returned.
    /// </summary>
    public static Game Instance
    {
        get
        {
            if (instance == null)
                new Game();
            return instance;
        }
    }

    /// <summary>
    /// A second construction only logs and returns, leaving that object without trick states or
    /// default settings; Instance keeps returning the first one.
    /// </summary>
    public Game()
    {
        if (instance != null)
        {
            Debug.Log("error Game.cs DOH: tried to create a second singleton");
            return;
        }

        // instance is assigned only after OneTimeInit returns, so the static field is still null
        // for the whole of that initialisation.
        OneTimeInit();
        instance = this;
    }

    public bool HotloadAssets()
    {
        return true;
    }

    /// <summary>
    /// Clears the early tutorial progress only; passedTutorial1_Checkpoint5 and all unlock flags
    /// keep their values. Nothing is saved here; the change persists only when settings.save runs,
    /// as it does in OnSongEnded.
    /// </summary>
    public void ResetTutorial1State()
    {
        settings.trainingLevel = 0;
        settings.puzzleLevel = 0;
        settings.passedTutorial1_Checkpoint3 = false;
        settings.passedTutorial1_Checkpoint4 = false;
        settings.finishedTutorial1 = false;
        settings.taughtJumpingWithoutWhiteLines = false;
    }

    /// <summary>
    /// Clears every training, tutorial and unlock flag but keeps mouseSpeed, sfxVolume, vibration
    /// and the blockAutoSongScanning, blockGameplayLiveScoreboards, blockScoreboardColors and
    /// blockRPC preferences. Like ResetTutorial1State, it does not save.
    /// </summary>
    public void ResetTutorialFully()
    {
        settings.trainingLevel = 0;
        settings.puzzleLevel = 0;
        settings.finishedTutorialPro = false;
        settings.finishedTutorialElite = false;
        settings.passedTutorial1_Checkpoint3 = false;
        settings.passedTutorial1_Checkpoint4 = false;
        settings.passedTutorial1_Checkpoint5 = false;
        settings.finishedTutorial1 = false;
        settings.passedTutorialPro_Checkpoint1 = false;
        settings.taughtJumpingWithoutWhiteLines = false;
        settings.showJumpSigns = false;
        settings.hidePreSongBrowserDialog = false;
        settings.blockScoreboardComments = false;

        settings.basicTrainingDone = false;
        settings.finishedFirstPlay = false;
        settings.unlockedAllTricks = false;
        settings.taughtProUnlock = false;
        settings.unlockedPro = false;
        settings.taughtGrid = false;
        settings.unlockedElite = false;
        settings.taughtMulticolorGrid = false;
        settings.taughtProPushCrash = false;
    }

    /// <summary>
    /// The socket is disconnected before the database is shut down.
    /// </summary>
    public void OnShutdown()
    {
        GameSocket.Instance.Disconnect();
        ASDatabase.instance.Shutdown();
    }

    //This function can only be called once during the whole application lifetime
    private void OneTimeInit()
    {
        // The array must exist before UnlockAllTricks and Reset index it; five entries give
        // indices 0 to 4.
        trickUnlockStates = new bool[5];

        settings.reset();

        // Every trick starts unlocked and TricksUnlocked is broadcast; the UnlockTrick(1) inside
        // Reset then sets a flag that is already true.
        UnlockAllTricks();
        Reset();
        // Subscribing OnSongEnded to SongEnded is what turns a finished ride into scoring and the
        // return to the Hub.
        Messenger.AddListener("SongEnded", OnSongEnded);
        Messenger.AddListener("GameplayModeSet", OnGameplayModeSet);

        // Set directly rather than through SetMode, so no GameplayModeSet broadcast happens during
        // construction.
        mode = Game.Modes.Tricky;
        league = Leagues.Pro;
    }

    /// <summary>
    /// Returns per-ride state to a neutral start: normal time scale, control method chosen from
    /// attached controllers, running flags cleared, registered rival pieces dropped and the
    /// grey-hit counter zeroed.
    /// </summary>
    public void Reset()
    {
        Debug.Log("Game.cs Reset called");
        // Restores normal speed whatever time scale was left in effect before.
        Time.timeScale = 1.0f;

        UnlockTrick(1);

        // One or more joystick names switches the control method to gamepad; none keeps mouse.
        int numControllers = Input.GetJoystickNames().Length;

        //Determine whether or not we're still using the mouse
        currentControlMethod = Game.ControlMethod.mouse;
        if (numControllers < 1)
            SetIsMouseControl(true);
        else
        {
            // Set directly, so CurrentInputDeviceChanged is not broadcast here, unlike in
            // SetControlMethod.
            currentControlMethod = Game.ControlMethod.gamepad;
            SetIsMouseControl(false);    //The mouse is obviously no longer being used
        }

        gameIsRunning = false;
        gameplayStarted = false;

        // The list is created lazily by RegisterRivalTrackPiece and may still be null; Clear keeps
        // the same list object for callers that already hold it.
        if (rivalEnvironmentCloneTargets != null)
            rivalEnvironmentCloneTargets.Clear();

        numGreysHit = 0;

        SongSync.Reset();
    }

    /// <summary>
    /// Only clears the flags; unlike UnlockAllTricks it broadcasts nothing.
    /// </summary>
    public void LockAllTricks()
    {
        for (int i=0; i<trickUnlockStates.Length; i++)
            trickUnlockStates[i] = false;
    }
    public void UnlockAllTricks()
    {
        for (int i = 0; i < trickUnlockStates.Length; i++)
            trickUnlockStates[i] = true;
        Messenger.Broadcast("TricksUnlocked", MessengerMode.DONT_REQUIRE_LISTENER);
    }
    /// <summary>
    /// No range check: an id outside 0 to 4 throws IndexOutOfRangeException from the array index.
    /// </summary>
    public void UnlockTrick(int trickID)
    {
        trickUnlockStates[trickID] = true;
    }
    /// <summary>
    /// Ids below 1 are logged and reported as locked; ids above 4 throw from the array index.
    /// </summary>
    public bool TrickUnlocked(int trickID)
    {
        if (trickID < 1)
        {
            Debug.Log("error trickIDs start at 1");
            return false;
        }
        return trickUnlockStates[trickID];
    }

    /// <summary>
    /// userChanges grows only when the index differs, so assigning the same id twice counts once.
    /// </summary>
    public void SetUserIndex(uint cid)
    {
        if (cid != userIndex)
        {
            userChanges++;
        }
        userIndex = cid;
    }

    private static Game instance = null;

    private void OnGameplayModeSet()
    {
    }

    /// <summary>
    /// Broadcasts CameraIsNowExternal on every call, even when the value is unchanged.
    /// </summary>
    public void SetIsCameraExternal(bool isExternal)
    {
        isCameraExternal = isExternal;
        Messenger<bool>.Broadcast("CameraIsNowExternal", isExternal);
    }

    public bool GetIsCameraExternal()
    {
        return isCameraExternal;
    }

    /// <summary>
    /// Air time up to 1.7 s scores x1, and each further 0.65 s adds one to the multiplier with no
    /// upper cap. For 3.0 s the result is 1 + (3.0 - 1.7) / 0.65 = 3.0; for 2.35 s it is 2.0.
    /// </summary>
    public float GetScoreMultiplierFromAirTime(float seconds)
    {
        float baseAirTime = 1.7f;
        float airTimePerTier = 0.65f;

        if (seconds <= baseAirTime)
            return 1.0f;

        return 1.0f + ((seconds - baseAirTime) / airTimePerTier);
    }

    /// <summary>
    /// Use this rather than the mode setter when listeners must hear of the change through
    /// GameplayModeSet.
    /// </summary>
    public void SetMode(Game.Modes newMode)
    {
        mode = newMode;
        Messenger.Broadcast("GameplayModeSet");
    }

    public void SetVisualizermode(Game.VisualizerModes newMode)
    {
        visMode = newMode;  //This is where visMode is set
    }

    public void SetLeague(Game.Leagues newLeague)
    {
        league = newLeague;
    }

    public Game.Leagues GetLeague()
    {
        return league;
    }

    /// <summary>
    /// Casual, Pro and Elite map to 0, 1 and 2; MonoClassic and NA fall through to -1.
    /// </summary>
    public int GetLeagueInt()
    {
        switch (league)
        {
            case Leagues.Casual: return 0;
            case Leagues.Pro: return 1;
            case Leagues.Elite: return 2;
            default: return -1;
        }
    }

    public bool ShouldUseAS_Steep()
    {
        if (mode == Game.Modes.Visualizer)
            return true;

        switch (league)
        {
            case Game.Leagues.Casual:
                return true;
            case Game.Leagues.Pro:
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// Reads CharacterManager.Instance on every call; nothing is cached here.
    /// </summary>
    public float GetWavingWaterCompression()
    {
        return CharacterManager.Instance.waterCompression;
    }

    public void SetPlayerName(string newusername)
    {
        username = newusername;
    }

    public Game.ControlMethod GetControlMethod()
    {
        return currentControlMethod;
    }

    /// <summary>
    /// Does nothing when the method is unchanged. Otherwise it broadcasts CurrentInputDeviceChanged
    /// first and then updates the mouse flag, which treats gamepad, keyboard and touch alike as
    /// non-mouse.
    /// </summary>
    public void SetControlMethod(Game.ControlMethod cm)
    {
        if (cm != currentControlMethod)
        {
            currentControlMethod = cm;
            Messenger<Game.ControlMethod>.Broadcast("CurrentInputDeviceChanged", currentControlMethod, MessengerMode.DONT_REQUIRE_LISTENER);

            //Determine whether or not we're still using the mouse
            if (currentControlMethod == Game.ControlMethod.mouse)
                SetIsMouseControl(true);
            else
                SetIsMouseControl(false);
        }
    }

    /// <summary>
    /// Broadcasts ControlMethodChanged only when the flag actually flips, so repeated calls with
    /// the same value are silent.
    /// </summary>
    private void SetIsMouseControl(bool ismouse)
    {
        if (ismouse != isMouseControl)
        {
            isMouseControl = ismouse;
            Messenger<bool>.Broadcast("ControlMethodChanged", ismouse, MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    public bool GetIsMouseControl()
    {
        return isMouseControl;
    }

    public void SetTrickScoreMultiplier(float f)
    {
        trickScoreMultiplier = f;
    }

    public float GetTrickScoreMultiplier()
    {
        return trickScoreMultiplier;
    }

    /// <summary>
    /// Refuses to replace an existing manager with another non-null one; passing null always clears
    /// the field, which allows a new registration afterwards.
    /// </summary>
    public void RegisterScoreManager(ScoreManager scoreManager)
    {
        if (theScoreManager != null && scoreManager != null)
        {
            Debug.Log("error Game.cs: tried to register scoreManager twice");
            return;
        }

        theScoreManager = scoreManager;
    }

    /// <summary>
    /// Order matters here: music stops and SongSync resets first, ScorecardFinal is filled from the
    /// song and the selected mode script, the score is finalized and then submitted, settings are
    /// saved, and the scene change comes last.
    /// </summary>
    public void OnSongEnded()
    {
        Debug.Log("Game.OnSongEnded called");
        gameIsRunning = false;
        
        Music.Instance.Stop();
        SongSync.Reset();

        ScorecardFinal.username = username;
        Song song = Music.Instance.GetCurrentSong();
        ScorecardFinal.songJustScored = song;
        ScorecardFinal.songName = song.Name;
        ScorecardFinal.artistName = song.artist.Name;
        ScorecardFinal.songSeconds = song.DurationSeconds;
        ScorecardFinal.linkURL = song.Link;
        ScorecardFinal.streamURL = SongLoader.currentlySelectedSongStreamURL;
        ScorecardFinal.imageURL = song.pictureUrl;
        ScorecardFinal.modeSourceCode = string.Copy(ModeSelect.liveCode);
        ScorecardFinal.modeName = ModeSelect.selectedModeScript.dir.Name;
        ScorecardFinal.modderID = ModeSelect.selectedModeScript.modderID;
        ScorecardFinal.workshopID = ModeSelect.selectedModeScript.workshopID;

        // Both flags are cleared before RequestFinalScoring so a listener can set
        // scoreFinalizedByLua; if it is still false after the broadcast, the built-in
        // FinalizeScore supplies the result.
        ScorecardFinal.scoreFinalizedByLua = false;
        ScorecardFinal.useAudioshieldBuiltInScoring = false;
        Messenger.Broadcast("RequestFinalScoring");
        if (ScorecardFinal.scoreFinalizedByLua == false)
        {
            Debug.Log("finalizing score without mod input");
            ScorecardFinal.FinalizeScore();
        }

        Messenger.Broadcast("EndCleanup");

        // trafficDensity is blocks per minute from the latest LaunchGame, truncated to an int
        // here; the song length goes out in milliseconds, so 183.4 s becomes 183400.
        int trafficDensityInt = (int)trafficDensity;
        int songLengthInMiliseconds = (int)(song.DurationSeconds * 1000);

        byte[] runShape = ScorecardFinal.BuildRunShape256();
        float[] scoreHistory = ScorecardFinal.BuildScoreHistory();
        // Listeners get the final score, truncated to an int, before it is passed to
        // LeaderboardData.
        Messenger<int>.Broadcast("SendingRideScore", (int)ScorecardFinal.finalScore, MessengerMode.DONT_REQUIRE_LISTENER);
        LeaderboardData.instance.setScore(
            username,
            ScorecardFinal.songName,
            ScorecardFinal.artistName,
            (int)ScorecardFinal.finalScore,
            0,
            CharacterManager.Instance.GetCharacterID(),
            songLengthInMiliseconds,
            trafficDensityInt,
            runShape,
            scoreHistory,
            ScorecardFinal.linkURL,
            ScorecardFinal.streamURL,
            ScorecardFinal.imageURL
        );

        // Persists flags changed during the ride, such as finishedFirstPlay set by LaunchGame.
        settings.save();
        Screen.lockCursor = false;

        KillControllerVibrations();

        // Applies a newly unlocked character's mode script only on the first-play ride, and only
        // if justUnlockedCharacter was filled after LaunchGame cleared it.
        if (!string.IsNullOrEmpty(Game.instance.justUnlockedCharacter) && justUnlockedCharacters == true)
            ModeSelect.SetModeScript(Game.instance.justUnlockedCharacter, true);

        // The static skipPostRideScoreboard decides whether the hub opens on scores or goes
        // straight to song selection.
        if (Game.skipPostRideScoreboard == false)
        {
            ScorecardFinal.shouldShowOnTopHUB = true;
            VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.scores;
        }
        else
        {
            VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.songs;
        }

        Debug.Log("going to Hub from Game.cs");
        NavFrame.ChangeScene("Hub");
    }

    public void KillControllerVibrations()
    {
    }

    /// <summary>
    /// Returns only -1, 0 or 1, whatever laneCount is. With laneSpacing 2 the center band runs from
    /// -1 to 1 inclusive: strafe 1.0 gives 0, 1.2 gives 1 and -1.5 gives -1.
    /// </summary>
    public int GetLaneFromStrafe(float playerStrafe)
    {
        float halfLaneWidth = laneSpacing / 2.0f;

        if (playerStrafe < 0.0f - halfLaneWidth)
            return -1;
        if (playerStrafe > halfLaneWidth)
            return 1;
        return 0;    //center
    }

    /// <summary>
    /// Lane 0 is the center, so with spacing 2 lane -1 sits at strafe -2; the float overload also
    /// accepts fractional lanes for positions between lanes.
    /// </summary>
    public float GetStrafeFromLane(int lane)
    {
        return (lane * laneSpacing);
    }

    public float GetStrafeFromLane(float lane)
    {
        return (lane * laneSpacing);
    }

    /// <summary>
    /// Centers puzzle columns around strafe 0, using integer division for laneCount / 2 and adding
    /// half a lane when Puzzle.instance.width is even. With spacing 2, laneCount 5 and an odd
    /// width, column 0 is -4 and column 2 is 0. With laneCount 4 and an even width, column 0 is -3
    /// and column 3 is 3.
    /// </summary>
    public float GetStrafeFromPuzzleColumn(int col)
    {
        float offsetForWidth = (Puzzle.instance.width % 2) != 0 ? 0 : (laneSpacing * 0.5f);

        float result = (offsetForWidth) + (-1.0f * laneSpacing * (laneCount / 2)) + (laneSpacing * col);
        return result;
    }

    /// <summary>
    /// Fixed offset: column 1 becomes lane 0, independent of laneCount.
    /// </summary>
    public int GetLaneFromPuzzleColumn(int col)
    {
        return col - 1;
    }

    /// <summary>
    /// Offsets by half the lane count, rounded down: with laneCount 3, lane -1 becomes column 0 and
    /// lane 1 becomes column 2.
    /// </summary>
    public int GetPuzzleColumnFromLane(int lane)
    {
        int halfCount = laneCount / 2;
        return lane + halfCount;
    }

    public static string GetGameplaySceneName()
    {
        return "GameplayTricky";
    }

    /// <summary>
    /// Path of the song whose track BuildTrack last built; LaunchGame compares the current song
    /// against it to decide whether AshBank's sums still apply.
    /// </summary>
    private string songPathForLastBuiltTrack = string.Empty;
    /// <summary>
    /// Turns prescan sums into the ride: rings from TrackServer, the Highway geometry, the flight
    /// path, best jumps and airRating. Null sums return early and leave all of these as they were.
    /// The steps must keep this order, because fp.Init reads the rings that
    /// FinishTrackFromTrackServer set and MarkOptimalJumps needs bestJumps.
    /// </summary>
    public void BuildTrack(Song theSong, float[] sums, FlightPathCalculator fp)
    {
        if (sums == null)
        {
            Debug.Log("error Failed to build track.  ScanResults came back null");
            return;
        }

        Logger.Log("C# sums count in BuildTrack is:" + sums.Length);
        Logger.Log("C# song durationSeconds: " + theSong.DurationSeconds);
        Logger.Log("C# sumsPerSecond: " + (sums.Length / theSong.DurationSeconds));
        Logger.Log("Xbox hard driver precalculated sumsPerSecond: " + 43.066406f);
        // The rate is the sum count over the duration: 8613 sums over 200 s gives about 43.07.
        theSong.sumsPerSecond = sums.Length / theSong.DurationSeconds;

        Debug.Log("About to build highway...");

        //---Adjustments for Hard Driver bug on Xbox---
        if (Music.isCurrentSongFromXboxHDD && theSong.DurationSeconds == Mathf.Floor(theSong.DurationSeconds))
        {
            Logger.Log("XXXXXX using fixed sumsPerSecond on Xbox XXXXXXXX");

            // Only when Music.isCurrentSongFromXboxHDD is set and the duration is a whole number
            // of seconds: the rate is fixed and the duration is recomputed from the sum count, so
            // 4306 sums give about 99.99 s. Music is then given both new values.
            theSong.sumsPerSecond = 43.066406f;  //The previous estimate for sumsPerSecond
            theSong.DurationSeconds = sums.Length / theSong.sumsPerSecond;
            theSong.durationMilliseconds = (uint)(theSong.DurationSeconds * 1000);

            Logger.Log("Recalculated DurationSeconds: " + theSong.DurationSeconds);
            Music.Instance.SetCurrentSongDuration(theSong.DurationSeconds); //Override the wrongly calculated duration within Music
            Music.Instance.SetCurrentSongSumsPerSecond(theSong.sumsPerSecond);
        }

        TrackServer.Node[] rings = TrackServer.Instance.BuildAll(sums, theSong.DurationSeconds);
        songPathForLastBuiltTrack = theSong.Path;
        
        Highway.Instance.FinishTrackFromTrackServer(GlobalColors.trackColors, rings);

        UnityEngine.Color[] defaultBusColors = { UnityEngine.Color.black, UnityEngine.Color.white };

        fp.Init(Highway.Instance.rings);
        // A non-positive duration is only logged; the build continues with that value.
        if (theSong.DurationSeconds <= 0.0f)
        {
            Debug.Log("error Game.cs error. theSong.DurationSeconds is zero or less");
        }

        bestJumps = FlightPlanPrescanner.Instance.PrecalcPossibleJumps(fp, defaultBusColors, theSong.DurationSeconds);

        float veryJumpyAverageAirseconds = FlightPlanPrescanner.Instance.veryJumpy_AverageAirTime;
        float veryJumpyTotalAirseconds = FlightPlanPrescanner.Instance.veryJumpy_TotalAirTime;
        // airRating is the fraction of the song spent airborne on the very jumpy plan, scaled by
        // 0.2 and the average air time. For 30 s airborne in a 120 s song with a 1.5 s average:
        // 0.25 * 0.2 * 1.5 = 0.075.
        airRating = (veryJumpyTotalAirseconds / theSong.DurationSeconds);
        airRating = airRating * 0.2f * veryJumpyAverageAirseconds;

        
        Highway.Instance.CalcGuardrailHeights();
        Highway.Instance.MarkOptimalJumps(bestJumps);

        // Sent after guardrails and optimal jumps are set, so listeners receive the finished
        // rings.
        Messenger<TrackServer.Node[]>.Broadcast("HighwayBuilt_ModTime", Highway.Instance.rings, MessengerMode.DONT_REQUIRE_LISTENER);
    }

    /// <summary>
    /// LaunchGame overwrites blocks with TrafficGenerator.Build and sets it to null at the end, so
    /// a value set here does not survive a launch.
    /// </summary>
    public void SetBlocks(TrafficGenerator.Block[] bs)
    {
        blocks = bs;
    }

    private TrafficGenerator.Block[] blocks;
    /// <summary>
    /// Holds one block list per frequency bin, built by LaunchGame when
    /// numSeperateFrequenncyBinsToCalculateTrafficFor is above 0, and null otherwise.
    /// </summary>
    public List<List<TrafficGenerator.Block>> freqBlocks;
    public enum LoadingStages {mod, skin, track, mod2, extra}
    public float airRating;
    public float trafficDensity;
    public int numSeperateFrequenncyBinsToCalculateTrafficFor;
    public bool frequencyBinsLogSpaced;

    /// <summary>
    /// Unity coroutine that sets up a ride. Each loading stage is broadcast and followed by a
    /// WaitForEndOfFrame yield, which lets a frame finish before the next heavy step. gameIsRunning
    /// and gameplayStarted become true only if it runs to the end.
    /// </summary>
    public IEnumerator LaunchGame()
    {
        gameIsRunning = false;
        bool allowWaits = true;

        // Mode and player count are captured before SkinManager.Reset and written back afterwards,
        // so they leave this setup with the values they had at entry.
        Game.Modes gameMode = this.mode;
        int originalPlayerCount = Game.instance.playerCount;

        SkinManager.Reset();

        // The first ride ever sets justUnlockedCharacters and marks finishedFirstPlay in memory;
        // OnSongEnded later saves that flag.
        if (Game.instance.settings.finishedFirstPlay == false)
        {
            Game.instance.justUnlockedCharacters = true;
            Game.instance.settings.finishedFirstPlay = true;
        }
        else
            Game.instance.justUnlockedCharacters = false;
        Game.instance.justUnlockedCharacter = string.Empty;


        playerCount = originalPlayerCount;
        this.mode = gameMode;
        Messenger.Broadcast("GameplayModeSet");

        Song theSong = Music.Instance.GetCurrentSong();
        // Duration comes from Music and is also stored in milliseconds, so 183.4 s becomes 183400.
        theSong.DurationSeconds = Music.Instance.GetDuration(theSong);

        theSong.durationMilliseconds = (uint)(theSong.DurationSeconds * 1000);

        //check if Ash sums are valid and clear if not
        if (theSong.Path != songPathForLastBuiltTrack)
            AshBank.Instance.SetAshSums(null);

        Messenger<LoadingStages>.Broadcast("UpdateLoadingStage", LoadingStages.mod, MessengerMode.DONT_REQUIRE_LISTENER);
        if (allowWaits)
            yield return new WaitForEndOfFrame();

        Messenger.Broadcast("BeforeBuildHighway", MessengerMode.DONT_REQUIRE_LISTENER);

        Messenger<LoadingStages>.Broadcast("UpdateLoadingStage", LoadingStages.track, MessengerMode.DONT_REQUIRE_LISTENER);
        if (allowWaits)
            yield return new WaitForEndOfFrame();

        // Cleared first so that a launch without frequency bins leaves freqBlocks null.
        freqBlocks = null;
        int c = numSeperateFrequenncyBinsToCalculateTrafficFor;
        if (c > 0)
        {
            freqBlocks = new List<List<TrafficGenerator.Block>>();
            List<List<float>> freqbins = SongLoader.instance.PrescanFrequencyBins(theSong, c);
            for (int n = 0; n < c; n++)
            {
                List<TrafficGenerator.Block> thisBlockList = new List<TrafficGenerator.Block>();

                float freqbinsum = 0;
                List<float> thisBin = freqbins[n];
                for (int sumi = 0; sumi < thisBin.Count; sumi++)
                    freqbinsum += thisBin[sumi];

                // Each bin goes through TrackServer separately, and one block is made per ring
                // that has one. strafe temporarily holds that ring's time in seconds for the
                // realignment after BuildTrack.
                TrackServer.Node[] rings = TrackServer.Instance.BuildAll(freqbins[n].ToArray(), theSong.DurationSeconds);
                for (int ri = 0; ri < rings.Length; ri++)
                {
                    if (rings[ri].hasBlock)
                    {
                        TrafficGenerator.Block newBlock = new TrafficGenerator.Block();
                        newBlock.impactNode = ri;
                        newBlock.chainStart = rings[ri].trafficChainStart;
                        newBlock.chainEnd = rings[ri].trafficChainEnd;
                        newBlock.fStrength = rings[ri].trafficStrength;
                        newBlock.iType = 0;
                        newBlock.strafe = rings[ri].seconds;

                        thisBlockList.Add(newBlock);
                    }
                }

                freqBlocks.Add(thisBlockList);
            }
        }

        // The full-song prescan and BuildTrack run after the per-bin builds, so Highway.Instance
        // ends up holding the rings of the whole song.
        float[] sums = SongLoader.instance.Prescan(theSong, false);

        BuildTrack(theSong, sums, FlightPathCalculator.Instance);

        if (c>0)
        {
            //Realign the frequency blocks and make them appear like they were built based off the real song (with the correct blank space at the beginning)
            TrackServer.Node[] rings = Highway.Instance.rings;
            for(int n=0; n<c; n++)
            {
                List<TrafficGenerator.Block> thisBlockList = freqBlocks[n];

                for(int b=0; b<thisBlockList.Count; b++)
                {
                    TrafficGenerator.Block tblock = thisBlockList[b];

                    for (int ri=0; ri<rings.Length; ri++)
                    {
                        TrackServer.Node ring = rings[ri];
                        if (ring.seconds >= tblock.strafe)  //The freqcalc blocks must be QUANTIZED! and  ring.seconds must be EXACTLY EQUAL TO block.strafe
                        {
                            // A block moves to the first highway ring whose time reaches its
                            // stored seconds, and its chain bounds shift by the same amount.
                            // impactNode 10 found at ring 14 gives diff 4, so chainStart 8 becomes
                            // 12 and chainEnd 12 becomes 16. A block with no such ring keeps its
                            // bin indices and its stored seconds in strafe.
                            int diff = ri - tblock.impactNode;
                            tblock.impactNode += diff;
                            if (tblock.impactNode != ri)
                                Debug.LogError("freqblock creation offset issue here");
                            tblock.chainStart += diff;
                            tblock.chainEnd += diff;
                            tblock.strafe = 0; //The strafe needs to be zero

                            thisBlockList[b] = tblock; //have to retain structness since tblock isn't a reference
                            break;
                        }
                    }
                }

                freqBlocks[n] = thisBlockList;
            }
        }

        // Inverse of sumsPerSecond: at 43.066406 sums per second, each sum covers about 0.0232 s.
        theSong.secondsPerStrength = 1.0 / theSong.sumsPerSecond;
        // The four HighwayBuilt variants go out in a fixed sequence with the same rings, so a
        // listener can pick an earlier or later stage.
        Messenger<TrackServer.Node[]>.Broadcast("HighwayBuilt_ExtraEarlyLuaSkin", Highway.Instance.rings, MessengerMode.DONT_REQUIRE_LISTENER);
        Messenger<TrackServer.Node[]>.Broadcast("HighwayBuilt_EarlyOne", Highway.Instance.rings, MessengerMode.DONT_REQUIRE_LISTENER);
        
        Messenger<TrackServer.Node[]>.Broadcast("HighwayBuilt", Highway.Instance.rings, MessengerMode.DONT_REQUIRE_LISTENER);

        Messenger<TrackServer.Node[]>.Broadcast("HighwayBuilt_LateOne", Highway.Instance.rings, MessengerMode.DONT_REQUIRE_LISTENER);

        highwayBuilt = true;
        // Traffic is built from the final rings after the HighwayBuilt broadcasts; the log below
        // also reads the bestJumps that BuildTrack produced.
        blocks = TrafficGenerator.Build(Highway.Instance.rings);
        Debug.Log("Ride built: " + Highway.Instance.rings.Length + " rings, " + blocks.Length + " blocks, " + bestJumps.Length + " best jumps (ring:airtime) " + string.Join(" ", bestJumps.Select(j => j.highwayRing + ":" + j.airDuration.ToString("0.00"))));

        Messenger<LoadingStages>.Broadcast("UpdateLoadingStage", LoadingStages.mod2, MessengerMode.DONT_REQUIRE_LISTENER);
        if (allowWaits)
            yield return new WaitForEndOfFrame();

        // Times only the TrafficBuilt_EarlyOne broadcast, in real seconds that timeScale does not
        // affect.
        float lsti = Time.realtimeSinceStartup;
        Messenger<TrafficGenerator.Block[]>.Broadcast("TrafficBuilt_EarlyOne", blocks, MessengerMode.DONT_REQUIRE_LISTENER);
        float dift = Time.realtimeSinceStartup - lsti;
        Debug.Log("Time Spent LoadingModPhase2:" + dift);

        //Need a good chunk of time because this loads the skins
        Messenger<LoadingStages>.Broadcast("UpdateLoadingStage", LoadingStages.skin, MessengerMode.DONT_REQUIRE_LISTENER);
        if (allowWaits)
            yield return new WaitForEndOfFrame();

        if (allowWaits)
            yield return new WaitForEndOfFrame();


        float timeStartedPhaseSkin = Time.realtimeSinceStartup;

        //This next event causes some actual reshaping of the track  (for stone wall skins which create actual changes to the shape of the highway in 3D)
        Messenger<TrackServer.Node[]>.Broadcast("TrackReshapingComplete", Highway.Instance.rings, MessengerMode.DONT_REQUIRE_LISTENER);
        Debug.Log("Time Spent TrackReshapingComplete event:" + (Time.realtimeSinceStartup - timeStartedPhaseSkin));
        SkinManager.PostLuaCleanup();

        Messenger<LoadingStages>.Broadcast("UpdateLoadingStage", LoadingStages.extra, MessengerMode.DONT_REQUIRE_LISTENER);
        if (allowWaits)
            yield return new WaitForEndOfFrame();

        Messenger.Broadcast("SkinFileComplete", MessengerMode.DONT_REQUIRE_LISTENER);

        Debug.Log("&&&&&&&&&&&&&SkinLoadTime:" + (Time.realtimeSinceStartup - timeStartedPhaseSkin));

        Messenger<TrafficGenerator.Block[]>.Broadcast("TrafficBuilt", blocks, MessengerMode.DONT_REQUIRE_LISTENER);

        // Blocks per minute: 90 blocks over a 180 s song give 0.5 * 60 = 30, which OnSongEnded
        // sends to the leaderboard.
        trafficDensity = blocks.Length / theSong.DurationSeconds;
        trafficDensity *= 60f;

        // gameIsRunning is raised before the start broadcasts and gameplayStarted after them.
        gameIsRunning = true;
        ScorecardFinal.finalizedAndNew = false;
        songsStartedThisSession++;
        Messenger.Broadcast("GameplayStart_EarlyOne");
        Messenger.Broadcast("GameplayStart");

        gameplayStarted = true;

        // The block array was already handed to the TrafficBuilt listeners; this field drops it
        // once setup ends.
        blocks = null;
    }

    /// <summary>
    /// Null until the first RegisterRivalTrackPiece; Reset empties the list but keeps it.
    /// </summary>
    private List<GameObject> rivalEnvironmentCloneTargets;

    public void RegisterRivalTrackPiece(GameObject go)
    {
        if (rivalEnvironmentCloneTargets == null)
            rivalEnvironmentCloneTargets = new List<GameObject>();
        rivalEnvironmentCloneTargets.Add(go);
    }

    /// <summary>
    /// Returns the live list itself, or null if nothing has been registered yet.
    /// </summary>
    public List<GameObject> GetRegisteredRivalEnvironmentCloneTargets()
    {
        return rivalEnvironmentCloneTargets;
    }

    public static bool localScorePriority;
}
