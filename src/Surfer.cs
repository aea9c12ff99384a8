/*
 * Moves one rider sideways and vertically along a highway each frame, and handles its jumps,
 * landings, crashes and quick flips. Update_PostAttachToHighway receives the AttachToHighway
 * parent, chooses mouse or gamepad control, turns input into strafe, and can start a jump when
 * strafe crosses the wake trigger width. It then sets height from the jump-height table, the
 * ground plus wake, or a snowboard raycast, writes this transform, and overwrites the parent's y.
 * DoJump fills jumpFirstRing, jumpDistance, jumpHeights and landingRing, which GetJumpRot,
 * GetJumpHeight and the landing checks read. Until the GameplayStart message caches rings, the
 * update stops right after choosing the control method.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Linq;
using UnityEngine;

/// <summary>
/// Update_PostAttachToHighway is the interface hook; it takes the parent whose transform carries
/// the rider's world height, so this component moves the parent's y and only its own local x.
/// </summary>
[RequireComponent(typeof(SurferTricks))]
public class Surfer : MonoBehaviour, IAttachToHighwayPostUpdater
{
    /// <summary>
    /// Gameplay sideways offset, clamped to plus or minus maxStrafe every update; the wake-jump
    /// test and the board angles read it.
    /// </summary>
    public float strafe;
    [HideInInspector]
    public float strafeCosmetic;
    public float maxStrafeSpeed = 40.0f;
    public float cosmeticStrafeSpeed = 1.0f;
    /// <summary>
    /// Rewritten every update from nonMouseMaxStrafe or the mouse limits, so an inspector value
    /// survives only through the copy Awake takes.
    /// </summary>
    public float maxStrafe = 15f;
    public float maxStrafeJump = 9.0f;
    public float maxStrafeMouse = 2.2f;
    public float maxStrafeMouseJump = 2.2f;
    public Boat myBoat;
    [HideInInspector]
    public bool isJumping;
    [HideInInspector]
    public bool isJumpForced;
    public WakeWaves boatWake;
    public WakeWaves myWake;
    public bool useLaneSmartSnapping = true;
    public FlightPlan flightPlan;
    [HideInInspector]
    public float jumpHeight;
    public bool useAutoCenter;
    public PuzzleRenderer puzzleRenderer;
    public int playerNum;
    [HideInInspector]
    public int landingRing;
    public TrafficManager trafficManager;
    public int trickID = -1;
    public float forcedJumpDuration = 2.5f;
    public GameObject root;
    public SurferCharacter surferCharacter;
    public bool autoJumpAtEdges;
    public Puzzle puzzle;
    public Vehicle vehicle;
    public float leanSpeed = 2.0f;
    public float leanSpeedPreJump = 6.0f;
    public float mouseSpeed = 0.35f;
    /// <summary>
    /// Static, so all instances share it and the last rider to update or be force-strafed wins.
    /// </summary>
    public static float singlePlayerOnly_latestStrafe;
    public static float singlePlayerOnly_latestJumpHeight;
    [HideInInspector]
    public float flipAngle;
    [HideInInspector]
    public float spinAngle;
    [HideInInspector]
    public float rollAngle;
    [HideInInspector]
    public float forcedJumpCounter;
    [HideInInspector]
    public float wingedRollAngle;
    public float quickFlipDuration;
    [HideInInspector]
    public float slackDroop;
    private float desiredSlackDroop;
    /// <summary>
    /// Plus or minus one; it flips when slackDroop leaves the 0 to 1 band, so the droop target
    /// wanders back and forth.
    /// </summary>
    private float slackDroopDir = -1f;
    [HideInInspector]
    public float lean;
    private float worldHeight;
    private float vel;
    private float vel_snowboard;
    /// <summary>
    /// Added once per FixedUpdate step without scaling by the step length, and only while
    /// bUseJumpPath is false.
    /// </summary>
    private float acc = -0.55f;
    private float acc_snowboard = -0.9f;
    private float prevHeight;
    /// <summary>
    /// Per-ring world heights of the current jump path; index k belongs to ring jumpFirstRing + k.
    /// Null until the first DoJump, so readers need a jump first.
    /// </summary>
    private float[] jumpHeights;
    private int jumpDistance;
    private int jumpFirstRing;
    private float prevStrafe;
    private bool bUseJumpPath;
    private float laneSpacing;
    private Game.Modes mode;
    private string DPadH;
    private bool bLeftOfWake = true;
    private bool isMulti;
    private float desiredLean;
    private float prevDesiredLean_LargeDeadzone;
    private float prevWakeHeight;
    private TrackServer.Node[] rings;
    private bool bCrashed;
    private int startLane;
    private float vibrationL;
    private float vibrationR;
    private float grindPanAngle;
    private float grindHeight;
    private bool bMulti;
    private bool bQuickFlipping;
    private float quickFlipStartStrafe;
    private float quickFlipEndStrafe;
    private float quickFlipTimer;
    private bool bQuickFlipRight;
    private float tensionRingOffset;
    private GameObject parentGO;
    private SurferTricks surferTricks;
    private float tensionRingJumpingExtraOffset;
    private float cosmeticLean;
    private bool jumpStrafeReturningToCenter;
    private float secondsSinceLanded;
    [HideInInspector]
    public bool isPosing;
    private bool isCasual;
    private bool useRamps;
    private bool isElite;
    [HideInInspector]
    public float airborneSecondsSoFar;
    [HideInInspector]
    public float airSeconds;
    private AttachToHighway myHighwayParent;
    private bool gameplayStarted;
    [HideInInspector]
    public bool autoStrafeToWake;
    private float autoStrafeToWakeLean;
    [HideInInspector]
    public int autoStrafeToWakeTrickID;
    private bool usesnowboardphysics;
    /// <summary>
    /// Hides Component.transform with a copy cached in Awake; anything that reads it before Awake
    /// gets null.
    /// </summary>
    private Transform transform;
    /// <summary>
    /// Awake copies the inspector limits here so OnControlMethodChanged and the per-frame recompute
    /// can restore them after a mouse limit has overwritten maxStrafe.
    /// </summary>
    private float nonMouseMaxStrafe;
    private float nonMouseMaxStrafeJump;
    private string Horizontal;
    private string Horizontal2;
    /// <summary>
    /// Scaled by CharacterManager's jumpOptimizationFudge_Scaler and passed as the pre-scan time to
    /// Highway.FindBestJumpRing; when the scaler is 0 or below, no scan happens.
    /// </summary>
    public float jumpConsistencyPreScanSeconds = -0.7f;
    public float jumpConsistencyPostScanSeconds = 0.3f;
    public bool isCrashed { get { return bCrashed; } }
    public float extraHeight = 0.4f;
    public float leanSpeedScaler_TrickCharging = 1.1f;
    public float leanSpeedScaler = 0.85f;
    public float squattedStrafeSpeed = 44.5f;
    /// <summary>
    /// Magnitude of strafe that counts as crossing the wake for a jump; on air-block jump-hint
    /// rings the update lowers it by one.
    /// </summary>
    public float jumpTriggerWidth = 6.5f;
    public float jumpReturnToCenterSpeed = 22.0f;
    public float maxRingDistAheadOfSongPos = 5f;
    public bool bSnapToTrafficLanes = true;
    public float autoLeanMagnitude = -0.1f;
    public float cosmeticLeanSmoothingSpeed = 5f;

    private bool prev_WasTrickCharging;
    private int prev_trickIDForHeldButtons;
    private bool autoJumpOnButtonRelease;
    private float prevWakeTriggerWidth;
    private int prevDesiredLane;
    /// <summary>
    /// Together with lastForcedStrafe_Frame, this remembers a forced strafe so the update can apply
    /// it again at the end of that same frame.
    /// </summary>
    private float lastForcedStrafe;
    private int lastForcedStrafe_Frame;
    private float boardSpin;
    private float boardFrontUp;
    private float prev_snowboardheight;
    /// <summary>
    /// Lane stepping moves at most one lane per push: it clears after a step and sets again only
    /// once lean returns inside plus or minus 0.3.
    /// </summary>
    private bool hasRecenteredStrafeControllerSinceLastLaneMove = true;
    private bool prevIsMouseControl = true;

    public float GetMaxStrafe(){
        return maxStrafe;
    }

    /// <summary>
    /// Copies the inspector strafe limits before Start or a control switch can replace maxStrafe
    /// with the mouse values.
    /// </summary>
    void Awake()
    {
        transform = gameObject.transform;
        jumpRot = new Quaternion();
        nonMouseMaxStrafe = maxStrafe;
        nonMouseMaxStrafeJump = maxStrafeJump;
    }

    /// <summary>
    /// Swaps between mouse and stored gamepad limits. The update recomputes both limits every
    /// frame, so this holds only until its next call.
    /// </summary>
    public void OnControlMethodChanged(bool isMouse){
        if (isMouse){
            maxStrafe = maxStrafeMouse;
            maxStrafeJump = maxStrafeMouseJump;
        }else{
            maxStrafe = nonMouseMaxStrafe;
            maxStrafeJump = nonMouseMaxStrafeJump;
        }
    }

    /// <summary>
    /// Needs a parent transform, because parentGO gets the MsgJumped and MsgLanded broadcasts;
    /// bMulti and isMulti both record more than one player.
    /// </summary>
    void Start()
    {
        if (Game.Instance.GetIsMouseControl()){
            maxStrafe = maxStrafeMouse;
            maxStrafeJump = maxStrafeMouseJump;
        }

        parentGO = transform.parent.gameObject;
        laneSpacing = puzzleRenderer.laneSpacing;
        mode = Game.Instance.mode;
        surferTricks = gameObject.GetComponent<SurferTricks>();
        if (surferTricks == null){
            Logger.LogError("Surfer: cannot find SurferTricks");
        }
        bMulti = false;
        if (Game.Instance.playerCount>1){
            bMulti = true;
        }
        isCasual = Game.Instance.GetLeague() == Game.Leagues.Casual;
        useRamps = CharacterManager.Instance.useRamps;
        isElite = Game.Instance.GetLeague() == Game.Leagues.Elite;
        isMulti = (Game.Instance.playerCount > 1);
    }

    /// <summary>
    /// Each listener added here has a matching RemoveListener in OnDisable; removal works because
    /// delegates for the same target and method compare equal.
    /// </summary>
    void OnEnable()
    {
        bMulti = false;
        if (Game.Instance.playerCount>1){
            bMulti = true;
        }
        Messenger<int, int, Vector3>.AddListener("TrafficCollected", new Callback<int, int, Vector3>(OnTrafficCollected));
        Messenger.AddListener("GameplayStart", new Callback(OnGameplayStart));
        Messenger<bool>.AddListener("ControlMethodChanged", new Callback<bool>(OnControlMethodChanged));
        Messenger<bool>.AddListener("SetSurferAutoCentering", new Callback<bool>(OnSetSurferAutoCentering));
        Messenger<float>.AddListener("SetSurferMaxStrafe", new Callback<float>(OnSetSurferMaxStrafe));
        Messenger<bool>.AddListener("SetUseSnowboardPhysics", new Callback<bool>(OnSetUseSnowboardPhysics));
        Messenger.AddListener("JumpNow", new Callback(OnJumpNow));
        Messenger<float>.AddListener("SetPlayerStrafe", new Callback<float>(OnSetPlayerStrafe));
    }

    void OnDisable()
    {
        Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", new Callback<int, int, Vector3>(OnTrafficCollected));
        Messenger.RemoveListener("GameplayStart", new Callback(OnGameplayStart));
        Messenger<bool>.RemoveListener("ControlMethodChanged", new Callback<bool>(OnControlMethodChanged));
        Messenger<bool>.RemoveListener("SetSurferAutoCentering", new Callback<bool>(OnSetSurferAutoCentering));
        Messenger<float>.RemoveListener("SetSurferMaxStrafe", new Callback<float>(OnSetSurferMaxStrafe));
        Messenger<bool>.RemoveListener("SetUseSnowboardPhysics", new Callback<bool>(OnSetUseSnowboardPhysics));
        Messenger.RemoveListener("JumpNow", new Callback(OnJumpNow));
        Messenger<float>.RemoveListener("SetPlayerStrafe", new Callback<float>(OnSetPlayerStrafe));
    }

    void OnSetUseSnowboardPhysics(bool use){
        usesnowboardphysics = use;
    }

    void OnSetSurferAutoCentering(bool autocent){
        useAutoCenter = autocent;
    }

    private bool hasSetMaxStrafeFromScript;
    /// <summary>
    /// Sets all six limits to one value, so every branch of the per-frame recompute gives ms. The
    /// flag also makes the auto-center clamp use maxStrafe instead of 3.
    /// </summary>
    void OnSetSurferMaxStrafe(float ms){
        maxStrafe = ms;
        maxStrafeJump = ms;
        maxStrafeMouse = ms;
        maxStrafeMouseJump = ms;
        nonMouseMaxStrafe = ms;
        nonMouseMaxStrafeJump = ms;

        hasSetMaxStrafeFromScript = true;
    }

    /// <summary>
    /// The update indexes this cached rings array for rotation, jump hints and landing times, and
    /// it returns early until this flag is set.
    /// </summary>
    void OnGameplayStart(){
        gameplayStarted = true;
        rings = Highway.Instance.rings;
    }
    public void SetIsPosing(bool isPosingNow)
    {
        isPosing = isPosingNow;
    }
    public float GetLean(){
        return cosmeticLean;
    }
    public void SetGrindHeight(float height)
    {
        grindHeight = height;

    }
    private Quaternion jumpRot;
    private int jumpRot_UpdateFrame;
    public bool isJumpHop;
    /// <summary>
    /// Builds the airborne facing from the jump path, cached once per frame. With jumpFirstRing 100
    /// and ringPos 105.4, offsetA is 4 and offsetB is 5, so it looks from ring 104 at height
    /// jumpHeights[4] to ring 105 at jumpHeights[5]. Within 30 rings of landing it blends toward
    /// the parent's rotation. With jumpDistance 40 and offsetB 25, 15 rings remain, t is 0.5, and
    /// the result sits halfway. If the lookup fails it logs and keeps the previous rotation.
    /// </summary>
    public Quaternion GetJumpRot()
    {
        //if we already got it this frame, return it
        if (jumpRot_UpdateFrame == Time.frameCount){
            return jumpRot;
        }
        jumpRot_UpdateFrame = Time.frameCount;

        int iTrackFrameA = (int)SongSync.Playhead.ringPos;
        int offsetA = Mathf.Max(0, iTrackFrameA - jumpFirstRing - 1);

        int offsetB = Mathf.Min(jumpHeights.Length - 1, offsetA + 1);

        // Past the last usable path index this part is skipped, and the last rotation stays on
        // while the landing blend below still applies.
        if (offsetB <= jumpDistance - 1)
        {
            try
            {
                float yTrackFrameA = jumpHeights[offsetA];
                float yTrackFrameB = jumpHeights[offsetB];
                Vector3 posA = rings[iTrackFrameA - 1].pos;
                Vector3 posB = rings[iTrackFrameA].pos;
                posA.y = yTrackFrameA;
                posB.y = yTrackFrameB;
                jumpRot.SetLookRotation(posB - posA, Vector3.up);
            }
            catch
            {
                Logger.LogError("Caught error on GetJumpRot");
				Logger.LogError("ringOffset: " + offsetA.ToString());
				Logger.LogError("ringOffsetNext: " + offsetB.ToString());
				Logger.LogError("jumpHeights.Length: " + jumpHeights.Length.ToString());
            }
        }

        int ringsUntilLanding = jumpDistance - offsetB;


        // Quaternion.Lerp clamps t, so a negative ring count at or after landing gives the
        // parent's rotation exactly.
        if (ringsUntilLanding < 30)
        {
            float t = (float)ringsUntilLanding / 30.0f;
            if (myHighwayParent != null){
                jumpRot = Quaternion.Lerp(myHighwayParent.transform.rotation, jumpRot, t);
            }
        }

        return jumpRot;
    }
    public int GetJumpFirstRing(){
        return jumpFirstRing;
    }
    public int GetJumpDistance(){
        return jumpDistance;
    }
    public float GetJumpTime()
    {
        return airSeconds;
    }
    /// <summary>
    /// The rings argument is not used; Highway picks the ring, with 999 as its last argument.
    /// </summary>
    public TrackServer.Node FindBestJumpRing(TrackServer.Node[] rings, int iCurrentRing, float prescanTime, float postscanTime) {
        return Highway.Instance.FindBestJumpRing(iCurrentRing, prescanTime, postscanTime, 999.0f);
    }
    public void DoQuickflip()
    {
        bQuickFlipping = true;
        quickFlipTimer = 0.0f;
    }
    /// <summary>
    /// A function to allow things in the scene to cause a jump. Doesn't need args.
    /// </summary>
    public void OnJumpNow(){
        if(!isJumping){
            Jump();
        }
    }
    public void Jump(){
        DoJump(SongSync.Playhead, false, false);
    }
    public void Jump(SongSync.HighwayPosition playhead,bool isForced){
        DoJump(playhead,isForced,false);
    }
    /// <summary>
    /// Runs the whole jump setup (path table, landingRing, vel boost, messages) without setting
    /// isJumping, so the update neither follows the path nor schedules air points.
    /// </summary>
    public void GhostJump(SongSync.HighwayPosition playhead){
        DoJump(playhead,false,true);
    }

    /// <summary>
    /// Can go negative when airborneSecondsSoFar runs past airSeconds before the landing check
    /// fires.
    /// </summary>
    public float GetAirTimeRemaining()
    {
        if (isJumping == false)
        {
            return 0;
        }

        return airSeconds - airborneSecondsSoFar;
    }

    private float addAirPointsFirstThreshold = 1.1f;
    /// <summary>
    /// Scores only after the first threshold. Its first repeating call comes at about the moment
    /// the counter reaches that threshold, so whether that first call scores depends on frame
    /// timing.
    /// </summary>
    void AddAirbornePoints()
    {
        if (airborneSecondsSoFar > addAirPointsFirstThreshold)
        {
            Messenger<int, bool, double>.Broadcast("AddPoints", 50, false, 0.2);
        }
    }
    /// <summary>
    /// Works out the flight path, landing ring and air time, then broadcasts the jump. It does
    /// nothing except clear isJumpHop while songPos is 0 or less.
    /// </summary>
    private void DoJump(SongSync.HighwayPosition playhead, bool isForced, bool isGhostJump)
    {
        isJumpHop = false;
        if (SongSync.Playhead.songPos <= 0)
            return;
        airborneSecondsSoFar = 0;
        jumpStrafeReturningToCenter = false;
        isJumpForced = isForced;

        if (isForced)
        {
            surferCharacter.ChangeColorForTime(Color.red, forcedJumpDuration);
            forcedJumpCounter = 0;
        }

        if (!isGhostJump)
            isJumping = true;

        TrackServer.Node[] rings = Highway.Instance.rings;

        TrackServer.Node n = rings[playhead.iCurrentRing];

        //Jump from the ring with the highest jump position within a set number of seconds
        int targetjumpring = playhead.iCurrentRing;
        // With the fudge scaler on, the takeoff ring can be a nearby ring Highway rates best
        // within the scaled time window, not the current one.
        if (CharacterManager.Instance.jumpOptimizationFudge_Scaler > 0) {
            targetjumpring = FindBestJumpRing(rings, playhead.iCurrentRing, CharacterManager.Instance.jumpOptimizationFudge_Scaler * jumpConsistencyPreScanSeconds, CharacterManager.Instance.jumpOptimizationFudge_Scaler * jumpConsistencyPostScanSeconds).index;
        }
        jumpFirstRing = targetjumpring;
        float jumpStartTime = rings[jumpFirstRing].seconds;

        SongSync.HighwayPosition selectedRing = new SongSync.HighwayPosition();
        selectedRing.Init(targetjumpring);
        jumpDistance = FlightPathCalculator.Instance.CalculateJumpHeights(selectedRing, rings, false);
        jumpHeights = FlightPathCalculator.Instance.jumpHeightsLocalPlayer;
        isJumpHop = FlightPathCalculator.Instance.isHop;
        // For a hop that found a different best ring, the path is rebased onto the current ring.
        // Each height drops by the ground difference between matching rings, so the clearance is
        // unchanged. Example: best ring y 5, current ring y 3, height 9 becomes 7. jumpFirstRing
        // moves only after the loop, because the loop still needs the old value.
        if (isJumpHop && jumpFirstRing != playhead.iCurrentRing) {
            int oldjumpfirst = jumpFirstRing;
            int oldisit = playhead.iCurrentRing;
            for (int i = 0; i < jumpDistance; i++) {
                jumpHeights[i] -= rings[jumpFirstRing + i].pos.y - rings[playhead.iCurrentRing + i].pos.y;
            }
            jumpFirstRing = playhead.iCurrentRing;
            jumpStartTime = rings[jumpFirstRing].seconds;
        }

        // Adds to the current vel rather than replacing it; vel matters for the ballistic branch
        // and is overwritten on the ground.
        vel += FlightPathCalculator.Instance.jumpVel;

        bUseJumpPath = true;
        // Assumes rings has an entry at jumpFirstRing + jumpDistance; the next line reads its
        // time.
        landingRing = jumpFirstRing + jumpDistance;

        float jumpEndTime = rings[landingRing].seconds;

        float dangerZoneSeconds = 2f;
        int aproachingLandingZone = landingRing;
        // Finds the highest ring index, from landingRing onward, whose time is no later than two
        // seconds after landing. With landing at 10.0 s, that is the last such ring at or before
        // 12.0 s.
        for (int i = landingRing; i < rings.Length; ++i) {
            if (rings[i].seconds <= jumpEndTime + dangerZoneSeconds) {
                aproachingLandingZone = i;
            }
        }
        airSeconds = jumpEndTime - jumpStartTime;
        secondsSinceLanded = 0;
        // Only jumps of two seconds or more, with the CharacterManager flag on, recolour traffic
        // from five rings before landing through that zone.
        if (airSeconds >= 2 && CharacterManager.Instance.fixGreysAtLandingZone)
        {
            trafficManager.TurnGreysToColors(landingRing - 5, aproachingLandingZone);
        }

        Messenger<float>.Broadcast("PlayerJumped", airSeconds);

        float jumpMultiplier = puzzle.GetTrickMultiplier();
        Messenger<float, int, float>.Broadcast("PlayerJumpedFromRingWithMultiplier", airSeconds, jumpFirstRing, jumpMultiplier, MessengerMode.DONT_REQUIRE_LISTENER);

        parentGO.BroadcastMessage("MsgJumped", true);

        // Stop strafe to wake on jump
        autoStrafeToWake = false;
        // Restarts the repeating air-point timer at most once per jump; a ghost jump skips it
        // unless already airborne.
        if (isJumping)
        {
            CancelInvoke("AddAirbornePoints");
            InvokeRepeating("AddAirbornePoints", addAirPointsFirstThreshold, 0.3f);
        }

        // spawn air debris
        if (!isJumpHop) {
            int debrisCount = 5;
            float debrisLifetime = 3;
            Messenger<int, float, float>.Broadcast("FlashAirDebris", debrisCount, debrisLifetime, airSeconds * 0.6f, MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    public int GetLandingRing()
    {
        return landingRing;
    }

    /// <summary>
    /// Returns -9.999999e6 for rings outside the table. The table can be longer than jumpDistance,
    /// so some rings after landing still return real heights.
    /// </summary>
    public float GetJumpHeight(int ringID)
    {
        int index = ringID - jumpFirstRing;
        if(index >= jumpHeights.Length || index < 0){
            return -9.999999e6f;
        }
        return jumpHeights[ringID - jumpFirstRing];
    }

    public float[] GetJumpHeights()
    {
        return jumpHeights;
    }

    public void OnTrafficCollected(int type, int lane, Vector3 pos)
    {
        // Only in normal mode, and type 6 is skipped; each collection gives a 0.1 s left pulse.
        if (Game.Instance.mode == Game.Modes.normal && type != 6)
        {
            VibrateForTime(false, 0.1f);
        }
    }

    private void StopVibrationRight()
    {
        vibrationR = 0;
    }

    private void StopVibrationLeft()
    {
        vibrationL = 0;
    }

    /// <summary>
    /// Sets one channel to full and schedules its own stop. Overlapping calls each keep their stop,
    /// so the earliest pending one ends the pulse.
    /// </summary>
    private void VibrateForTime(bool bRight, float time)
    {
        if (bRight)
        {
            vibrationR = 1;
            Invoke("StopVibrationRight", time);
        }
        else
        {
            vibrationL = 1;
            Invoke("StopVibrationLeft", time);
        }
    }

    /// <summary>
    /// For 1.5 s bCrashed freezes ground strafing and mouse strafing. RecoverFromCrash then zeroes
    /// the trick angles.
    /// </summary>
    private void Crash()
    {
        bCrashed = true;
        surferCharacter.ChangeColorForTime(Color.red, 1.5f);
        Invoke("RecoverFromCrash", 1.5f);
        VibrateForTime(false, 0.9f);
    }

    private void RecoverFromCrash()
    {
        bCrashed = false;
        flipAngle = 0;
        spinAngle = 0;
        rollAngle = 0;
        wingedRollAngle = 0;
    }

    /// <summary>
    /// Reports a fixed distance of 10 rings and quickFlipDuration as the time, because a quick flip
    /// has no jump path.
    /// </summary>
    private void LandFromQuickFlip()
    {
        bQuickFlipping = false;
        Messenger.Broadcast("PlayerLanded");

        int distance = 10;
        float time = quickFlipDuration;
        Messenger<int, float>.Broadcast("PlayerLandedFromDistanceTime", distance, time);

        parentGO.BroadcastMessage("MsgLanded", true);
    }
    /// <summary>
    /// Landing is clean when only safe tricks are allowed or no trick is active; any other case is
    /// a crash landing. Both report distance as landingRing - jumpFirstRing with the time from the
    /// cached rings array, so GameplayStart must have run.
    /// </summary>
    private void LandFromJump()
    {
        CancelInvoke("AddAirbornePoints");

        //Stop strafe to wake on land
        autoStrafeToWake = false;
        secondsSinceLanded = 0;

        isJumping = false;

        // In safe-tricks mode a trick still running is cut short and treated as clean, with a
        // warning.
        if (CharacterManager.Instance.safeTricksOnly || surferTricks.trickID < 0)
        {
            if (surferTricks.trickID >= 0)
            {
                surferTricks.FinishCurrentTrickImmediately();
                Debug.LogWarning("WARNING: A Safe trick crashed and was cancelled on landing. Shouldn't happen.");
            }
            Messenger.Broadcast("PlayerLanded");

            int distance = landingRing - jumpFirstRing;
            float time = (rings[landingRing].seconds - rings[jumpFirstRing].seconds);
            Messenger<int, float>.Broadcast("PlayerLandedFromDistanceTime", distance, time);

            parentGO.BroadcastMessage("MsgLanded", true);
        }
        else
        {
            Messenger.Broadcast("PlayerCrashLanded");
            parentGO.BroadcastMessage("MsgCrashLanded", false);

            int distance = landingRing - jumpFirstRing;
            float time = (rings[landingRing].seconds - rings[jumpFirstRing].seconds);
            Messenger<int, float>.Broadcast("PlayerCrashLandedFromDistanceTime", distance, time);

            Crash();
        }

        if (isJumpForced)
        {
            EndForcedJumpAnimation();
            isJumpForced = false;
        }
        // Clears this component's public trickID, not the one held by SurferTricks.
        trickID = -1;
    }

    public void EndForcedJumpAnimation()
    {
        flipAngle = 0;
        spinAngle = 0;
        rollAngle = 0;
    }

    /// <summary>
    /// Reduces the angle into (-360, 360) by whole turns, then accepts it if it is within tolerance
    /// of 0 or a full turn. Example, tolerance 20: 725 becomes 5 and passes; -350 is below -340 and
    /// passes; 180 fails.
    /// </summary>
    private bool IsAngleSafeForLanding(float spinAngle, float tolerance)
    {
        for ( ; spinAngle >= 360; spinAngle -= 360){
        }
        for ( ; spinAngle <= -360; spinAngle += 360){
        }
        if (spinAngle >= 0f) {
            if (spinAngle < tolerance || spinAngle > 360f - tolerance)
                return true;
            else
                return false;
        } else {
            if (spinAngle > -tolerance || spinAngle < -360f + tolerance)
                return true;
            else
                return false;
        }        
    }

    public float GetDesiredLean()
    {
        return desiredLean;
    }
    /// <summary>
    /// Mouse strafing. The local prevStrafe lets a slow-motion frame be undone. If a trick starts
    /// charging, the frame's mouse delta becomes autoStrafeToWakeLean, which later frames add per
    /// second of time. Example: a delta of 0.5 keeps drifting at 0.5 units per second until a jump
    /// or landing clears the flag.
    /// </summary>
    private void StrafeByMouseControl()
    {
        float prevStrafe = strafe;
        if (isCrashed) return;

        if (autoStrafeToWake){
            strafe += Time.deltaTime * autoStrafeToWakeLean;
        }else{
            float change = mouseSpeed * Input.GetAxisRaw("mouse x") * Game.Instance.settings.mouseSpeed * 0.1f;

            strafe += change;

            if (surferTricks.GetIsTrickCharging() && !isJumping && !isCrashed && CharacterManager.Instance.autoFinishMouseJumpStrafes)
            {
                autoStrafeToWake = true;
                autoStrafeToWakeLean = change;
            }
        }

        // Below half time scale the frame's movement is thrown away, so the rider stays put during
        // slow motion.
        if (Time.timeScale < 0.5f)
        {
            strafe = prevStrafe;
        }

        strafe = Mathf.Clamp(strafe, -maxStrafe, maxStrafe);
    }
    float prevFrameTime = 0.0f;
    float prevFrameStrafe = 0.0f;
    float prev20tickStrafe = 0.0f; //20 tick smoothed
    float prev20tickFrameTime = 0.0f; //20 tick smoothed
    float tick20Ticker = 0.0f;
    /// <summary>
    /// Estimates strafe speed two ways: since the previous frame, and since the last 0.05 s sample.
    /// Either one reaching the minimum passes. Example: 0.3 units in 0.016 s is about 18.75 units
    /// per second.
    /// </summary>
    private bool IsStrafeSpeedGreaterThanOrEqualTo(float minStrafeSpeed)
    {
        float measureSign;
        //measure high frequency change
        measureSign = Mathf.Abs(strafe - prevFrameStrafe) / (Time.realtimeSinceStartup - prevFrameTime);
        //measure low frequency change
        float measureSign2;
        measureSign2 = Mathf.Abs(strafe - prev20tickStrafe) / (Time.realtimeSinceStartup - prev20tickFrameTime);
        return (measureSign >= minStrafeSpeed || measureSign2 >= minStrafeSpeed);
    }

    float mouseMoveStartTime = 0;

    /// <summary>
    /// Runs once per frame when the highway parent calls it. The strafe limits are chosen before
    /// the gameplayStarted check, so they stay current even before gameplay starts.
    /// </summary>
    public void Update_PostAttachToHighway(AttachToHighway highwayParent)
    {
        InControl.InputDevice device = InControl.InputManager.ActiveDevice;
        bool isMouseControlled = Game.Instance.GetIsMouseControl();

        {
            // A gamepad stick past 0.51 on X takes control from the mouse at once; small drift
            // does not.
            float stickThreshold = 0.51f;
            float unignorableStick = Mathf.Abs(device.Direction.X);
            if (isMouseControlled && unignorableStick > stickThreshold) {
                isMouseControlled = false;
                Debug.Log("mouse control lost to active joystick");
                Game.Instance.SetControlMethod(Game.ControlMethod.gamepad);
            }
        }
        // Back to mouse: a mouse button switches at once, and movement switches only after about
        // 0.2 s of nonzero mouse x with no zero reading between.
        if (!isMouseControlled) {
            if (Input.GetMouseButton(0) || Input.GetMouseButton(1)) {
                isMouseControlled = true;
                Game.Instance.SetControlMethod(Game.ControlMethod.mouse);
            }
            //only switch to mouse control once the mouse has been moving for a short while
            if (Input.GetAxisRaw("mouse x") == 0) {
                mouseMoveStartTime = -1.0f;
            } else {
                if (mouseMoveStartTime < 0) {
                    mouseMoveStartTime = Time.realtimeSinceStartup;
                }
                if (Time.realtimeSinceStartup - mouseMoveStartTime > 0.2f) {
                    isMouseControlled = true;
                    Game.Instance.SetControlMethod(Game.ControlMethod.mouse);
                }
            }
        }
        // Gamepad always gets the stored limit. Under mouse, a rider within maxStrafeMouse gets
        // the mouse limit, or the jump limit while jumping, charging a trick or when
        // CharacterManager allows it. A rider already outside gets the jump limit, so it is not
        // clamped back at once.
        maxStrafe = nonMouseMaxStrafe;
        if (isMouseControlled) {

            hasManuallyReturnedInsideWakeSinceLanding = false;
            if (Mathf.Abs(strafe) <= maxStrafeMouse) {
                hasManuallyReturnedInsideWakeSinceLanding = true;
            }

            if (hasManuallyReturnedInsideWakeSinceLanding) {
                maxStrafe = maxStrafeMouse;
                if (isJumping || surferTricks.GetIsTrickCharging() || CharacterManager.Instance.allowStrafeToWakeWithoutHoldingButton) {
                    maxStrafe = maxStrafeMouseJump;
                }
            } else {
                maxStrafe = maxStrafeMouseJump;
            }
        }
        // Both limits end up equal, so the jump limit fields keep no separate meaning during the
        // update.
        maxStrafeJump = maxStrafe;


        if (!gameplayStarted){
            return;
        }

        myHighwayParent = highwayParent;

        SongSync.HighwayPosition playhead = SongSync.Playhead;

        // Keeps the last lean beyond 0.4 in size and clears only on an exact zero; leans between
        // stay as they were.
        if (desiredLean == 0)
        {
            prevDesiredLean_LargeDeadzone = 0;
        }
        else if (Mathf.Abs(desiredLean)> .4f)
        {
            prevDesiredLean_LargeDeadzone = desiredLean;
        }

        float strafeRight = 0.0f;
        desiredLean = 0f;

        float inControlStrafe = device.Direction.X;
        float rightStickStrafe = (float)device.RightStickX;
        if (!CharacterManager.Instance.gamepadRightStickSteering){
            rightStickStrafe = 0.0f;
        }
        int axiesUsed = 0;
        if (desiredLean == 0) {
            if (CharacterManager.Instance.canJump) {
                // The square root widens small deflections, so stick 0.25 gives lean 0.5. An axis
                // counts as used past lean 0.25, which is a raw deflection of 0.0625. The sign
                // comes back from the raw X.
                desiredLean = Mathf.Sqrt(Mathf.Abs(inControlStrafe)); 
                if (desiredLean > 0.25f || desiredLean < -0.25f) {
                    axiesUsed++;
                }
                if (device.Direction.X < 0) {
                    desiredLean = -desiredLean;
                }
                //transform to sqrt
                strafeRight = Mathf.Sqrt(Mathf.Abs(rightStickStrafe));
                if (strafeRight > 0.25f || strafeRight < -0.25f) { 
                    if ((float)device.RightStickX < 0.0f) {
                        strafeRight = -strafeRight;
                    }
                    desiredLean += strafeRight;
                    axiesUsed++;
                } else {
                    strafeRight = 0f;
                }
            } else {
                // Without jumping, both sticks' root magnitudes add, with the sign of their raw
                // sum. Example: 0.36 and -0.09 give 0.6 + 0.3 = 0.9 with sign +.
                float motionLeftToRight = inControlStrafe + rightStickStrafe;
                desiredLean = Mathf.Sqrt(Mathf.Abs(inControlStrafe)) + Mathf.Sqrt(Mathf.Abs(rightStickStrafe));
                if (motionLeftToRight < 0) {
                    desiredLean = -desiredLean;
                }
            }
        }

        bool isTrickCharging = surferTricks.GetIsTrickCharging();
        if (autoJumpOnButtonRelease) {
            prev_WasTrickCharging = isTrickCharging;
            if (prev_WasTrickCharging) {
                prev_trickIDForHeldButtons = surferTricks.GetTrickIDForCurrentButtons();
            } else {
                prev_trickIDForHeldButtons = 0;
            }
        }

        //do auto strafe if even just started strafing to a wake
        if (autoStrafeToWake)
        {
            desiredLean = autoStrafeToWakeLean;
        }
				
        // Held before the ground branch rescales desiredLean by 0.25.
        float prevDesiredLean = desiredLean;
		prevStrafe = strafe;
		
        // Ground steering happens only when not crashed, flipping or airborne.
        if (!bCrashed && !bQuickFlipping && !isJumping) {
            float strafeVal = 0.0f;
            float currentLeanSpeed = leanSpeed;
            if (surferTricks.GetIsTrickCharging() || autoStrafeToWake) {
                if (!useRamps) {
                    currentLeanSpeed = leanSpeedPreJump;
                }
            }
            lean += (desiredLean - lean) * currentLeanSpeed * Time.deltaTime;

            bool doAutoCenter = false;
            // Auto-center is gamepad only. It runs when idle and fewer than two axes are in use,
            // and always when ramps are on.
            if (useAutoCenter && !isMouseControlled) {
                if (!surferTricks.GetIsTrickCharging() && !isJumping && !bQuickFlipping && !autoStrafeToWake && axiesUsed < 2) {
                    doAutoCenter = true;
                }
                if (useRamps) {
                    doAutoCenter = true;
                }
            }

            float centerStrafe = 0f;
            if (doAutoCenter) {
                // Strafe follows lean directly. Lean 0.5 with laneSpacing 4 gives 2, clamped to
                // plus or minus 3 unless a script set the max.
                if (Extras.autocenterVehicle) {
                    strafeVal = centerStrafe + desiredLean * laneSpacing;
                    float autoCenterLimit = !hasSetMaxStrafeFromScript ? 3f : maxStrafe;
                    strafeVal = Mathf.Min(autoCenterLimit, Mathf.Max(-autoCenterLimit, strafeVal));
                } else if (Input.GetKeyDown(KeyCode.Alpha1)) {
                    strafeVal = -1f * laneSpacing;
                    prevDesiredLane = -1;
                } else if (Input.GetKeyDown(KeyCode.Alpha2)) {
                    strafeVal = 0f;
                    prevDesiredLane = 0;
                } else if (Input.GetKeyDown(KeyCode.Alpha3)) {
                    strafeVal = 1f * laneSpacing;
                    prevDesiredLane = 1;
                } else {
                    // Lean past 0.75 steps one lane and then needs a return inside 0.3 before
                    // another step. Lanes are clamped to -1..1, so holding right from lane 1 stays
                    // at 1.
                    int desiredLane = prevDesiredLane;
                    if (desiredLean > 0.75f && hasRecenteredStrafeControllerSinceLastLaneMove) {
                        desiredLane++;
                        hasRecenteredStrafeControllerSinceLastLaneMove = false;
                    } else if (desiredLean < -0.75f && hasRecenteredStrafeControllerSinceLastLaneMove) {
                        desiredLane--;
                        hasRecenteredStrafeControllerSinceLastLaneMove = false;
                    } else if (desiredLean < 0.3f && desiredLean > -0.3f) {
                        hasRecenteredStrafeControllerSinceLastLaneMove = true;
                    }
                    desiredLane = Mathf.Min(1, Mathf.Max(-1, desiredLane));
                    strafeVal = desiredLane * laneSpacing;
                    prevDesiredLane = desiredLane;
                }
            } else {
                // Free strafing: full lean at 44.5 units per second adds about 0.74 per frame at
                // 60 frames per second.
                strafeVal = Time.deltaTime * squattedStrafeSpeed * desiredLean + strafe;
            }
            strafe = Mathf.Clamp(strafeVal, -maxStrafe, maxStrafe);

            // In multiplayer, player 1 stays at or left of -0.25 and player 2 at or right of 0.25,
            // so the riders keep to their sides.
            if (isMulti) {
                if (playerNum == 1) {
                    strafe = Mathf.Min(-0.25f, strafe);
                } else if (playerNum == 2) {
                    strafe = Mathf.Max(0.25f, strafe);
                }
            }

            // From here on desiredLean is the quarter-scaled value; GetDesiredLean and the
            // character animation see it.
            lean = desiredLean * 0.25f;
            desiredLean = lean;

            // A strong lean pulls the slack droop target to 0. Otherwise the target random-walks,
            // turning when the actual droop drops below 0 or rises above 1. The droop eases toward
            // the target at a random rate each frame.
            if (Mathf.Abs(lean) > 0.35) {
                desiredSlackDroop = 0;
            }else{
                desiredSlackDroop += slackDroopDir * UnityEngine.Random.Range(0, 0.2f);
                if (slackDroopDir < 0) {
                    if (slackDroop < 0) {
                        slackDroopDir *= -1.0f;
                    }
                }else if (slackDroop > 1.0f) {
                    slackDroopDir *= -1.0f;
                }
            }
            slackDroop += (desiredSlackDroop - slackDroop) * Time.deltaTime * UnityEngine.Random.Range(0, 2.0f);
        } else if (isJumping)
        {
			// With air strafing, gamepad input steers in the air by the same formula; mouse air
			// strafing happens below. Without it, lean is dropped after 0.2 s aloft.
			if (CharacterManager.Instance.airStrafing)
            {                    
                if (!isMouseControlled)
                {
                    float strafeVal = Time.deltaTime * squattedStrafeSpeed * desiredLean + strafe;
                    strafe = Mathf.Clamp(strafeVal, -maxStrafe, maxStrafe);
                    lean = desiredLean * 0.25f;
                    desiredLean = lean;
                }                    
            }
            else
            {
                jumpStrafeReturningToCenter = true;
                if (airborneSecondsSoFar > 0.2f)
                {
                    desiredLean = 0;
                    lean = 0;
                }
            }

            // Airborne time grows only inside this branch, so it counts frames that began this
            // branch as a jump.
            airborneSecondsSoFar += Time.deltaTime;
        }
        
        // StrafeByMouseControl itself returns at once while crashed.
        if ((!isJumping || CharacterManager.Instance.airStrafing) && isMouseControlled)
        {
            StrafeByMouseControl();
        }

        // Only a positive ring rotation tilts the pitch. Example: rotVector.y 10 adds -2 degrees
        // to the x Euler angle.
        float rotVector = rings[playhead.iCurrentRing].rotVector.y;
        float rotStrafe = 0;
		if (rotVector > 0)
		{
			rotStrafe = -1f * (rotVector / 5f);
		}
	  
        strafe = Mathf.Clamp(strafe, -maxStrafe, maxStrafe);

        if (isMouseControlled)
        {
            strafeCosmetic = strafe;
        }
        else
        {
            // Gamepad strafeCosmetic closes the gap at cosmeticStrafeSpeed per second, so a sudden
            // lane change glides instead of snapping.
            strafeCosmetic += Time.deltaTime * cosmeticStrafeSpeed * (strafe - strafeCosmetic);
        }

        float autoLeanTarget = desiredLean;
        if (!useAutoCenter)
        {
            autoLeanTarget *= 4f;
        }
        if (!isJumping && desiredLean == 0 && useAutoCenter)
        {
            autoLeanTarget = desiredLean + autoLeanMagnitude * (myBoat.strafe - strafe);
        }
        if (!isJumping && surferTricks.GetIsTrickCharging() && !useRamps){
            autoLeanTarget += (prevDesiredLean * 0.75f);
        }

        //jump when crossing the wake
        float wakeTriggerWidth = jumpTriggerWidth;
        if (CharacterManager.Instance.useAirBlocks && rings[SongSync.Playhead.iCurrentRing].showAsJumpHint) {
            wakeTriggerWidth--;
        }
        if ((strafe > wakeTriggerWidth && prevStrafe <= prevWakeTriggerWidth) || (strafe < -wakeTriggerWidth && prevStrafe >= -prevWakeTriggerWidth)) {
            if (!isJumping && !bQuickFlipping) {
                // The crossing needs intent: mouse control, a charging trick, an auto strafe, or
                // right-stick steering this frame. Strafe speed must also meet CharacterManager's
                // minimum.
                if (isMouseControlled || surferTricks.GetIsTrickCharging() || autoStrafeToWake || strafeRight != 0f) {
                    if (CharacterManager.Instance.jumpWake && IsStrafeSpeedGreaterThanOrEqualTo(CharacterManager.Instance.minStrafeSpeedForWakeJump)) {
                        Jump(playhead, false);
                    }
                }
            }
        }
        prevWakeTriggerWidth = wakeTriggerWidth;

        // When enabled, rings with more than 1.1 jump seconds start a jump by themselves while
        // grounded.
        if (autoJumpAtEdges && rings[playhead.iCurrentRing].jumpSeconds > 1.1f && !isJumping && !bQuickFlipping && CharacterManager.Instance.jumpAuto) {
            Jump(playhead, false);
        }

        surferTricks.Update_JumpHere();

        // Read before this method overwrites the parent's y at the end, so it is the height the
        // parent has when this call starts.
        float boatHeight = highwayParent.transform.position.y;

        // Follows the table by ring position. With jumpFirstRing 100 and jumpDistance 40, ring 139
        // gives offset 39 and next 40, which exceeds 39, so the rider lands. Between rings the
        // height is lerped by the fraction of ringPos.
        if (isJumping && usesnowboardphysics == false)
        {
            if (bUseJumpPath)
            {
                int iCurrentRingIndex = (int)playhead.ringPos;
                float toNextRing = playhead.ringPos - iCurrentRingIndex;
                int rawRingOffset = Mathf.Max(0, iCurrentRingIndex - jumpFirstRing);
                int ringOffset = rawRingOffset;
                int ringOffsetNext = Mathf.Min(jumpHeights.Length - 1, ringOffset + 1);

                if (ringOffsetNext > jumpDistance - 1)
                {
                    LandFromJump();
                }
                else
                {

                    float prevYPos = worldHeight;
                    try
                    {
                        float yJumpHeightRingA = jumpHeights[ringOffset];
                        float yJumpHeightRingNext = jumpHeights[ringOffsetNext];
                        worldHeight = Mathf.Lerp(yJumpHeightRingA, yJumpHeightRingNext, toNextRing);
                    }
                    catch
                    {
                        Logger.LogError("Caught error on jumpHeights Lerp");
                        Logger.LogError("ringOffset: " + ringOffset.ToString());
                        Logger.LogError("ringOffsetNext: " + ringOffsetNext.ToString());
                        Logger.LogError("jumpHeights.Length: " + jumpHeights.Length.ToString());
                    }
                    // vel follows the path's vertical speed so the value stays current while on
                    // the path.
                    vel = (worldHeight - prevYPos) / Time.deltaTime;
                    // If the path dips below the ground the rider is held at ground height, unless
                    // the raw offset has passed jumpDistance, which lands.
                    if (worldHeight < boatHeight)
                    {
                        if (rawRingOffset > jumpDistance)
                        {
                            LandFromJump();
                        }
                        else
                        {
                            worldHeight = boatHeight;
                        }
                    }
                }
            }
            else
            {
                // Ballistic fallback: vel gains acc in FixedUpdate, and touching the ground clears
                // isJumping without LandFromJump's messages.
                worldHeight += vel * Time.deltaTime;
                if (worldHeight < boatHeight)
                {
                    isJumping = false;
                }
            }

            surferTricks.UpdateTricks();
        }

        // On the ground, height is the parent's height plus a wake bump that decays by 15 units
        // per second and is never below 0; this applies in normal mode when not flipping.
        if (!isJumping)
        {
            secondsSinceLanded += Time.deltaTime;
            vel = FlightPathCalculator.Instance.GetCurrentYVel(Highway.Instance.rings, myHighwayParent.playhead);

            worldHeight = boatHeight;

            if (Game.Instance.mode == Game.Modes.normal && !bQuickFlipping)
            {
                float smoothedWaveHeight = Mathf.Max(0, prevWakeHeight - Time.deltaTime * 15f);
                worldHeight += smoothedWaveHeight;
                boatHeight += smoothedWaveHeight;
                prevWakeHeight = smoothedWaveHeight;
            }

        }


        float quickFlipHeight = 0;

        // Quick flip arc of 3 times sin(pi t): peak 3 at halfway, about 2.12 at t 0.25; landing
        // happens once t reaches 1.
        if (bQuickFlipping)
        {
            quickFlipTimer += Time.deltaTime;
            float flipT = quickFlipTimer / quickFlipDuration;

            if (flipT >= 1)
            {
                bQuickFlipping = false;
                LandFromQuickFlip();
            }
            else
            {
                quickFlipHeight = 3f * Mathf.Sin(flipT * Mathf.PI);
                worldHeight += quickFlipHeight;
            }
        }

        // cosmeticLean eases toward this target, which is zero here, at cosmeticLeanSmoothingSpeed
        // per second; GetLean returns it.
        autoLeanTarget = 0;
        cosmeticLean += Time.deltaTime * cosmeticLeanSmoothingSpeed * (autoLeanTarget - cosmeticLean);

        float leanAngleScale = 65;
        // The second Euler angle adds grind pan, spin and 65 degrees per unit of cosmeticLean. The
        // first and third angles add a pitch and roll proportional to the lean.
        float leanPitch = grindPanAngle + spinAngle + cosmeticLean * leanAngleScale;
        transform.localRotation = Quaternion.Euler(rotStrafe + flipAngle - 11 * Mathf.Abs(cosmeticLean), leanPitch, rollAngle - 44 * cosmeticLean);

        // Cleared before use, so the local height is extraHeight alone.
        grindHeight = 0.0f;

        transform.localPosition = new Vector3(strafeCosmetic, grindHeight + extraHeight, 0);

        // New wake waves are emitted only while grounded; the wake still updates every frame.
        if (isJumping)
        {
            myWake.shouldEmitNewWaves = false;
        }
        else
        {
            myWake.shouldEmitNewWaves = true;
        }

        myWake.UpdateManual();
				
        surferCharacter.SetCharacterAnimationAngles(leanPitch,bLeftOfWake,desiredLean);

        //rotate the board towards the strafe direction and tilt it up near the wake
        float absStrafeCosmetic = Mathf.Abs(strafeCosmetic);
        float targetBoardSpin = 0;
        float targetBoardFrontUp = 0;
        // On the ground the board front tips up past |strafeCosmetic| 3, reaching -30 at 4.5, so
        // 3.75 gives -15. It turns toward the strafe side past 1, reaching 30 at 5, so 3 gives 15.
        // In the air both targets are 0.
        if (isJumping == false) {
            if (absStrafeCosmetic > 3) {
                targetBoardFrontUp = (Mathf.Clamp01((absStrafeCosmetic - 3) / 1.5f)) * -30;
            }else{
                targetBoardFrontUp = 0;
            }

            if (absStrafeCosmetic > 1) {
                float moreT = Mathf.Clamp01((absStrafeCosmetic - 1) / 4);
                targetBoardSpin = ((strafe < 0) ? -1 : 1) * moreT * 30;
            }else{
                targetBoardSpin = 0;
            }
        }
        // The spin rate falls 2 per unit of |strafe|, from 44 down to 5, and is 2 in the air. A
        // non-finite result snaps to the target.
        float boardSpinAccMod = 44f;
        boardSpinAccMod -= Mathf.Abs(strafe) * 2;
        boardSpinAccMod = Mathf.Clamp(boardSpinAccMod, 5, 44);

        if (isJumping){
            boardSpinAccMod = 2;
        }
        boardSpin += (targetBoardSpin - boardSpin) * boardSpinAccMod * Time.deltaTime;
        if (float.IsNaN(boardSpin) || float.IsNegativeInfinity(boardSpin) || float.IsInfinity(boardSpin)) {
            boardSpin = targetBoardSpin;
        }
        boardFrontUp += (targetBoardFrontUp - boardFrontUp) * 5.0f * Time.deltaTime;
        Quaternion modelRotation = Quaternion.Euler(new Vector3(boardFrontUp, boardSpin, 0));

        surferCharacter.SetModelRotation(modelRotation);

        float newHeight = 0;
        // Raises the character by up to 0.2 between |strafeCosmetic| 3.5 and 4.5.
        if (absStrafeCosmetic > 3.5f)
        {
            float mag = (absStrafeCosmetic - 3.5f);
            newHeight = 0.2f * Mathf.Clamp01(mag);
        }

        surferCharacter.SetExtraHeightForWake(newHeight);

        // Snowboard mode casts from 25 units above the rider, along the parent's up, toward the
        // rider for 37.5 units, and takes the hit point as ground. The board falls with
        // vel_snowboard and snaps to the ground within 0.1. On contact, upward speed is zeroed and
        // downward speed is kept. The result replaces worldHeight.
        if (usesnowboardphysics) {
            float distCast = 25;
            Vector3 castStart = transform.position + distCast * (myHighwayParent.transform.rotation * Vector3.up);
            Vector3 castDir = Vector3.Normalize(transform.position - castStart);

            RaycastHit hitCast;

            bool intersects = Physics.Raycast(castStart, castDir, out hitCast, distCast * 1.5f);

            if (intersects) {
                boatHeight = (castStart + castDir * hitCast.distance).y;
            }

            float newYPos = prev_snowboardheight + vel_snowboard * Time.deltaTime;

            if (newYPos <= boatHeight + 0.1f) {
                newYPos = boatHeight;

                vel_snowboard = (newYPos - prev_snowboardheight) / Time.deltaTime;
                if (vel_snowboard > 0) {
                    vel_snowboard = 0;
                }
            }

            prev_snowboardheight = newYPos;

            worldHeight = newYPos;

        }

        // Height above the ground used this frame, including any wake bump or snowboard hit.
        jumpHeight = worldHeight - boatHeight;

        // Vertical motion goes to the parent; this transform only carries the sideways offset.
        Vector3 pos = myHighwayParent.transform.position;
        pos.y = worldHeight;
        myHighwayParent.transform.position = pos;
       
        vehicle.UpdateManual();

        
        singlePlayerOnly_latestStrafe = strafe;
        singlePlayerOnly_latestJumpHeight = jumpHeight;
        prevFrameTime = Time.realtimeSinceStartup;
        prevFrameStrafe = strafe;
        // Every 0.05 s of frame time, the strafe and clock are sampled for the low-frequency speed
        // estimate.
        tick20Ticker += Time.deltaTime;
        if(tick20Ticker >= 0.05){
            prev20tickStrafe = strafe;
            prev20tickFrameTime = Time.realtimeSinceStartup;
            tick20Ticker = 0;
        }
        //If we got a forced strafe message this frame, make sure we overwrite 
        if(Time.frameCount == lastForcedStrafe_Frame){
            ForceStrafe(lastForcedStrafe);
        }
        if ((!isMouseControlled) && prevIsMouseControl){
            Debug.Log("lost mouse control this frame. Song time:" + SongSync.Playhead.songPos.ToString());
        }
        prevIsMouseControl = isMouseControlled;
    }

    /// <summary>
    /// Moves only the visible position and the static copy; strafe, the wake-jump test and the
    /// limits are left alone.
    /// </summary>
    private void OnSetPlayerStrafe(float s){
        lastForcedStrafe = s;
        lastForcedStrafe_Frame = Time.frameCount;
        ForceStrafe(s);
    }
    private void ForceStrafe(float s){
        strafeCosmetic = s;
        singlePlayerOnly_latestStrafe = s;
    }

    public float GetTensionRingOffset()
    {
        return tensionRingOffset;
    }

    public bool Not5AndNotNeg1(int num)
    {
        if (num != 5 && num != -1)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Speed from the room left in the lean direction. p runs from 0 at the limit being approached
    /// to 1 at the opposite one, with a floor of 0.05. Example: maxStrafe 15, strafe 0, lean
    /// positive gives p 0.5 and speed 0.707 times 40, about 28.3. With intensity 0 it halves to
    /// about 14.1.
    /// </summary>
    public float GetStrafeSpeed(float currentLean, float currentStrafe, bool useIntensity, float intensity)
    {
        float strafePercent = 0.0f;
        if (currentLean < 0) {
            strafePercent = (currentStrafe + maxStrafe) / (maxStrafe * 2.0f);
        } else {
            strafePercent = (currentStrafe - maxStrafe) / (maxStrafe * -2.0f);
        }
        strafePercent = Mathf.Max(0.05f, strafePercent);

        float peakIntensity = 1.0f;
        if (useIntensity)
        {
            peakIntensity = 0.5f + 0.5f * intensity;
        }

        return peakIntensity * (Mathf.Sqrt(strafePercent) * maxStrafeSpeed);
    }
    /// <summary>
    /// Recomputed at the start of each mouse update from |strafe| against maxStrafeMouse.
    /// </summary>
    bool hasManuallyReturnedInsideWakeSinceLanding = true;
    /// <summary>
    /// Adds a fixed amount per physics step without multiplying by the step length, so speed per
    /// second grows with the physics rate. vel_snowboard always gains; vel gains only off the jump
    /// path.
    /// </summary>
    void FixedUpdate()
    {
		vel_snowboard += acc_snowboard;

		if(bUseJumpPath == false)
		{
			vel += acc;
		}
    }
}
