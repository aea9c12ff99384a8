/*
 * Positions and aims the player camera each frame from ManualLateUpdateCalledFromBoatCS, which
 * outside code calls. The component stays disabled until the GameplayStart message arrives.
 * Messenger callbacks set shared state that the per-frame method reads, such as the last landing
 * time, the visible perspective and the FOV mode. Each frame it picks first or third person and
 * eases thirdPersonBias between them. It then runs the intro fly-in through externalCamBias,
 * derives a cam bias from the current ring, sets field of view and strafe pan, writes a local pose
 * and rotates the highway-following parent. Last, it copies the pose to the two UniskyCamera
 * objects and broadcasts CameraTransformUpdated.
 */
using UnityEngine;

public class CameraTricky : MonoBehaviour
{
	public Surfer surfer;
	public SurferTricks surferTricks; // To account for trick cam closed offset
	public int followedPlayerNum;
	public GameObject root;

	/// <summary>
	/// Indexed directly elsewhere: index 2 becomes closeCam, and the FOV code writes indices 0 to
	/// 3, so at least four entries are needed.
	/// </summary>
	public Camera[] cameras;
	public float closeHeight = -0.7f;
	public float farHeight = 3f;
	public float closeZ = -2f;
	public float farZ = -6f;
	public float closeExtraTilt;
	public float farExtraTilt = 33f;
	public float closePanScaler = -4f;
	public float farPanScaler = -5f;
	public float wideStrafeAmount = 0.35f;
	public float wideStrafeDistJump = 9f; // Distance to swing the cam towards the player when you jump
	public bool forceCamBias;
	public bool forcedCamBiasIsClose;
	// used for tweaking debug camera
	public bool useDebugPositionAndRotation;
	public Vector3 debugLocalPosition;
	public Vector3 debugLocalRotation;
	// for the cool wideangle zoom thingy
	public Vector3 extremeDistantPosition;
	public Vector3 extremeDistantRotation;
	public float externalCamTransitionSpeed = 2f;

	public bool useWideStrafeCam;
	public bool useThirdPersonForJumps;
	public float sideExtraPan = 30f;	//The amount the free look camera should slightly pan when you strafe
	public float sideExtraPanSpeed = 3f; //How fast the free look rotation should change when you strafe


	public Transform armTransform;
	public MeshRenderer[] egoArmRenderers;
	public float trickOffsetTransitionSpeed = 2f;

	public RenderTexture visualizerModeRenderTexture;


	public Vector3 trickPosOffset;
	public Vector3 trickRotOffset;

    public UniskyCamera uniCam1;
    public UniskyCamera uniCam2;
    public LegMover legMover;
    private AttachToHighway_NoRotation highwayParent;

	private float jumpLean = 99999f;		// To check if the player is bending the wide strafe cam forward on jump.
	private float wideStrafeSnapSpeed = 1f; // How fast you snap to your desired cam position
	/// <summary>
	/// Bias between the far and close third-person poses: 0 means far, 1 means close. It is copied
	/// from currentCamBias unless forceCamBias pins it.
	/// </summary>
	private float camBias;
	private float wideStrafe;
	private float wideRoll;
	private float wideHeightBoost;

	private bool cameraIsExternal = true;
	/// <summary>
	/// Drives the intro blend. 1 is the extreme distant pose, 0.5 is the close-up debug pose and 0
	/// is the normal gameplay pose.
	/// </summary>
	private float externalCamBias = 1f;
	private float desiredExternalCamBias = 1f;
	private float staticFOV = 90f;
	private bool bTricky;
	private bool isElite;
	private bool bMulti;

	private bool preferFirstPersonOnGround = true;

	private Vector3 freeLookAngles;
	private bool lastFrame_wasJumping;
	private float extraFreelookPan;
	private float extraFreelookTilt;
	private float jumpSnapHeightOffset;
	private bool bExtremeSteep;

	private float timeSinceLastLanding = 999999f;

	private bool hasRolled;
	private float armZ;
	private float originalArmZ;
	private bool moveFlyinCam;
	private float flyinCamTicker;
	private float firstExternalTransitionTimer;
	private bool prevIsCamExternal;

	private string rstickH;
	private string rstickV;

	// should we let fov update everyframe?
	private bool dynamicFOV;
	private Camera closeCam;
	private bool closeCamWasEnabledAtStart;
	/// <summary>
	/// Has the same name as Component.transform. Awake fills it, and code in this class uses this
	/// cached copy.
	/// </summary>
	private Transform transform;

	private float songLength;
	/// <summary>
	/// Smoothed copy of camBias. It sets where the third-person pose sits between the far and the
	/// close offsets.
	/// </summary>
	[HideInInspector]	public float biasSmooth;
	private float currentCamBias = 1f;
	private float currentCamBiasLowDynamic = 1f;
	public float maxDynamicCamBias = 1f;
	public float minDynamicCamBias;
	public float extraDynamicCameraSpeed = 22f;
	private bool finishedIntoFlyin;
	private float camStateUpdateTicker;
	public static bool strafeVRCam = false;
	private float minPhysicalTilt = 0f;
	private float maxPhysicalTilt = 1f;
	private bool hasCalculatedMinMaxTilt;
    /// <summary>
    /// 0 is fully first person and 1 is fully third person. It eases between them instead of
    /// switching at once.
    /// </summary>
    private float thirdPersonBias = 1f;
    /// <summary>
    /// Elapsed part of the current first/third-person zoom, held between 0 and 1.
    /// </summary>
    private float secondsZoomFirstThird_Ticker = 0f;
    /// <summary>
    /// Height the camera is held at while camStaticZone is active, so small track height changes
    /// don't move the view.
    /// </summary>
    private float viewerY;
    private bool usingOrbitCam;
    private OrbitCam myOrbitCam;

    private float secondsZoomOutToThird = 1f;
    private float secondsZoomInToFirst = 1f;
    private float prev_DesiredThirdPersonBias = 1f;
    private bool prevShownPerspectiveIsThird = true;


    public float editorFOV = 90f;

	public Vector3 VR_FixedOffset = new Vector3 (0f, 1.5f, -9f);
	public Vector3 VR_FixedOffset_NonMotionControllers = new Vector3 (0f, 2.88f, -6.32f);

    // Use this for initialization
    void Awake ()
	{
		// GameplayStart sets this back to true, so the component is idle until then.
		enabled = false; // until game starts
		transform = gameObject.transform;

		freeLookAngles = new Vector3( 0.0f, 0.0f, 0.0f );
		
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger.AddListener("GameplayEnd", OnGameplayEnd);

		Messenger<bool>.AddListener ("CameraIsNowExternal", OnCameraIsNowExternal);

		Messenger<bool>.AddListener ("UpdateDynamicFOV", OnUpdateDynamicFOV);
		Messenger<float>.AddListener ("UpdateStaticFOV", OnUpdateStaticFOV);

		Messenger<float>.AddListener("PlayerJumped", OnPlayerJumped);
		Messenger<int, float>.AddListener ("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
		Messenger.AddListener ("PlayerCrashLanded", OnPlayerCrashLanded);

	}

	/// <summary>
	/// Start runs after every Awake, so Game.Instance can be called here to report the initial
	/// external state.
	/// </summary>
	void Start ()
	{
		// manually set camera state at start, since awake would always be external
		Game.Instance.SetIsCameraExternal( cameraIsExternal );

		EnableEgoArmRenders (false);
		desiredExternalCamBias = 1f;

		if ( Game.Instance.visMode != Game.VisualizerModes.Breaker )
		{
			// debug pos
			debugLocalPosition.z = -33f;
		}

		if ( CharacterManager.Instance.sideScroller )
		{
			trickPosOffset.x = 640f;
			trickRotOffset.y = -77f;
		}

		// The close camera stays off until the intro fly-in finishes, which restores the enabled
		// state it had here.
		closeCam = cameras[2];
		closeCamWasEnabledAtStart = closeCam.enabled;
		closeCam.enabled =  false;

    }

	/// <summary>
	/// Removes exactly the listeners that Awake added. OnGameplayEnd disables the component, so
	/// this runs when gameplay ends.
	/// </summary>
	void OnDisable()
	{
		Messenger.RemoveListener( "GameplayStart", OnGameplayStart );
		Messenger.RemoveListener( "GameplayEnd", OnGameplayEnd );
		Messenger<bool>.RemoveListener ("CameraIsNowExternal", OnCameraIsNowExternal);
		Messenger<bool>.RemoveListener ("UpdateDynamicFOV", OnUpdateDynamicFOV);
		Messenger<float>.RemoveListener ("UpdateStaticFOV", OnUpdateStaticFOV);
		Messenger<float>.RemoveListener ("PlayerJumped", OnPlayerJumped);
		Messenger<int, float>.RemoveListener ("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
		Messenger.RemoveListener ("PlayerCrashLanded", OnPlayerCrashLanded);
	}

	void OnPlayerJumped(float airTime)
	{
	}
	/// <summary>
	/// Resetting timeSinceLastLanding keeps the camera in third person for 0.2 seconds after
	/// touchdown, because the per-frame method checks that window.
	/// </summary>
	void OnPlayerLanded(float airTime)
	{
		timeSinceLastLanding = 0;
		if ( airTime > 2)
		{
			jumpSnapHeightOffset = 0;
		}
	}
	void OnPlayerLandedFromDistance(int i, float f)
	{
		OnPlayerLanded( f );
	}
	void OnPlayerCrashLanded()
	{
		// A crash landing counts as zero air time, so it restarts the landing window but never
		// clears jumpSnapHeightOffset.
		OnPlayerLanded( 0 );
	}

	public bool GetIsFirstPerson()
	{
		return !cameraIsExternal;
	}
	private void OnUpdateDynamicFOV( bool fov )
	{
		dynamicFOV = fov;
	}
	private void OnUpdateStaticFOV( float fov )
	{
		dynamicFOV = false;
		SkinManager.fov = fov;
	}

	/// <summary>
	/// Arms and legs stay hidden until the intro fly-in has finished, whatever the caller asks.
	/// </summary>
	private void EnableEgoArmRenders( bool bEnable )
	{
		if ( !finishedIntoFlyin )
		{
			bEnable = false;
		}

		for ( int i = 0; i < egoArmRenderers.Length; i++ )
		{
			egoArmRenderers[i].enabled = bEnable;
		}

		legMover.ShowLegs( bEnable );

	}
	/// <summary>
	/// The skin's camera type overrides the request: firstperson forces internal and third forces
	/// external. Ego arms are shown only when the result is internal and the type isn't third.
	/// </summary>
	private void OnCameraIsNowExternal( bool cameraIsExternalNew )
	{

		{
			if ( SkinManager.camType == SkinManager.CAMTYPE.firstperson )
			{
				cameraIsExternalNew = false;
			}
			if ( SkinManager.camType == SkinManager.CAMTYPE.third )
			{
				cameraIsExternalNew = true;
			}
			if ( SkinManager.camType != SkinManager.CAMTYPE.third )
			{
				if ( cameraIsExternalNew == true )
					EnableEgoArmRenders( false );
				else
					EnableEgoArmRenders( true );
			}


		}
		cameraIsExternal = cameraIsExternalNew;
	}



	private void DisableThisTree()
	{
		// Still disabled here, so OnDisable won't run on destroy; remove the listeners now.
		OnDisable();
		Destroy(root);
	}


	/// <summary>
	/// Reads the song, league and player count, then sets up the viewports: player 1 gets the left
	/// half and player 2 the right half in multiplayer, and a single player gets the full screen. A
	/// single-player rig that follows a player other than 1 destroys its root instead of enabling
	/// itself.
	/// </summary>
	private void OnGameplayStart()
	{
		songLength = Music.Instance.GetCurrentSong().DurationSeconds;

		originalArmZ = armTransform.localPosition.z;

		bExtremeSteep = true;

		bTricky = Game.Instance.mode == Game.Modes.Arcade || Game.Instance.mode == Game.Modes.Visualizer;
		bMulti = Game.Instance.playerCount > 1;
		isElite = Game.Instance.GetLeague() == Game.Leagues.Elite;

		if ( bMulti )
		{
			for ( int i = 0; i < cameras.Length; i++ )
			{
				if ( followedPlayerNum == 1 )
				{
					if ( cameras[i] != null )
						cameras[i].rect = new Rect( 0,0,0.5f,1 );
				}
				else if ( followedPlayerNum == 2 )
				{
					if ( cameras[i] != null )
						cameras[i].rect = new Rect( 0.5f,0,0.5f,1 );
				}
			}
		}
		else 
		{

			for ( int i = 0; i < cameras.Length; i++ )
			{
				if ( cameras[i] != null )
					cameras[i].rect = new Rect( 0,0,1,1 );
			}
		}

		// otherwise we want to disable camera.
		if ( followedPlayerNum == 1 || bMulti )
		{
			enabled = true;
		}
		else
		{
			DisableThisTree();
		}
		// Assumes the camera has a parent. A parent without AttachToHighway_NoRotation leaves
		// highwayParent null, and the highway steps below are then skipped.
		highwayParent = transform.parent.gameObject.GetComponent<AttachToHighway_NoRotation>();

		SetSnapSpeedToFast();

		for ( int i = 0; i < cameras.Length; i++ )
		{
			if ( Game.Instance.renderGameCamerasToTexture )
			{
				cameras[i].targetTexture = visualizerModeRenderTexture;
			}

			if ( SkinManager.useOrthographicCameras )
			{
				cameras[i].orthographic = true;
			}

		}

	}

	private void SetSnapSpeedToSlow()
	{
		wideStrafeSnapSpeed = 4.0f;
	}

	private void SetSnapSpeedToFast()
	{
		wideStrafeSnapSpeed = 9.0f;
	}

	void OnGameplayEnd()
	{
		enabled = false;
	}


	void GetFreeLookAngles()
	{
	}


	public float GetCamBias()
	{
		return camBias;
	}
	public float GetCurrentCamBias()
	{
		return currentCamBiasLowDynamic;
	}

	/// <summary>
	/// Every step reads and updates state from earlier frames, so the order below matters. Example:
	/// the first/third-person bias must be set before the highway offset and pose blends use it.
	/// </summary>
	public void ManualLateUpdateCalledFromBoatCS()
	{
		{
			{
				{
					// Capped at 0.066 seconds, about 15 frames per second, so a long frame can't
					// overshoot the smoothing. Several steps below still use the raw
					// Time.deltaTime.
					float deltaTime = Mathf.Min( 0.066f, Time.deltaTime );

   
						// The scroll wheel only changes the ground preference while the player
						// isn't in the air.
						if ( (surfer.isJumping == false) )
						{
							float scrollWheel = Input.GetAxis("Mouse ScrollWheel");
							if ( scrollWheel > 0f ) // forward
							{
								preferFirstPersonOnGround = true;
							}
							else if ( scrollWheel < 0f ) // backwards
							{
								preferFirstPersonOnGround = false;
							}

						}


					// This is the TRUE value of whether we should be in first or third person.
					bool shouldBeThird = !preferFirstPersonOnGround || SkinManager.camType == SkinManager.CAMTYPE.third ||
						surfer.isCrashed || surferTricks.trickID > 0 ||
						(surferTricks.GetIsTrickCharging() && !CharacterManager.Instance.canPush);

					// Jumps and the first 0.2 seconds after a landing force third person.
					if ( surfer.isJumping || ( timeSinceLastLanding < 0.2f ) )
					{
						
						shouldBeThird = true;
					}

					// A firstperson camera type overrides jumps, crashes and tricks. Only the
					// unfinished intro below overrides it.
					if ( SkinManager.camType == SkinManager.CAMTYPE.firstperson )
					{
						shouldBeThird = false;
					}

					if ( !finishedIntoFlyin )
					{
						shouldBeThird = true;
					}


					timeSinceLastLanding += Time.deltaTime;

					bool bUsingThirdPersonNear = true;

					float desiredThirdPersonBias = shouldBeThird ? 1f : 0f;
					// If the target perspective flips mid-zoom, the ticker is mirrored, for
					// example 0.3 becomes 0.7. The reverse ease then starts near the current bias
					// instead of jumping.
					if ( desiredThirdPersonBias != prev_DesiredThirdPersonBias )
					{
						secondsZoomFirstThird_Ticker = 1f - secondsZoomFirstThird_Ticker;
					}
						
					if ( desiredThirdPersonBias > 0.5f )
					{
						// The bias snaps to 1 above 0.95 and to 0 below 0.05. The ease therefore
						// ends exactly at 0 or 1, and the view counts as first person only once
						// the bias reaches 0.
						thirdPersonBias = EZAnimation.expOut( secondsZoomFirstThird_Ticker, 0f, 1f, secondsZoomOutToThird );
						if ( thirdPersonBias > 0.95f ) thirdPersonBias = 1;

					}
					else
					{
						thirdPersonBias = EZAnimation.expIn(  secondsZoomFirstThird_Ticker, 1f, -1f, secondsZoomInToFirst );
						if ( thirdPersonBias < 0.05f ) thirdPersonBias = 0;

					}
						
					bUsingThirdPersonNear = thirdPersonBias > 0;


					secondsZoomFirstThird_Ticker += Time.deltaTime;
					secondsZoomFirstThird_Ticker = Mathf.Clamp01( secondsZoomFirstThird_Ticker );

					prev_DesiredThirdPersonBias = desiredThirdPersonBias;


					// The external state is reported to Game only on frames where the shown
					// perspective changes.
					if ( prevShownPerspectiveIsThird != bUsingThirdPersonNear )
					{
						Game.Instance.SetIsCameraExternal( bUsingThirdPersonNear );
					}
					prevShownPerspectiveIsThird = bUsingThirdPersonNear;



					if ( highwayParent != null )
					{
						// A mod-forced camera that isn't attached to the track stops the highway
						// follower and pins the parent at the world origin.
						if ( SkinManager.useModForcedCamera )
						{
							if ( !SkinManager.attachCameraToTrack )
							{
								highwayParent.enabled = false;
								highwayParent.gameObject.transform.position = Vector3.zero;
								if ( SkinManager.useModForcedCameraParentRot )
								{
									highwayParent.gameObject.transform.rotation = Quaternion.Euler( SkinManager.modForcedParentRot );
								}
								else
								{
									highwayParent.gameObject.transform.rotation = Quaternion.identity;
								}
							}
							else
							{
								highwayParent.ringOffset = SkinManager.cameraTrackOffset;
							}

						}
						else
						{
							// The ring offset runs from 0 in first person to -1 in full third
							// person.
							highwayParent.ringOffset = 0 - thirdPersonBias;
						}

					}

					// The fly-in starts once 3 seconds of capped frame time have passed. In
					// non-Elite leagues the else branch then repeats the request every frame.
					if ( firstExternalTransitionTimer < 3.0f )
					{
						firstExternalTransitionTimer += deltaTime;
						if ( firstExternalTransitionTimer >= 3.0f )
						{
							desiredExternalCamBias = 0.0f;
							moveFlyinCam = true;
						}
					}
					else if ( Game.Instance.GetLeague() != Game.Leagues.Elite )
					{
						desiredExternalCamBias = 0.0f;
						moveFlyinCam = true;
					}

					if ( moveFlyinCam && !finishedIntoFlyin )
					{
						// Over 2.5 seconds externalCamBias eases from 1 to 0. When that ends, the
						// intro is marked done, the debug z offset is cleared and the close camera
						// gets back its enabled state from Start.
						float totalFlyinTime = 2.5f;
						flyinCamTicker += Time.deltaTime;
						if ( flyinCamTicker > totalFlyinTime )
						{
							finishedIntoFlyin = true;
							Messenger.Broadcast( "IntroFlyinComplete", MessengerMode.DONT_REQUIRE_LISTENER );
							externalCamBias = 0;
							debugLocalPosition.z = 0;
							closeCam.enabled = closeCamWasEnabledAtStart;
							closeCam.transform.localPosition = new Vector3( 0f, 0f, 0f );
						}
						else
						{
							externalCamBias = Ease.easeInOutQuint( 1f, 0f, flyinCamTicker / totalFlyinTime );
						}
					}
					else
					{
						// Approaches the target by a share of the gap each frame. At speed 2 and
						// 60 frames per second, about 3.3% of the gap closes per frame.
						externalCamBias = externalCamBias + (Time.deltaTime *  externalCamTransitionSpeed *  (desiredExternalCamBias - externalCamBias));
					}

					// With the intro fly-in turned off, the pose snaps straight to gameplay. The
					// ticker above still runs, so finishedIntoFlyin is set when it runs out.
					if ( !SkinManager.showIntroFlyin && !finishedIntoFlyin )
					{
						externalCamBias = 0;
						if ( closeCam != null )
						{
							closeCam.enabled = closeCamWasEnabledAtStart;
							closeCam.transform.localPosition = new Vector3( 0f, 0f, 0f );
						}
					}

					SongSync.HighwayPosition myPlayhead = SongSync.Playhead;
					TrackServer.Node[] nodes = Highway.Instance.rings;

					freeLookAngles.y = 0;
					freeLookAngles.x = 0;
					GetFreeLookAngles();

					// Runs once. It finds the lowest and highest physical tilt over the rings
					// between -90 and 90 degrees, skipping the first 102 rings and the last 10. If
					// no ring qualifies, the values stay at 99 and -99.
					if ( Game.Instance.gameIsRunning && !hasCalculatedMinMaxTilt )
					{

						minPhysicalTilt = 99;
						maxPhysicalTilt = -99;

						int numRingss = nodes.Length;
						for ( int i = 0; i < Highway.Instance.rings.Length; i++ )
						{
							float currentTilt = Highway.Instance.rings[i].physicalTilt;

							if ( currentTilt > -90 && currentTilt < 90 )
							{ 
								if ( i < numRingss - 10 && i > 101 )
								{
									minPhysicalTilt = Mathf.Min( currentTilt, minPhysicalTilt );
									maxPhysicalTilt = Mathf.Max( currentTilt, maxPhysicalTilt );
								}
							}
						}

						hasCalculatedMinMaxTilt = true;
					}



					// Calculate variables for wide strafe:
					float extraT = 0;
					// Averages the track angles from 7 rings behind the playhead to 11 rings
					// ahead. The parent rotation later follows this average.
					Vector3 avgAngles = Highway.Instance.GetAverageAngles( myPlayhead.ringPos - 7, myPlayhead.ringPos + 11);

					extraT = Highway.Instance.rings[myPlayhead.iCurrentRing].intensityNormalized;

					if ( SkinManager.useExtraDynamicCamera )
					{
						// Normalizes the ring's tilt into the track's range, then clamps it.
						// Example: with a minimum of -10, a maximum of 30 and a tilt of 10, the
						// result is 0.5.
						extraT = ( Highway.Instance.rings[myPlayhead.iCurrentRing].physicalTilt - minPhysicalTilt ) /
						( maxPhysicalTilt - minPhysicalTilt );
						extraT = Mathf.Min( maxDynamicCamBias, Mathf.Max( extraT, minDynamicCamBias ) );

						currentCamBias += deltaTime * extraDynamicCameraSpeed * (extraT - currentCamBias);
						currentCamBias = Mathf.Clamp01( currentCamBias );


						// low intensity ALSO feeds into the roll, so as not to cause motion sickness
						float normalIntensity = Highway.Instance.rings[myPlayhead.iCurrentRing].intensityNormalized;
						currentCamBiasLowDynamic += deltaTime * 22.0f * (normalIntensity - currentCamBiasLowDynamic);

					}
					else
					{
						// Without the dynamic camera, the bias follows ring intensity at rate 22
						// with no clamp, and the roll bias equals it.
						extraT = Highway.Instance.rings[myPlayhead.iCurrentRing].intensityNormalized;

						currentCamBias += deltaTime * 22.0f * (extraT - currentCamBias);

						currentCamBiasLowDynamic = currentCamBias;
					}
						
					if ( surfer.isJumping )
					{
						extraT = 0;
					}
				
					// && binds tighter than ||. The bias therefore follows the track in Visualizer
					// Main mode or whenever forceCamBias is off.
					if ( Game.Instance.mode == Game.Modes.Visualizer && Game.Instance.visMode == Game.VisualizerModes.Main || forceCamBias  == false )
					{
						camBias = currentCamBias;
					}
					else if ( forcedCamBiasIsClose )
					{
						camBias = 1.0f;
					}
					else
					{
						camBias = 0.0f;
					}

					float temp = currentCamBias;

					// With dynamic FOV, a bias of 0 gives 70 degrees and a bias of 1 gives 120
					// degrees. The close camera, index 2, only spans 80 to 95 degrees.
					if ( dynamicFOV )
					{
						cameras[0].fieldOfView = 70f + 50f * temp;
						cameras[1].fieldOfView = 70f + 50f * temp;
						cameras[2].fieldOfView = 80f + 15f * temp;
						cameras[3].fieldOfView = 70f + 50f * temp;
					}
					else
					{
						cameras[0].fieldOfView = SkinManager.fov;
						cameras[1].fieldOfView = SkinManager.fov;
						cameras[2].fieldOfView = SkinManager.fov;
						cameras[3].fieldOfView = SkinManager.fov;
					}

					float desiredWideStrafe = 0;

					float desiredLean = surfer.GetDesiredLean();
					float strafePower = 9;

					float movementForce = surfer.GetMaxStrafe() - 1f;
					float strafeSnapSpeed = 6;

					if (surfer.isJumping )
					{
						// 99999 marks "no lean captured yet", so the lean is sampled once at
						// takeoff and reset on the ground.
						if ( jumpLean > 9999 )
						{
							jumpLean = surfer.GetLean();
						}

						int indexOfRing = surfer.GetLandingRing();
						float tempDiffInSecondsToLandingRing = nodes[indexOfRing].seconds - nodes[myPlayhead.iCurrentRing].seconds;

						// The camera doesn't swing when jump swings are off or when the landing
						// ring is less than a second away. Otherwise it swings against the takeoff
						// lean.
						if ( useThirdPersonForJumps == false || tempDiffInSecondsToLandingRing < 1 )
						{
							desiredWideStrafe = 0;

						}
						else if ( jumpLean > 0 )
						{
							desiredWideStrafe = -wideStrafeDistJump;
						}
						else // (jumpLean <= 0) 
						{
							desiredWideStrafe = wideStrafeDistJump;
						}

					}
					else
					{
						jumpLean = 99999;
						// On the ground the swing is wideStrafeAmount times lean times 9. Example:
						// 0.35 times 1 times 9 gives 3.15.
						desiredWideStrafe = useWideStrafeCam ? wideStrafeAmount * (desiredLean * strafePower) : 0;
					}

			
					// Uses 9 after gameplay start but slows to 2 while the player is in the air.
					strafeSnapSpeed = wideStrafeSnapSpeed;

					if ( surfer.isJumping )
					{
						strafeSnapSpeed = 2;
					}
					wideStrafe += Time.deltaTime * strafeSnapSpeed * (desiredWideStrafe - wideStrafe);

				
					float desiredWideRoll = 0;
					float desiredWideHeightBoost = 0;

					movementForce = 2.5f;

					if ( !surfer.isJumping && !surferTricks.GetIsTrickCharging() )
					{
						// A cosmetic strafe past plus or minus 2.5 pans the view by sideExtraPan
						// in the opposite direction. This doesn't apply while jumping or charging
						// a trick.
						if ( (surfer.strafeCosmetic >= movementForce || surfer.strafeCosmetic <= -movementForce))
						{
							if ( surfer.strafeCosmetic >= movementForce )
							{
								desiredWideRoll = -sideExtraPan;
							}
							else if ( surfer.strafeCosmetic <= -movementForce )
							{
								desiredWideRoll = sideExtraPan;
							}

						}

					}

					extraFreelookPan = extraFreelookPan + (Time.deltaTime *  sideExtraPanSpeed *  (desiredWideRoll - extraFreelookPan));
					freeLookAngles.y += extraFreelookPan;
					
					// The target here is always 0, so any extra tilt eases back to zero at rate 2.
					extraFreelookTilt = extraFreelookTilt + (Time.deltaTime *  2.0f *  (desiredWideHeightBoost - extraFreelookTilt));
					freeLookAngles.x += extraFreelookTilt;


					// On the landing frame the arm is pushed to z 0.9. Further down it slides back
					// to its original z at 0.99 per second.
					if ( lastFrame_wasJumping != surfer.isJumping )
					{
						if ( surfer.isJumping == false )
						{
							armZ = 0.9f;
						}
					}


					if ( highwayParent != null )
					{
						// With a mod-forced camera the parent is raised by the jump height only
						// while jumping. Otherwise it is always raised by surfer.jumpHeight.
						if ( SkinManager.attachCameraToTrack )
						{
							if ( SkinManager.useModForcedCamera )
							{
								if ( surfer.isJumping )
								{
									Vector3 prevInitPos = highwayParent.transform.position;
									prevInitPos.y += surfer.jumpHeight;
									highwayParent.transform.position = prevInitPos;
								}
							}
							else
							{

								Vector3 prevInitPos = highwayParent.transform.position;
								prevInitPos.y += surfer.jumpHeight;
								highwayParent.transform.position = prevInitPos;
							}
						}

					}


					float temp2 = 0;
					// Sets how far the camera follows the cosmetic strafe, blended from the
					// first-person factor to the third-person one. If the character can jump, it
					// follows fully.
					float strafeFixLerpFactor = Mathf.Lerp( SkinManager.firstStrafeFactor, SkinManager.thirdPersonNearStrafeFactor, thirdPersonBias );

					if ( CharacterManager.Instance.canJump )
					{
						strafeFixLerpFactor = 1f;
					}
					Vector3 firstPersonPos = new Vector3( SkinManager.firstPersonPos.x + strafeFixLerpFactor * surfer.strafeCosmetic, SkinManager.firstPersonPos.y + temp2, SkinManager.firstPersonPos.z );
					Vector3 thirdPersonNearPos = new Vector3( SkinManager.ThirdPersonNearPos.x + strafeFixLerpFactor * surfer.strafeCosmetic, SkinManager.ThirdPersonNearPos.y, SkinManager.ThirdPersonNearPos.z );

					Vector3 camPosOffsetCLOSED = Vector3.Lerp( firstPersonPos, thirdPersonNearPos, thirdPersonBias );

					Vector3 firstPersonRot = SkinManager.firstPersonRot;

					Vector3 thirdPersonNearRot = SkinManager.ThirdPersonNearRot;

					Vector3 camRotOffsetCLOSED = Vector3.Lerp( firstPersonRot, thirdPersonNearRot, thirdPersonBias );

					float strafeFixLerpFactor2 = Mathf.Lerp( SkinManager.firstStrafeFactor, SkinManager.thirdPersonFarStrafeFactor, thirdPersonBias );
					Vector3 thirdPersonFarPos = new Vector3( SkinManager.ThirdPersonFarPos.x + strafeFixLerpFactor2 * surfer.strafeCosmetic, SkinManager.ThirdPersonFarPos.y, SkinManager.ThirdPersonFarPos.z );
					Vector3 camRotOffsetFAR = SkinManager.ThirdPersonFarRot;

					// Visualizer Main mode replaces the far and close positions with fixed
					// vectors.
					if ( Game.Instance.mode == Game.Modes.Visualizer && Game.Instance.visMode == Game.VisualizerModes.Main )
					{
						thirdPersonFarPos = new Vector3( 0f, 55.224f, -18f );
						camPosOffsetCLOSED = new Vector3( 0f, 14.43f, -3.626f );
					}

					Vector3 debugPos = debugLocalPosition;
					// The close-up pose shifts sideways by 1.5 times the jump height and up by the
					// jump height.
					debugPos.x += surfer.jumpHeight * 1.5f;

					Vector3 camCloseUp = debugPos + new Vector3(0, surfer.jumpHeight,0 );

					Quaternion closeUpRot = Quaternion.Euler( debugLocalRotation );
					Quaternion extremeDistantRot = Quaternion.Euler( extremeDistantRotation );

					biasSmooth += (camBias - biasSmooth) * deltaTime * SkinManager.smoothBiasSpeed;
					biasSmooth = Mathf.Clamp01( biasSmooth );

					// A mod-forced position wins. Otherwise first person uses the close offset,
					// and third person blends from the far offset (biasSmooth 0) to the close one
					// (biasSmooth 1).
					Vector3 tempPos = SkinManager.useModForcedCamera ? SkinManager.modForcedPos : (shouldBeThird == false ? camPosOffsetCLOSED : Vector3.Lerp( thirdPersonFarPos, camPosOffsetCLOSED, biasSmooth ) );
					// During a jump the roll climbs at 200 degrees per second to 55 degrees, about
					// 0.28 seconds, then falls back to 0 at the same rate. It resets on the
					// ground.
					if ( surfer.isJumping == false )
					{
						freeLookAngles.z = 0f;
						hasRolled = false;
					}
					else if ( hasRolled == false )
					{
						freeLookAngles.z += Time.deltaTime * 200f;
						if ( freeLookAngles.z >= 55f )
						{
							freeLookAngles.z = 55f;
							hasRolled = true;
						}
					}
					else if ( freeLookAngles.z > 0f )
					{
						freeLookAngles.z -= Time.deltaTime * 200f;
						if ( freeLookAngles.z < 0f )
						{
							freeLookAngles.z = 0f;
						}
					}
					// Breaker mode keeps the camera at the extreme distant pose.
					if ( Game.Instance.mode == Game.Modes.Visualizer && Game.Instance.visMode == Game.VisualizerModes.Breaker )
					{
						externalCamBias = 1f;
					}



					if ( CharacterManager.Instance.sideScroller )
					{
						avgAngles.x = 0f;
						avgAngles.y = 0f;
					}

					if ( CharacterManager.Instance.cameraIgnoreSlope )
					{
						avgAngles.y = 0f;
					}

					// The held height moves only when the parent drifts more than the zone away.
					// Example: with a zone of 2, a held height of 0 and a parent at 5, the held
					// height becomes 3 and the local y is -2.
					float camStaticZone = CharacterManager.Instance.camStaticZone;
					if ( camStaticZone > 0f && highwayParent != null )					
					{
						float currentY = highwayParent.transform.position.y;
						if ( currentY > viewerY )
						{
							viewerY = Mathf.Max( viewerY, currentY - camStaticZone );
						}
						else
						{
							viewerY = Mathf.Min( viewerY, currentY + camStaticZone );
						}
						camCloseUp.y = tempPos.y = viewerY - currentY;
					}

					Quaternion tempRotQuaternion = SkinManager.useModForcedCamera ? Quaternion.Euler( SkinManager.modForcedRot ) : (shouldBeThird == false ? Quaternion.Euler( camRotOffsetCLOSED ) : Quaternion.Euler( Vector3.Lerp( camRotOffsetFAR, camRotOffsetCLOSED, biasSmooth ) ) );
					// Two-stage blend. From 0 to 0.5, the gameplay pose moves to the close-up
					// pose. From 0.5 to 1, the close-up pose moves to the extreme distant one.
					// Example: 0.75 lands halfway between close-up and distant.
					if ( externalCamBias == 0f )
					{
						transform.localPosition = tempPos;
						transform.localRotation = tempRotQuaternion;
					}
					else if ( externalCamBias < 0.5 )
					{
						transform.localPosition = Vector3.Lerp( tempPos, camCloseUp, 2f * externalCamBias );
						transform.localRotation = Quaternion.Lerp( tempRotQuaternion, closeUpRot, 2f * externalCamBias );
					}
					else
					{
						transform.localPosition = Vector3.Lerp( camCloseUp, extremeDistantPosition, 2f * ( externalCamBias - 0.5f ) );
						transform.localRotation = Quaternion.Lerp( closeUpRot, extremeDistantRot, 2f * ( externalCamBias - 0.5f ) );
					}
					if ( highwayParent != null && SkinManager.attachCameraToTrack )
					{
						Quaternion initRotationStart = highwayParent.transform.rotation;

						if ( Game.Instance.visMode == Game.VisualizerModes.Breaker )
						{
							externalCamBias = 0;
						}
						if ( !SkinManager.useModForcedCameraParentRot )
						{
							// The Euler order is taken as y, x, z from the averaged angles. The
							// rotation blends from that toward the parent's current rotation by
							// externalCamBias.
							highwayParent.transform.rotation = Quaternion.Lerp( Quaternion.Euler( avgAngles.y, avgAngles.x, avgAngles.z ), initRotationStart, externalCamBias );
						}
						else
						{
							highwayParent.transform.rotation = Quaternion.Euler( SkinManager.modForcedParentRot );
						}


						if ( CharacterManager.Instance.cameraHeightTrackingRatio != 1f )
						{
							Vector3 myInitTargetPosition = highwayParent.transform.position;
							myInitTargetPosition.y *= CharacterManager.Instance.cameraHeightTrackingRatio;
							highwayParent.transform.position = myInitTargetPosition;
						}
					}
					lastFrame_wasJumping = surfer.isJumping;

					// Only runs while a landing push left the arm beyond its original depth. It
					// stops at the original value.
					if ( armZ > originalArmZ )
					{
						armZ -= Time.deltaTime * 0.99f;
						if ( armZ < originalArmZ )
						{
							armZ = originalArmZ;
						}
						Vector3 tempPosition = armTransform.localPosition;
						tempPosition.z = armZ;
						armTransform.localPosition = tempPosition;
					}

					// Both sky cameras copy the final pose, so this must come after all transform
					// writes.
					if ( uniCam1 != null && uniCam2 != null )
					{
						uniCam1.CopyTransform( transform );
						uniCam2.CopyTransform( transform );
					}

					// With the code editor open, holding the right mouse button hands control to
					// OrbitCam. Without the button, usingOrbitCam keeps its last value.
					if ( CodeEditor.editorOpen )
					{
						if ( Input.GetMouseButton(1) )
						{
							if ( myOrbitCam == null )
							{
								myOrbitCam = gameObject.GetComponent<OrbitCam>();
							}
							myOrbitCam.Update_Manual();

							usingOrbitCam = true;
						}
					}
					else
					{
						usingOrbitCam = false;
					}

					// Sent last, so listeners see this frame's final camera and parent transforms.
					Messenger.Broadcast( "CameraTransformUpdated", MessengerMode.DONT_REQUIRE_LISTENER );
				}
			}
		}
	}


}
