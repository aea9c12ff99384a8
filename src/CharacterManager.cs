/*
 * Holds one shared set of gameplay rules that other game code reads through Instance, such as
 * traffic, jumping, trick, grey-block, puzzle-grid and camera settings. Instance creates the
 * object on first use; the constructor registers it as the singleton, and Reset gives gravity and
 * the four trick time scalers their starting values. Field initializers apply until SetCharacter
 * runs, which rewrites nearly every rule to one fixed set and unlocks all tricks through Game.
 * Chainspans reads useTraffic, colorCount, trafficCompression and the track-colour block types
 * from here.
 */
using UnityEngine;

public class CharacterManager
{
	public bool useRamps;
	/// <summary>
	/// Plain wrapper over _gravity; Reset and SetCharacter both return it to -0.45.
	/// </summary>
	public float gravity
	{
		get { return _gravity; }
		set {_gravity = value;}
	}

	private float _gravity = -0.45f;
	public bool useJumpMarkers = true;
	public bool useTraffic;
	public bool useAirBlocks;
	public bool blocksInLanes = true;
	/// <summary>
	/// Starts true, but SetCharacter sets it false, which also turns on canDowngradeTricks.
	/// </summary>
	public bool safeTricksOnly=true;
	public bool canPush;
	
	public bool canDowngradeTricks
	{
		get
		{
			return !safeTricksOnly;
		}
	}

	public bool canScoop;
	public int puzzleRows = 7;
	public int puzzleCols = 3;
	/// <summary>
	/// Values below 2 put the rail renderer into single-colour mode.
	/// </summary>
	public int colorCount = 1;
	public bool allowSkinToChangeBlockColors_IfItHasEnoughColors = true;
	public bool useLiveRivalScoreboard = true;
	public bool multiLane;
	/// <summary>
	/// Block type ids. When the track colour override is on, the track-colour and inverted types
	/// take that colour and its inverse on rails and in beat flashes.
	/// </summary>
	public int greyBlockType = 5;
	public int trackColorBlockType = 6;
	public int trackColorInverted_BlockType = 7;
	public bool greyRandomDistribution;
	public float greyPercent = 0.3f;

	public float jumpOptimizationFudge_Scaler = 1.0f;

	public CharacterManager.GREYBLOCKMODE greyBlockMode = CharacterManager.GREYBLOCKMODE.deletesingle;
	public bool onOverflow_CollectOnlyOneColumn=true;
	public bool clearGridOnLanding = true;

	//jumping stuff
	public bool usePuzzleGrid=true;
	public bool canJump=true;
	public bool jumpWake=true;
	public bool jumpButton=false;
	public bool jumpButtonPress=false;
	public bool jumpAuto=false;
	public float launchTrickMultiplier = 1.0f;
	public int maxNumTricksPerJump = 99;
	public bool forceClear=false;
	public float startingscore=0;
	public float pointspergrey=0;
	public float pointspercolor=0;
	public float minimumJump_Time = 0.9f;   //has to be this bigger than this to be a "real" jump
	public float minimumJump_MaxHeight = 3.5f;    //has to be this higher than this to be a "real" jump

	public bool autoFinishGamepadJumpStrafes = true;
	public bool autoFinishMouseJumpStrafes = true;

	public float matchCollectionTime = 1.5f;
	public float matchCollectionPointsMultiplier = 1.0f;
	public bool bDownhillOnly;
	public bool caterpillars;
	public bool airStrafing;
	public bool allowRailedBlocksToGrey;
	public bool fixGreysAtLandingZone;
	public float noGreysHit_MultiplierToFinalScore = 1.0f;
	public float minimumMultiplier;

	public bool useSkis;

	public float[] trickDurations = new float[] {1.0f, 2.0f, 3.0f, 5.0f};   //used in game
	/// <summary>
	/// Four entries, set to 1 by Reset and by SetCharacter; SetCharacter writes into the existing
	/// array, so it relies on Reset having created it.
	/// </summary>
	public float[] trickTimeScalers;

	public float[] trickPoints = new float[] {400, 1000, 3000, 10000};    //used in the scirpt parser tio see diff amout of points
	public bool[] trickEnabled = new bool[] {true, true, true, true}; // settable in character setup. jumps can only do trick enabled
	//we can cover off match collects, because we set the enabled list to false for ALL tricks

	public float secondsToBlockSquattingAfterLanding = 0;

	public float minStrafeSpeedForWakeJump = -1.0f;

	public int[] minMatchSizes = null;

	// controlable strafe terrain speed slowdown
	public float playerminspeed = 0.1f;
	public float playerspeed = 2.9f;
	public bool forceEasyTraffic;

	// games slopes / camera hack / tricky perspective of game board
	public float minimumBestJumpTime = 2.5f;
	public float exsteepUphillScaler = 0.8f;
	public float exsteepDownhillScaler = 1.55f;
	public bool useAveragedFlatSlopes = true;
	public float fTiltSmootherUphill = 0.03f;
	public float fTiltSmootherDownhill = 0.06f;

	/// <summary>
	/// With 0.65, a chain starting 10 rings ahead of the playhead is drawn 3.5 rings ahead.
	/// </summary>
	public float trafficCompression = 0.65f;   //by how much do we compress the traffic along the track
	public float waterCompression = 0.45f;
	public bool cameraIgnoreSlope;
	public float camStaticZone = 0;

	public int minMatchSize = 3;

	public bool useXInARowText;
	public bool useBlockTrailToOptimalJumps=false;
	public bool useAutomaticTrafficCollision = true;
	public bool usePinatas;

	public float cameraHeightTrackingRatio = 1.0f;
	public int removeBlocksNearOptimalJumps = 0;
    public float postPhysicsJumpHeightScaler = 1.0f;
    public float fullGrid_CollectionGraceTime = 0.0f;
    public float landing_CollectionGraceTime = 1.0f;
	public bool allowStrafeToWakeWithoutHoldingButton=false;
	public int numRenderedWaterChunks = -1;

	public float puzzleBlockFallDuration = 0.1f;
	public float transitionBlockFlightTime = 0.35f;
	public bool calculateAntiJumpsAndAntiTraffic;
	public bool gamepadRightStickSteering = true;
	public bool autoStartLaunchTricksForHeldButtons = true;
	public bool useTrackNodeSizeScalers = false;
	public bool preventAutomaticOverfillClear;
	public bool allowTemporaryMusicMuteOnFail;
	public bool allowWrongShieldToBlock;

	int characterID;
	private static CharacterManager instance;
	private CHARACTER character;

	/// <summary>
	/// The new object is not kept here: its constructor stores itself in instance, which this
	/// getter then returns.
	/// </summary>
	public static CharacterManager Instance{
		get{
			if (instance == null){
				new CharacterManager();
			}
			return instance;
		}
	}


	public CharacterManager()
	{
		// A second construction logs an error and returns before Reset, so that object keeps only
		// its field initializers and is never returned by Instance.
		if (instance != null){
			Logger.LogError("CharacterManager.cs DOH: tried to create a second singleton");
			return;
		}

		// Reset runs before instance is set; anything it called that read Instance would construct
		// a second object.
		OneTimeInit();

		instance = this;
	}

	void OneTimeInit()
	{
		Reset();
	}

	void Reset()
	{
		_gravity = -0.45f;
		trickTimeScalers = new float[4];
		trickTimeScalers[0] = 1.0f;
		trickTimeScalers[1] = 1.0f;
		trickTimeScalers[2] = 1.0f;
		trickTimeScalers[3] = 1.0f;
	} 

	/// <summary>
	/// A tutorial flag forces markers off whatever useJumpMarkers holds.
	/// </summary>
	public bool GetIsUsingJumpMarkers()
	{
		if (TutorialPopups.forceJumpMarkersOff)
			return false;

		return useJumpMarkers;
	}

	//not all of these Characters are implemented for gameplay. These are just our plans for the future
	public enum CHARACTER
	{
		NA,
		Newbie,
		Newbie2,
		Newbie3,
		Wakeboarder,
		Wakeboarder2,
		Wakeboarder3,
		Vegas,
		Flood,
		AntiEraser,
		PowerupScooper,
		Spotter,
		Cloner,
		SideScroller,
		DV,
		FastFlipper,
		Pusher,
		Eraser,
		SafetyDancer
	};

	public enum GREYBLOCKMODE
	{
		stayingrid,
		stayingrid_permanent,
		deletesingle,
		deletecolumn,
		deleteall,
		none
	} ;


	public CHARACTER GetCharacter()
	{
		return character;
	}

    public int GetCharacterID()
	{
		return characterID;
	}
		
	/// <summary>
	/// Takes no character argument and always applies the same rule set, so calling it again
	/// returns every listed field to these values. Several fields are written twice and the later
	/// write wins; for example, clearGridOnLanding ends true and useJumpMarkers ends false. Some
	/// results differ from the field defaults: safeTricksOnly and autoFinishMouseJumpStrafes become
	/// false, while forceClear and useTraffic become true.
	/// </summary>
	public void SetCharacter()
	{
		gamepadRightStickSteering = true;
		allowTemporaryMusicMuteOnFail = false;
		allowWrongShieldToBlock = false;

		trickDurations = new float[] {1.0f, 2.0f, 3.0f, 5.0f};
		trickPoints = new float[] {400, 1000, 3000, 10000};
		trickEnabled = new bool[] {true, true, true, true};

		autoStartLaunchTricksForHeldButtons = true;

		preventAutomaticOverfillClear = false;
		useTrackNodeSizeScalers = false;

		minMatchSizes = null;
		calculateAntiJumpsAndAntiTraffic = false;

		trafficCompression = 0.65f;

		minMatchSize = 3;
		greyBlockType = 5;
		trackColorBlockType = 6;
		trackColorInverted_BlockType = 7;

		allowSkinToChangeBlockColors_IfItHasEnoughColors = true;
		useLiveRivalScoreboard = true;

		minStrafeSpeedForWakeJump = -1.0f;
		puzzleBlockFallDuration = 0.1f;  //this needs to be below this or you get check letting you fall through flat ground sometimes
		transitionBlockFlightTime = 0.35f;

		allowStrafeToWakeWithoutHoldingButton = false;
		useAirBlocks = false;
		blocksInLanes = true;
		useAutomaticTrafficCollision = true;
		useRamps = false;
		gravity = -0.45f;
		canPush = false;
		colorCount = 1;
		greyPercent = 0.3f;
		greyRandomDistribution = false;
		puzzleRows = 7;
		puzzleCols = 3;
		minimumMultiplier = 0;
		safeTricksOnly = false;
		sideScroller = false;

		launchTrickMultiplier = 1.0f;
		maxNumTricksPerJump = 99;

		// Overwritten to true near the end of this method.
		clearGridOnLanding = false;
		onOverflow_CollectOnlyOneColumn = false;

		autoFinishGamepadJumpStrafes = true;
		autoFinishMouseJumpStrafes = false;

//the following three items can be used to mess with how content displays - its used in descending order, and you get one
		useSkis = false;
		trickTimeScalers[0] = 1.0f;
		trickTimeScalers[1] = 1.0f;
		trickTimeScalers[2] = 1.0f;
		trickTimeScalers[3] = 1.0f;
		matchCollectionPointsMultiplier = 1.0f;

		greyBlockMode = GREYBLOCKMODE.deletesingle;
		noGreysHit_MultiplierToFinalScore = 1.0f;
		useJumpMarkers = false;
		secondsToBlockSquattingAfterLanding = 0;
		usePuzzleGrid = true;
		forceEasyTraffic = false;
		canJump = true;
		caterpillars = false;
		forceClear = true;
		fixGreysAtLandingZone = false;
		airStrafing = false;

		cameraIgnoreSlope = false;
		useXInARowText = false;

		startingscore = 0;
		pointspergrey = 0;
		pointspercolor = 0;

		matchCollectionTime = 1.5f;
		canScoop = false;
		jumpOptimizationFudge_Scaler = 1.0f;
		canClone = false;
		multiLane = false;
		useRamps = false;
		// Turns traffic on, which lets the rail renderer build its mesh at gameplay start.
		useTraffic = true;
		useJumpMarkers = false;
		safeTricksOnly = false;

		Game.Instance.UnlockAllTricks();    //this is important for free roam practice

		greyBlockMode = GREYBLOCKMODE.deletesingle;
		clearGridOnLanding = true;
		useSkis = false;
		secondsToBlockSquattingAfterLanding = 0;
	}

	public bool canClone;

	public bool sideScroller;

}
