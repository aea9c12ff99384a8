/*
 * Runs a staged in-game training sequence on top of normal gameplay. Start waits for gameplay to
 * begin, then either turns the object off or starts the stage coroutine that matches the saved
 * training level. Each stage shows timed popups through LaunchPopup, then arms a waiting flag for
 * an air time, trick count, combo, multiplier or score. Either the coroutine polls that flag every
 * frame, or a method named by string is Invoked when the flag clears. The Messenger handlers
 * registered in OnEnable record each jump and trick and clear those flags on landing. Progress
 * goes to settings.trainingLevel and is saved, so a scene reload resumes at the matching case in
 * Start.
 */
using System;
using UnityEngine;
using System.Collections;
using Coherent.UI.Binding;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

/// <summary>
/// Holds all tutorial state for one run. Many steps reach each other only through Invoke,
/// InvokeRepeating or a button's methodToInvoke using the method's name as a string, so renaming a
/// method breaks its chain without a compile error.
/// </summary>
public class TutorialPopups : MonoBehaviour
{
	public PauseScreenManager psm;
	/// <summary>
	/// Used only to hide the trick HUDs when the big popup opens.
	/// </summary>
	public TrickHUD_Manager trickHUDManager;
    public GameObject focusToOnClose;
	public SpriteText missionText;
	public GameObject missionAlert;
	/// <summary>
	/// Root of the small popup. It receives Open, Close and PlayTweens messages, and its own
	/// TextSetter shows the text for the current control method.
	/// </summary>
	public GameObject popup;
	public GameObject closeButton;
	public TrafficManager trafficManager;
	public Chainspans chainspans;
	public GameObject minimapPointer;
	public GameObject scorePointer;
	public GameObject wakeL_Pointer;
	public GameObject wakeR_Pointer;
	public GameObject AApic;
	public GameObject hintButton;
	public GameObject howToJumpImage;
	public GameObject buttonBlueImage;
	public GameObject buttonRedImage;
	public GameObject buttonGreenImage;
	public GameObject buttonYellowImage;
	/// <summary>
	/// Root of the full-screen popup. LaunchPopupBig opens it, pauses the game, and shows
	/// closeButtonBig after a delay.
	/// </summary>
	public GameObject popupBig;
	public GameObject closeButtonBig;
	/// <summary>
	/// The UIButton under this object gets its methodToInvoke replaced on every ShowYesNo_OnPopup
	/// call, so pressing it runs whichever step was armed last.
	/// </summary>
	public GameObject popup_YesButton;
	public GameObject popup_NoButton;
	public GameObject multiplierDisplay;
	public GameObject multiplierDisplayTrack;
	/// <summary>
	/// Toggles the multiplier readout. It is kept apart from trickHUDManager, which is used only
	/// for hiding the trick HUDs.
	/// </summary>
	public TrickHUD_Manager trickHUD;
	/// <summary>
	/// Set by Pause and cleared by UnPause. Being static, it can be read through the class without
	/// a reference to this component.
	/// </summary>
	static public bool isTutorialPaused = false;
	private bool isJumping=false;
	private bool isTricking=false;
	//Data
	private int jumpsStarted=0; //counts
	private int jumpsEnded=0; //counts
	private int tricksCompleted=0; //counts, includes downgrades
	private int tricksStarted=0; //counts
	/// <summary>
	/// One counter per trick ID, so trick IDs must be 0 to 4. OnTrickDone increments the slot for
	/// the trick, OnPlayerJumped zeroes every slot, and OnPlayerLanded reads them to judge
	/// challenges.
	/// </summary>
	private int[] tricksCompletedThisJump=new int[5];
	private int rampsMissed=0;
	private float jumpTotalTime=0f; //current jump time
	private float jumpElapsedTime=0f; //current jump elapsed time
	private float jumpTimeStep=0.1f;
	private int mediumJumpAirTime=2;
	private int bigJumpAirTime=4;
	private int greysHit=0;
	private int optimalWakeboardJumpsMissed=0;
	private float jumpMultiplier=0f;
	private bool jumpWasAtAnOptimalCountdownSpot=false;
	private int matchesCollected;
	private float mostAirTimeThisRun=0f;
	private int mostTricksThisRun=0;
	private float firstTrickMultiplierGoal=2.0f;
	private int jumpPointsToUnlockAllCharacters=15000;
	//TUTORIAL
	public static bool useTutorial;
	public static bool forceJumpMarkersOff=false;
	/// <summary>
	/// Each waitingFor or watching flag below is set by a stage and cleared by a landing or
	/// multiplier handler. A stage coroutine can spin on it with yield return null until it clears.
	/// </summary>
	private bool waitingForLandingAfterTrickCombo=false;
	private bool waitingForMultiplier_2=false;
	private float currentMultiplier=0;
	private bool justTaughtJumping=false;
	private bool waitingForFirstJump=false;
	private bool trackingFirstDecentJump=false;
	private bool waitingForLanding=false;
	/// <summary>
	/// Compared on landing against jumpTotalTime, the air time reported when the jump started.
	/// </summary>
	private float waitingForLanding_RequiredAirTime=0f;
	/// <summary>
	/// When this is null only the flag is cleared, and a polling coroutine moves on. Otherwise this
	/// method is Invoked by name.
	/// </summary>
	private string waitingForLanding_SuccessFunctionName=string.Empty;
	private bool waitingForTrickLanding=false;
	/// <summary>
	/// Used as an index into tricksCompletedThisJump. It stays -1 until WaitForLandingAfterTrick
	/// arms a challenge, and it is only read while waitingForTrickLanding is true.
	/// </summary>
	private int waitingForTrickLanding_trickID=-1;
	private int waitingForTrickLanding_count=0;
	private string waitingForTrickLanding_SuccessFunctionName=string.Empty;
	private int numJumpsWithTricksCompleted=0;
	private bool waitingForFirstMultiplierChallenge=false;
	private string firstMultiplierChalleng_CallbackFunction=string.Empty;
	private bool waitingForFinalChallenge=false;
	/// <summary>
	/// Default threshold. ThirdPart_WakeboardTutorial2 raises it to 9000 before its final
	/// challenge.
	/// </summary>
	private int finalChallengeRequiredPoints=8000;
	private bool waitingForFirstTrickSuccess=false;
	private int doubleFlipTrackedCounter=0;
	private bool waitingForBackflip=false;
	private bool waitingForTwist=false;
	/// <summary>
	/// Threshold for both multiplier challenges. Stages overwrite it with 2.0, and Pro6 prints
	/// whatever value it holds at that moment.
	/// </summary>
	private float multiplierChallengeMultiplier=1.8f;
	private bool watchingForMultiplierChallenge=false;
	private bool trackingDoubleFlipTricks=false;
	private int numDoubleFlipTricksDone=0;
	private bool trackingProUnlockScoreJump=false;
	private int pointsUsedToUnlockAllCharacters=0;
	private int decentAirTimeCounter=0;
	/// <summary>
	/// Reset when each jump starts and incremented for each completed trick. The multiplier
	/// challenges require it to be above zero, so a high multiplier with no trick never counts.
	/// </summary>
	private int totatTricksCompletedThisJump=0;

	// gamepad-specific messages
	private string popupText_Gamepad=string.Empty;
	private string popupText_Mouse=string.Empty;
	private string popupText_Keyboard=string.Empty;
	
	/// <summary>
	/// Messenger callback for CurrentInputDeviceChanged. It refreshes the button images and the
	/// popup text for the new device.
	/// </summary>
	void OnCurrentInputDeviceChanged(Game.ControlMethod cm)
	{
		LoadAllTexturesByControlMethod();
		SetPopupTextByControlMethod();
	}
	
	private void LoadAllTexturesByControlMethod()
	{
		// BroadcastMessage reaches this object and all of its children. DontRequireReceiver lets
		// children without LoadTextureByControlMethod be skipped instead of logging an error.
		gameObject.BroadcastMessage("LoadTextureByControlMethod", SendMessageOptions.DontRequireReceiver);
	}
	
	/// <summary>
	/// Each button shows only when show is true and its label is non-empty. Yes takes gamepad
	/// focus, and No takes it only when there is no Yes label. For example, ShowYesNo_OnPopup(true,
	/// "OK", "ExplainingUber2") shows only Yes, and ShowYesNo_OnPopup(false) hides both.
	/// LaunchPopup hides both buttons itself, so this call must come after LaunchPopup.
	/// </summary>
	public void ShowYesNo_OnPopup(bool show, string yesText=null, string yesFunc=null, string noText=null, string noFunc=null)
	{
		// hijack the popup's focus for gamepad...
		if((yesText!=null && yesText.Length>0) && show)
		{
            popup_YesButton.SetActiveRecursively(true);
            UIGamepadManager.instance.HoverFocusTo(popup_YesButton, false);
            popup_YesButton.GetComponentInChildren<UIButton>().methodToInvoke = yesFunc;
			popup_YesButton.SendMessage("SetText", yesText);


		}else{
			popup_YesButton.SetActiveRecursively(false);
		}
		
		if((noText!=null && noText.Length>0) && show)
		{
            popup_NoButton.SetActiveRecursively(true);

            // Gives No the focus only when no Yes button will be shown, so a single-button prompt
            // can still be answered from a gamepad.
            if (string.IsNullOrEmpty(yesText)){
                UIGamepadManager.instance.HoverFocusTo(popup_NoButton, false);
            }
			popup_NoButton.GetComponentInChildren<UIButton>().methodToInvoke = noFunc;
			popup_NoButton.SendMessage("SetText", noText);

		}else{
            popup_NoButton.SetActiveRecursively(false);
		}
	}
	
	public void ShowGreenButton(bool show)
	{
		LoadAllTexturesByControlMethod();
		buttonGreenImage.GetComponent<Renderer>().enabled=false;	
	}
	
	public void ShowBlueButton(bool show)
	{
		LoadAllTexturesByControlMethod();
		buttonBlueImage.GetComponent<Renderer>().enabled=false;	
	}
	
	/// <summary>
	/// Reloads the device-specific textures first, so the image matches the current input device
	/// before its renderer is toggled.
	/// </summary>
	public void ShowRedButton(bool show)
	{
		LoadAllTexturesByControlMethod();	
		buttonRedImage.GetComponent<Renderer>().enabled=show;	
	}
	
	public void ShowYellowButton(bool show)
	{
		LoadAllTexturesByControlMethod();	
		buttonYellowImage.GetComponent<Renderer>().enabled=show;	
	}
	
	public void ShowHowToJumpImage(bool show)
	{
		LoadAllTexturesByControlMethod();	
		howToJumpImage.GetComponent<Renderer>().enabled=show;	
	}
	
	public void ShowHint(bool show)
	{
	}
	
	public void ShowHintButton(bool show)
	{
	}
	
	void ShowAAPic(bool show)
	{
		AApic.active=show;
	}
	
	void ShowWakePointers()
	{
		wakeL_Pointer.active=true;
		wakeR_Pointer.active=true;
	}
	void HideWakePointers()
	{
		wakeL_Pointer.active=false;
		wakeR_Pointer.active=false;
	}
	
	/// <summary>
	/// Schedules its own hide five seconds later. Callers that hide it sooner still leave that
	/// pending Invoke in place, which simply hides the pointer again.
	/// </summary>
	void ShowMinimapPointer()
	{
		minimapPointer.active=true;
		Invoke("HideMinimapPointer", 5f);
	}
	
	void HideMinimapPointer()
	{
		minimapPointer.active=false;
	}
	
	/// <summary>
	/// Same pattern as the minimap pointer, with a four-second auto-hide.
	/// </summary>
	void ShowScorePointer()
	{
		scorePointer.active=true;
		Invoke("HideScorePointer", 4f);
	}

	
	void HideScorePointer()
	{
		scorePointer.active=false;
	}
	
	/// <summary>
	/// Drops music to 0.2 volume for quietTime seconds, then restores full volume. It measures with
	/// Time.timeSinceLevelLoad, which follows timeScale, so the quiet stretch lasts much longer
	/// while the game is paused.
	/// </summary>
	IEnumerator QuietMusicForTime(float quietTime)
	{
		Music.Instance.SetVolume(0.2f);
		float startTime = Time.timeSinceLevelLoad;
		float currentTime = startTime;
		
		while(currentTime-startTime<quietTime)
		{
			currentTime=Time.timeSinceLevelLoad;
			yield return new WaitForEndOfFrame();
		}
		
		Music.Instance.SetVolume(1f);
		yield return 0;
	}
    
    // tutorials
	void Awake()
	{
		// The tutorial runs only when the game is not told to skip it and basic training has not
		// already been finished.
		useTutorial=!Game.Instance.skipTutorial && !Game.Instance.settings.basicTrainingDone;
	}
	
	/// <summary>
	/// Runs as a coroutine, so the setup below waits for gameplay to start instead of running on
	/// the first frame.
	/// </summary>
	IEnumerator Start()
	{
		// hide all the gamepad line icons for full-screen first
		ShowHowToJumpImage(false);
		ShowYesNo_OnPopup(false);

		// Checks once per frame until the game reports that gameplay has started.
		while(Game.Instance.gameplayStarted==false)
		{
			yield return new WaitForEndOfFrame();
		}
		
		popup.SetActiveRecursively(false);
		popupBig.SetActiveRecursively(false);
		UpdateMissionText();
		
		// When the tutorial is off, the multiplier stays visible only for the puzzle-grid mode.
		// Deactivating the GameObject then runs OnDisable, which removes every Messenger listener,
		// so none of the tutorial logic reacts to play.
		if(!useTutorial)
		{
			if(!CharacterManager.Instance.usePuzzleGrid)
			{
				trickHUD.ShowMultiplier(false);
				multiplierDisplay.GetComponent<Renderer>().enabled=false;
				multiplierDisplayTrack.SetActive(false);
			}
			
			gameObject.SetActive(false);
			
		}else{
			
			// Training levels start with the multiplier hidden and traffic off. Cases 50 to 52
			// turn the multiplier back on, and 51 and 52 also bring the traffic back.
			trickHUD.ShowMultiplier(false);
			multiplierDisplay.GetComponent<Renderer>().enabled=false;
			multiplierDisplayTrack.SetActive(false);
			
			ShowTraffic(false);
			
			// Each saved level resumes at a stage that saves that same level as it runs: 0 and 1
			// are the jump-marker stages, 2 and 3 the no-marker stages, 4 and 6 the trick stages,
			// and 50 to 52 the second part. Any other value only logs an error and starts no
			// stage.
			switch(Game.Instance.settings.trainingLevel)
			{
			case 0:
				StartCoroutine(StartWakeboardTutorial());
				CharacterManager.Instance.useJumpMarkers=true;
				break;
			case 1:
				StartCoroutine(WakeboardTutorial_FirstDoubleFlip());
				CharacterManager.Instance.useJumpMarkers=true;
				break;
			case 2:
				// True means the scene was just reloaded by the rewind at the end of level 1.
				// WakeboardTutorial_PostRewind picks its first message from this.
				StartCoroutine(WakeboardTutorial_PostRewind(true));
				CharacterManager.Instance.useJumpMarkers=false;
				break;
			case 3:
				StartCoroutine(WakeboardTutorial_PostRewind(false));
				CharacterManager.Instance.useJumpMarkers=false;
				break;
			case 4:
				StartCoroutine(ExplainingTricks1_StartsPauseCO());
				Game.Instance.UnlockAllTricks();
				CharacterManager.Instance.useJumpMarkers=false;
				break;
			case 6:
				
				StartCoroutine(FinishWakeboardTutorial1_FinalChallenge());
				Game.Instance.UnlockAllTricks();
				CharacterManager.Instance.useJumpMarkers=false;
				break;
			case 50:
				StartCoroutine(StartWakeboardTutorial2());
				CharacterManager.Instance.useJumpMarkers=false;
				Game.Instance.UnlockAllTricks();
				ShowTraffic(false);
				trickHUD.ShowMultiplier(true);
				multiplierDisplay.GetComponent<Renderer>().enabled=true;
				multiplierDisplayTrack.SetActive(true);
				break;
			case 51:
				StartCoroutine(SecondPart_WakeboardTutorial2());
				CharacterManager.Instance.useJumpMarkers=false;
				Game.Instance.UnlockAllTricks();
				ShowTraffic(true);
				trickHUD.ShowMultiplier(true);
				multiplierDisplay.GetComponent<Renderer>().enabled=true;
				multiplierDisplayTrack.SetActive(true);
				break;
			case 52:
				StartCoroutine(ThirdPart_WakeboardTutorial2()); // includes final challenge
				CharacterManager.Instance.useJumpMarkers=false;
				Game.Instance.UnlockAllTricks();
				ShowTraffic(true);
				trickHUD.ShowMultiplier(true);
				multiplierDisplay.GetComponent<Renderer>().enabled=true;
				multiplierDisplayTrack.SetActive(true);
				break;
			
			default:
				Logger.LogError("Training level not recognized: "+Game.Instance.settings.trainingLevel.ToString());
				break;
			}
			
		}
		
		
		
		// StartCoroutine runs each stage only up to its first yield, and the array is read only on
		// landing. A fresh zeroed array is therefore in place before any jump is judged.
		tricksCompletedThisJump=new int[ 5 ];
	}
	
	/// <summary>
	/// Nearly stops game time instead of setting it to zero. WaitForSeconds and Invoke delays stall
	/// until UnPause, while loops timed with realtimeSinceStartup keep running. The cursor is
	/// unlocked so the mouse can reach the Yes and No buttons.
	/// </summary>
	void Pause()
	{
		isTutorialPaused=true;
		Music.Instance.Pause(true);
		Time.timeScale=0.0000001f;
		Screen.lockCursor=false;
		
	}
	
	/// <summary>
	/// Undoes Pause and resets the volume that the fade loops lowered. The cursor is locked again
	/// unless the selected mode's path contains "visualizer". The gamepad focus set by
	/// ShowYesNo_OnPopup is cleared.
	/// </summary>
	void UnPause()
	{
		isTutorialPaused=false;
		Time.timeScale=1f;
		Music.Instance.Pause(false);
		Music.Instance.SetVolume(1f);
		if(!ModeSelect.selectedModeScript.relativePath.Contains("visualizer")){
			Screen.lockCursor=true;
		}
        UIGamepadManager.instance.ClearHoverFocus();
	}
	
	/// <summary>
	/// Blocks, their collisions and the chainspans are always switched together, so hidden blocks
	/// cannot be hit.
	/// </summary>
	void ShowTraffic(bool show)
	{
		trafficManager.hideBlocks=!show;
		trafficManager.ignoreCollisions=!show;
		chainspans.hide=!show;
	}
	
	/// <summary>
	/// Waits on the unscaled clock, so it finishes on time even while Pause has slowed game time.
	/// </summary>
	public static IEnumerator WaitForRealSeconds(float seconds)
	{
		float startTime=Time.realtimeSinceStartup;
		float endTime=startTime + seconds;
		while(Time.realtimeSinceStartup<endTime)
		{
			yield return null;
		}
	}
	
	//TUTORIAL FLOW
	
	IEnumerator StartWakeboardTutorial()
	{		
		// disable all tricks until unlocked
		Game.Instance.LockAllTricks();
		// Only trick 1 is unlocked for the whole first stage, and every challenge below counts
		// trick 1.
		Game.Instance.UnlockTrick(1);
		LaunchPopup("Watch how the water is shaped by the music.", 6);
		
		yield return new WaitForSeconds(2f);
		// The pointer shows two seconds into the first popup and is hidden three seconds later,
		// ten seconds before the next line of text.
		ShowMinimapPointer();
		yield return new WaitForSeconds(3f);
		HideMinimapPointer();
		yield return new WaitForSeconds(5f);

		LaunchPopup("When the song is quiet, the track slopes up.", 6);
		yield return new WaitForSeconds(6f);
		
		LaunchPopup("When the song is loud, the track rushes down.", 6);
		yield return new WaitForSeconds(6f);
		
		LaunchPopup("These ups and downs form wavetops to jump from.", 6);
		yield return new WaitForSeconds(6f);
		
		LaunchPopup("For now, White lines on the water mark wavetops for you.", 6);
		yield return new WaitForSeconds(6f);
		
		ShowWakePointers();
		// Texts are given in gamepad, mouse, keyboard order. SetPopupTextByControlMethod picks
		// among them now and again on each device change.
		LaunchPopup("Wake-Jump: HOLD A and turn sharp.", "Wake-jump: HOLD click (or space) and then steer into a wake.", "Wake-Jump: HOLD SPACE and turn sharp.", 6);
		ShowHowToJumpImage(true);
		justTaughtJumping=true;
		jumpsStarted=0;
		
		ShowYesNo_OnPopup(false);
		// Reopens the current popup every 45 seconds until the matching CancelInvoke after the
		// player succeeds.
		InvokeRepeating("RepeatPopup", 45, 45);
		// No success method is named, so OnPlayerLanded only clears waitingForLanding. The loop
		// below then continues once any normal landing reports at least 0.1 seconds of air.
		WaitForLandingAfterAirTime(0.1f);
		while(waitingForLanding){ yield return null; }
		HideWakePointers();
		CancelInvoke("RepeatPopup");
		LaunchPopup("Good.", 6);
		
		yield return new WaitForSeconds(1.5f);
		
		
		LaunchPopup("Jump Challenge: wakejump, and catch 2.0 seconds of air off a white wavetop.", 6);
		ShowYesNo_OnPopup(false);
		InvokeRepeating("RepeatPopup", 45, 45);
		WaitForLandingAfterAirTime(2f);

		ShowHowToJumpImage(true);
		while(waitingForLanding){ yield return null; }
		CancelInvoke("RepeatPopup");

		LaunchPopup("Good!", 6);
		yield return new WaitForSeconds(1.5f);
		LaunchPopup("Trick challenge: wakejump, then press A while in the air to flip.", "Trick challenge: wakejump, then left click while in the air to flip.", "Trick challenge: wakejump, then press '1' while in the air to flip.", 6);
		InvokeRepeating("RepeatPopup", 45, 45);
		ShowYesNo_OnPopup(false);
		// Needs at least one trick-1 completion in a single jump, because the per-jump counts are
		// zeroed at every takeoff.
		WaitForLandingAfterTrick(1, 1);
		while(waitingForTrickLanding){ yield return null; }
		CancelInvoke("RepeatPopup");
		LaunchPopup("Great!", 6);
		yield return new WaitForSeconds(1.5f);

		LaunchPopup("With big air, your can flip more than once", 6);
		yield return new WaitForSeconds(6f);
	
		// next
		StartCoroutine(WakeboardTutorial_FirstDoubleFlip());
	}
	
	/// <summary>
	/// Stage for level 1. Saving level 1 first lets a restart resume here. It ends by saving level
	/// 2 and reloading the gameplay scene, so Start then picks the post-rewind stage with
	/// didJustRewind true.
	/// </summary>
	IEnumerator WakeboardTutorial_FirstDoubleFlip()
	{
		Game.Instance.LockAllTricks();
		Game.Instance.UnlockTrick(1);
		
		Game.Instance.settings.trainingLevel=1;
		Game.Instance.settings.save();

		LaunchPopup("Trick challenge: wakejump, then complete a double-flip jump (press A twice).", "Trick challenge: wakejump, then complete a double-flip jump (click twice).", "Trick challenge: wakejump, then complete a double-flip jump ('1' twice).", 6);	
		InvokeRepeating("RepeatPopup", 45, 45);
		ShowYesNo_OnPopup(false);
		// Two trick-1 completions must happen in the same jump, for example two flips before one
		// landing. One flip on each of two jumps never reaches the count.
		WaitForLandingAfterTrick(1, 2);
		while(waitingForTrickLanding){ yield return null; }
		CancelInvoke("RepeatPopup");
		LaunchPopup("You did it! Each flip scores 300 points!", 6);
		yield return new WaitForSeconds(4f);


		
		LaunchPopup("You've finished your first phase of training!", 6);
		yield return new WaitForSeconds(6f);
		LaunchPopup("Now you'll catch air without the white lines marking wavetops for you.", 6);
		yield return new WaitForSeconds(6f);
		
		
		// Each countdown line replaces the last one two seconds later. Every LaunchPopup call
		// restarts the six-second close timer, so the popup stays open throughout.
		LaunchPopup("Rewinding song in 3...", 6);
		yield return new WaitForSeconds(2f);
		LaunchPopup("2...", 6);
		yield return new WaitForSeconds(2f);
		LaunchPopup("1...", 6);
		yield return new WaitForSeconds(2f);

		CharacterManager.Instance.useJumpMarkers=false;
		Game.Instance.settings.trainingLevel=2;
		Game.Instance.settings.save();

		Application.LoadLevel("RestartGameplay");
	}
	
	/// <summary>
	/// Used for levels 2 and 3. It saves level 3 right away, so any later restart enters with
	/// didJustRewind false and shows the shorter message.
	/// </summary>
	IEnumerator WakeboardTutorial_PostRewind(bool didJustRewind)
	{
		Game.Instance.LockAllTricks();
		Game.Instance.UnlockTrick(1);
		
		if(didJustRewind)
		{
			LaunchPopup("Same song. No white stripes marking wavetops for you.", 6);	
		}else{
			LaunchPopup("Now there's no white stripes marking wave tops.", 6);	
		}

		
		Game.Instance.settings.trainingLevel=3;
		Game.Instance.settings.save();
		
		ShowScorePointer();
		
		yield return new WaitForSeconds(6f);
		
		LaunchPopup("You can't get good air everywhere, just at certain places.", 6);	
		yield return new WaitForSeconds(6f);
		// Holds the next hint until the player is on the ground. isJumping is set by
		// OnPlayerJumped and cleared by JumpEnded on both normal and crash landings.
		while(isJumping){
			yield return null;
		}
		HideScorePointer();
		
		// just wait for the jump to end for another 5 seconds
		yield return new WaitForSeconds(5f);
		while(isJumping){
			yield return null;
		}

		ShowMinimapPointer();
		LaunchPopup("The minimap shows the biggest jumps.", 6);	
		
		yield return new WaitForSeconds(5f);
		while(isJumping){
			yield return null;
		}
		HideMinimapPointer();
		
		// 3rd
		LaunchPopup("Big changes in song intensity (quiet to loud) => big air!", 6);	
		yield return new WaitForSeconds(5f);
		while(isJumping){
			yield return null;
		}

		ShowHowToJumpImage(true);
		LaunchPopup("Now catch 2.0 seconds of air off a wavetop (no white lines marking wavetops for you).", 6);	
		ShowYesNo_OnPopup(false);
		InvokeRepeating("RepeatPopup", 45, 45);
		WaitForLandingAfterAirTime(2f);
		while(waitingForLanding){ yield return null; }
		CancelInvoke("RepeatPopup");
		
		ShowHowToJumpImage(false);
		LaunchPopup("Excellent!", 6);
		yield return new WaitForSeconds(1.5f);
		LaunchPopup("To complete 3 flips in one jump, you'll first need to catch at least 3 seconds of air.", 6);	
		yield return new WaitForSeconds(6f);
		LaunchPopup("You can't catch 3.0 seconds of air just anywhere, only off bigger wavetops (check your minimap).", 6);	
		yield return new WaitForSeconds(6f);
		
		LaunchPopup("Trick challenge: wakejump, then do 3 flips in one jump (A button).", "Trick challenge: wakejump, then do 3 flips in one jump (Left-Click or '1' key).", "Trick challenge: wakejump, then do 3 flips in one jump ('1' key).", 6);	
		

		ShowYesNo_OnPopup(false);
		InvokeRepeating("RepeatPopup", 45, 45);
		// Three trick-1 completions in one jump. The text before it explains that this needs about
		// three seconds of air.
		WaitForLandingAfterTrick(1, 3);
		while(waitingForTrickLanding){ yield return null; }
		CancelInvoke("RepeatPopup");
		LaunchPopup("Awesome!", 6);
		yield return new WaitForSeconds(2f);
		// next - optional, highway is clear and trafficmanager is off from the previous stuff
		StartCoroutine(ExplainingTricks1_StartsPauseCO());

	}
	
	/// <summary>
	/// Stage for level 4. It uses the callback form of WaitForLandingAfterTrick, so the coroutine
	/// ends right away and the tutorial continues when OnPlayerLanded Invokes
	/// Report_FirstBackflipDoneWithoutLines.
	/// </summary>
	IEnumerator ExplainingTricks1_StartsPauseCO()
	{
		// disable all tricks until unlocked
		Game.Instance.LockAllTricks();
		Game.Instance.UnlockTrick(1);
		Game.Instance.UnlockTrick(2);
		Game.Instance.settings.trainingLevel=4;
		Game.Instance.settings.save();
		LaunchPopup("You've unlocked a 2-second backflip trick (wakejump, then X button).", "You've unlocked a 2-second backflip trick (wakejump, then Mousewheel Back or '2' key).", "You've unlocked a 2-second backflip trick (wakejump, then '2' key).", 6);
		yield return new WaitForSeconds(6f);
		LaunchPopup("Trick Challenge: wakejump, then do a backflip (X button)", "Trick Challenge: wakejump, then do a backflip (Mousewheel back)", "Trick Challenge: wakejump, then do a backflip ('2' key)", 6);
		// Satisfied by a normal landing with at least one completed trick 2.
		WaitForLandingAfterTrick(2, 1, "Report_FirstBackflipDoneWithoutLines");
		
	}
	
	#region ExplainingTricksContinued
	void Report_FirstBackflipDoneWithoutLines()
	{
		StartCoroutine(ContinueTutorialAfterBackflip());
	}
	
	/// <summary>
	/// Teaches trick 3 and then introduces trick 4. It ends paused, with the rest driven by button
	/// callbacks.
	/// </summary>
	IEnumerator ContinueTutorialAfterBackflip()
	{
		LaunchPopup("YES! Each 2-second backflip is worth 1,000 points!", 6);
		
		yield return new WaitForSeconds(6f);
		
		Game.Instance.UnlockTrick(3);
		Game.Instance.UnlockTrick(4);
		LaunchPopup("Now try the 3-second triple twist trick (wakejump, then B button)", "Now try the 3-second triple twist trick (wakejump, then Right-Click or '3' key)", "Now try the 3-second triple twist trick (wakejump, then '3' key)", 6);
		// Both tricks 3 and 4 are now unlocked, but only a completed trick 3 clears this wait.
		WaitForLandingAfterTrick(3, 1);
		while(waitingForTrickLanding){ yield return null; }
		LaunchPopup("SuWeeeet! Each 3-second twist is worth 3,000 points!", 6);	
		yield return new WaitForSeconds(6f);
		
		LaunchPopup("The uber-trick takes 5-seconds and is worth 10,000 points! (wakejump, then Y button)", "The uber-trick takes 5-seconds and is worth 10,000 points! (wakejump, then Both Mouse buttons or '4' key)", "The uber-trick takes 5-seconds and is worth 10,000 points! (wakejump, then '4' key)", 6);	
		yield return new WaitForSeconds(4f);
	
		// Fades the music over one real second. The volume is one minus the elapsed time, so 0.25
		// s gives 0.75 and the loop stops near zero. Real time keeps the fade working regardless
		// of timeScale.
		float fadeStartTime=Time.realtimeSinceStartup;
		while(Time.realtimeSinceStartup-fadeStartTime<=1.0f)
		{
			float frac=Time.realtimeSinceStartup-fadeStartTime;
			Music.Instance.SetVolume(1.0f-frac);
			yield return new WaitForEndOfFrame();
		}
		
		// The buttons are armed before Pause. The game stays paused through ExplainingUber2 and
		// ExplainingUber3 until ExplainingUber4 calls UnPause.
		ShowYesNo_OnPopup(true, "OK", "ExplainingUber2");
		Pause();
	}
	
	/// <summary>
	/// Runs while paused. Each of these steps replaces the popup text and then re-arms the Yes
	/// button with the next step's name, in that order, because LaunchPopup hides the buttons.
	/// </summary>
	void ExplainingUber2()
	{
		ShowMinimapPointer();
		LaunchPopup("Some songs have big enough wavetops to pull off the 5-second uber-trick. Watch for them!", 6);	
		ShowYesNo_OnPopup(true, "I will", "ExplainingUber3");
		Game.Instance.UnlockAllTricks();
		// Only changed in memory here. It is persisted by the next settings.save(), which comes
		// when the final challenge starts.
		Game.Instance.settings.unlockedAllTricks=true;
	}
	
	void ExplainingUber3()
	{
		LaunchPopup("You're now ready to collect blocks for extra points while jumping and tricking.", 6);		
		ShowYesNo_OnPopup(true, "Yes", "ExplainingUber4");
	}
	
	/// <summary>
	/// Last step of the paused chain. Unpausing first lets the WaitForSeconds calls in
	/// AddBlocksAfterCountdown run at normal speed.
	/// </summary>
	void ExplainingUber4()
	{
		UnPause();
		
		HidePopup();
		StartCoroutine(AddBlocksAfterCountdown());
		HideMinimapPointer();
	}
	
	/// <summary>
	/// Blocks come back four seconds after unpausing plus a three-second countdown. The combo
	/// challenge starts 25 seconds after that.
	/// </summary>
	IEnumerator AddBlocksAfterCountdown()
	{
		yield return new WaitForSeconds(4f);
		LaunchPopup("3...", 6);
		yield return new WaitForSeconds(1f);
		LaunchPopup("2...", 6);
		yield return new WaitForSeconds(1f);
		LaunchPopup("1...", 6);
		yield return new WaitForSeconds(1f);
		HidePopup();
		ShowTraffic(true);		
		yield return new WaitForSeconds(5f);
		LaunchPopup("Hit colors. Dodge greys. Jump and trick too!", 2f);
		yield return new WaitForSeconds(20f);

		StartCoroutine(FinishWakeboardTutorial1_FinalChallenge());
	}
	
	/// <summary>
	/// Stage for level 6, which a restart also enters directly. The combo flag is cleared in
	/// OnPlayerLanded when at least two different tricks from IDs 1 to 4 land in one jump. A flip
	/// plus a backflip counts; two flips do not.
	/// </summary>
	IEnumerator FinishWakeboardTutorial1_FinalChallenge()
	{
		Game.Instance.settings.trainingLevel=6;
		Game.Instance.settings.save();

		LaunchPopup("Trick Combo Challenge: do at least 2 different tricks in a single jump.", 2f);
		waitingForLandingAfterTrickCombo=true;
		while(waitingForLandingAfterTrickCombo){ yield return null; }
		
		// Level 50 is saved, but nothing starts the second part here. It begins from Start the
		// next time this script runs with that level.
		Game.Instance.settings.trainingLevel=50;
		Game.Instance.settings.save();
		
		Game.Instance.justUnlockedCharacters=true;
		
		Game.Instance.justUnlockedCharacter="wakeboard grid";
		LaunchPopup("Mode unlocked! Wakeboard Grid", 2f);
		
		CancelInvoke("RepeatPopup");
		yield return new WaitForSeconds(7f);
	
		HidePopup();
	}
	#endregion ExplainingTricksContinued
	
	
	//TUTORIAL PART 2
	IEnumerator StartWakeboardTutorial2()
	{
		// Stage for level 50. Every step is timed, and only the multiplier challenge at its end
		// waits on the player.
		yield return new WaitForSeconds(7f);
		LaunchPopup("Now you're ready to compete.", 6);
		yield return new WaitForSeconds(6f);
		
		LaunchPopup("There's on online leaderboard for every song.", 6);
		yield return new WaitForSeconds(6f);
		
		LaunchPopup("Use your trick multiplier (shown on your board and above the grid) for big points.", 6);
		yield return new WaitForSeconds(4f);
		
		// Traffic comes back here, because case 50 in Start turns it off.
		ShowTraffic(true);
		yield return new WaitForSeconds(20f);
		
		
		LaunchPopup("The more blocks in your grid, the higher your trick multiplier", 1f);
		yield return new WaitForSeconds(6f);
		
		LaunchPopup("Your trick multiplier applies to every trick you do in a jump", 1f);
		yield return new WaitForSeconds(6f);
		LaunchPopup("Multiplier challenge: Fill your grid up enough so that your multiplier gets to 2.0 (or higher)",  1f);
		
		yield return new WaitForSeconds(2f);
		StartCoroutine(SecondPart_WakeboardTutorial2());
	}
	
	/// <summary>
	/// Stage for level 51. OnTrickMultiplierChanged clears waitingForMultiplier_2 once any
	/// multiplier of 2 or more is reported, with or without a jump.
	/// </summary>
	IEnumerator SecondPart_WakeboardTutorial2()
	{
		waitingForMultiplier_2=true;
		while(waitingForMultiplier_2){ yield return null; }
		
		// The "#.#" format keeps one decimal place, so 2.14 shows as "2.1".
		LaunchPopup("Great! You filled up your grid enough so that your multiplier got to "+currentMultiplier.ToString("#.#"), 1f);
		// Saved only after the goal is met. A restart at level 51 re-enters this coroutine and
		// waits for the multiplier again.
		Game.Instance.settings.trainingLevel=51;
		Game.Instance.settings.save();
		
		float fadeStartTime=Time.realtimeSinceStartup;
		while(Time.realtimeSinceStartup-fadeStartTime<=1.0f)
		{
			float frac=Time.realtimeSinceStartup-fadeStartTime;
			Music.Instance.SetVolume(1.0f-frac);
			yield return new WaitForEndOfFrame();
		}
		
		// Same fade-then-pause pattern as the backflip stage. The chain runs
		// ExplainingMultiplier2, 2p5, 3 and 4, and the last one unpauses.
		ShowYesNo_OnPopup(true, "OK", "ExplainingMultiplier2");
		Pause();
	}
	
	void ExplainingMultiplier1p5()
	{
		LaunchPopup("That means if you wakejumped right now you'd get double the points for your trick(s)", 12);	
		
		ShowYesNo_OnPopup(true, "Got it", "ExplainingMultiplier2");
		
		Game.Instance.UnlockAllTricks();
		Game.Instance.settings.unlockedAllTricks=true;
	}
	
	void ExplainingMultiplier2()
	{
		LaunchPopup("It's tough to keep your multiplier high because the blocks keep collecting.", 12);	
		ShowYesNo_OnPopup(true, "Uh Oh", "ExplainingMultiplier2p5");
		
		Game.Instance.UnlockAllTricks();
		Game.Instance.settings.unlockedAllTricks=true;
	}
	
	void ExplainingMultiplier2p5()
	{
		LaunchPopup("You'll have to be skilled (or lucky) to carry a big multiplier right into a great jump spot in the song.", 12);	
		ShowYesNo_OnPopup(true, "I'll practice", "ExplainingMultiplier3");
	}
	
	void ExplainingMultiplier3()
	{
		LaunchPopup("If you jump right when you have a full grid, your multiplier will be 3.3 -- tripling the score for each trick.", 12);	
		ShowYesNo_OnPopup(true, "Awesome!", "ExplainingMultiplier4");
	}
	
	/// <summary>
	/// Ends the paused explanation and starts the landed-trick multiplier challenge.
	/// </summary>
	void ExplainingMultiplier4()
	{
		UnPause();
		
		HidePopup();
		StartCoroutine(Twop5Part_WakeboardTutorial2());
	}
	
	/// <summary>
	/// OnPlayerLanded clears the flag when the multiplier recorded at takeoff is at least 2.0 and
	/// at least one trick finished in that jump. For example, 2.3 with one flip clears it, and 2.3
	/// with no trick does not.
	/// </summary>
	IEnumerator Twop5Part_WakeboardTutorial2()
	{
		LaunchPopup("Multiplier Challenge: land a trick with at least a 2.0 multiplier.", 1f);
		watchingForMultiplierChallenge=true;
		multiplierChallengeMultiplier=2.0f;
		
		while(watchingForMultiplierChallenge){ yield return null; }
		
		LaunchPopup("YeeHaww! Trick multipliers rule!", 2f);
		yield return new WaitForSeconds(4f);
		StartCoroutine(ThirdPart_WakeboardTutorial2());
	}
	
	/// <summary>
	/// Stage for level 52. OnPlayerLandedWithPoints clears the flag when one landing earns at least
	/// finalChallengeRequiredPoints. For example, 9200 points clears it and 8900 does not.
	/// </summary>
	IEnumerator ThirdPart_WakeboardTutorial2()
	{
		Game.Instance.settings.trainingLevel=52;
		Game.Instance.settings.save();
		
		LaunchPopup("Final Challenge: To unlock everything, score 9,000 points in a single jump.", 1f);
		
		waitingForFinalChallenge=true;
		finalChallengeRequiredPoints=9000;
		
		while(waitingForFinalChallenge){ yield return null; }
		
		// With basicTrainingDone saved as true, Awake sets useTutorial to false on later runs, and
		// OnPlayerJumped and OnPlayerLanded return early.
		Game.Instance.settings.trainingLevel=101;
		Game.Instance.justUnlockedCharacters=true;
		Game.Instance.settings.basicTrainingDone=true;
		Game.Instance.settings.save();
		LaunchPopup("BOOYA!", 6);
		yield return new WaitForSeconds(1.5f);
		LaunchPopup("Everything unlocked!", 6);
		
		yield return new WaitForSeconds(5f);
		HidePopup();
		
	}
	
	#region OldLaunchPopupMethods
	/// <summary>
	/// Invoke-driven version of the opening. Each step schedules the next by name: MonoAlert3 at
	/// ten seconds, then six-second steps up to LaunchPopup_ExplainJumping.
	/// </summary>
	void MonoAlert_Start()
	{
		// first phase
		LaunchPopup("Watch how the water is shaped by the music.", 6);
		Invoke("MonoAlert3", 10);
		Invoke("ShowMinimapPointer", 2f);
		Invoke("HideMinimapPointer", 5f);
		
		// Lowers the music during the first popup. QuietMusicForTime restores it after six seconds
		// of level time.
		StartCoroutine(QuietMusicForTime(6));
	}
	
	void MonoAlert3()
	{
		LaunchPopup("When the song is quiet, the track slopes up.", 6);
		Invoke("MonoAlert4", 6);
	}
	
	void MonoAlert4()
	{
		LaunchPopup("When the song is loud, the track rushes down.", 6);
		Invoke("AirAlert4", 6);
	}
	
	void AirAlert4()
	{
		LaunchPopup("These ups and downs form wavetops to jump from.", 6);
		Invoke("AirAlert6", 6);
	}
	
	void AirAlert6()
	{
		LaunchPopup("For now, White lines on the water mark wavetops for you.", 6);
		Invoke("LaunchPopup_ExplainJumping", 6);
		
		HideMinimapPointer();
	}
	
	void LaunchPopup_ExplainJumping()
	{
		ShowWakePointers();
		LaunchPopup("Wake-Jump: HOLD A and turn sharp.", "Wake-jump: HOLD SPACE and then steer into a wake.", "Wake-Jump: HOLD SPACE and turn sharp.", 6);
		ShowHowToJumpImage(true);
		justTaughtJumping=true;
		jumpsStarted=0;
		
		ShowYesNo_OnPopup(false);
		InvokeRepeating("RepeatPopup", 45, 45);
		// Report_FirstJumpOfAnyDuration runs after the first normal landing with at least 0.1
		// seconds of reported air time.
		WaitForLandingAfterAirTime(0.1f, "Report_FirstJumpOfAnyDuration");
	}
	
	void Report_FirstJumpOfAnyDuration()
	{
		CancelInvoke("RepeatPopup");
		Invoke("Challenge1", 1.5f);
	}
	#endregion OldLaunchPopupMethods
	
	/// <summary>
	/// Arms the air-time wait. Calling it again overwrites any earlier target. For example,
	/// WaitForLandingAfterAirTime(2f) clears on a landing whose jump reported 2.0 seconds or more,
	/// and stays armed after a 1.8-second one.
	/// </summary>
	void WaitForLandingAfterAirTime(float requiredAirTime, string successFunctionName=null)
	{
		waitingForLanding=true;
		waitingForLanding_RequiredAirTime=requiredAirTime;
		waitingForLanding_SuccessFunctionName=successFunctionName;
	}

	/// <summary>
	/// Arms the trick-count wait. trickID must be 0 to 4 because it indexes
	/// tricksCompletedThisJump. The count must be reached within one jump.
	/// </summary>
	void WaitForLandingAfterTrick(int trickID, int trickCount, string successFunctionName=null)
	{
		waitingForTrickLanding=true;
		waitingForTrickLanding_trickID=trickID;
		waitingForTrickLanding_count=trickCount;
		waitingForTrickLanding_SuccessFunctionName=successFunctionName;
	}
		
	//JUMP PROCEDURE
	void Challenge1()
	{
		HideWakePointers();
		LaunchPopup("Jump Challenge: Catch 2.0 seconds of air off a white wavetop.", 6);
		ShowYesNo_OnPopup(false);
		InvokeRepeating("RepeatPopup", 45, 45);
		// Report_FirstDecentJump is Invoked after a normal landing from a jump that reported at
		// least two seconds of air.
		WaitForLandingAfterAirTime(2f, "Report_FirstDecentJump");
	}

	/// <summary>
	/// The TutorialChallengeComplete broadcast lets other listeners react to the finished challenge
	/// before the next popup.
	/// </summary>
	void Report_FirstDecentJump()
	{
		Messenger.Broadcast("TutorialChallengeComplete");
		CancelInvoke("RepeatPopup");
		ShowHintButton(false);
		Invoke("Challenge1Congrats", 1f);
	}
	
	void Challenge1Congrats ()
	{
		LaunchPopup("Good.", 6);
		Invoke("TrickChallenge1", 2f);
	}
	
	void TrickChallenge1()
	{
		LaunchPopup("Trick challenge: press A while in the air to flip.", "Trick challenge: left click while in the air to flip.", "Trick challenge: press '1' while in the air to flip.", 6);
		InvokeRepeating("RepeatPopup", 45, 45);
		ShowYesNo_OnPopup(false);
		WaitForLandingAfterTrick(1, 1, "Report_FirstTrickChallengeComplete_SingleFlip"); // call Report_FirstTrickChallengeComplete_SingleFlip after a successful jump with 1 single trick
	}
	
	void Report_FirstTrickChallengeComplete_SingleFlip()
	{
		CancelInvoke("RepeatPopup");
		LaunchPopup("With big air, your can flip more than once", 6);
		Invoke("TrickChallenge2", 6);
	}
	
	void TrickChallenge2()
	{
		LaunchPopup("Trick challenge: complete a double-flip jump (press A twice).", "Trick challenge: complete a double-flip jump (click twice).", "Trick challenge: complete a double-flip jump ('1' twice).", 6);
		InvokeRepeating("RepeatPopup", 45, 45);
		ShowYesNo_OnPopup(false);
		WaitForLandingAfterTrick(1, 2, "Report_SecondTrickChallengeComplete_TwoFlips"); // call Report_SecondTrickChallengeComplete_TwoFlips after a successful jump with 2 single-flip tricks
	}
	
	void Report_SecondTrickChallengeComplete_TwoFlips()
	{
		CancelInvoke("RepeatPopup");
		LaunchPopup("You've finished your first phase of training!", 6);
		Invoke("StartingRewind", 5f);
	}
	
	void StartingRewind()
	{
		LaunchPopup("Now you'll catch air without the white lines marking wavetops for you.", 6);
		Invoke("RestartSongAfterCountdown", 6f);
	}
	
	/// <summary>
	/// Same as Challenge1 with a three-second target.
	/// </summary>
	void Challenge2()
	{
		LaunchPopup("Now catch 3.0 seconds of air.", 6);
		ShowYesNo_OnPopup(false);
		InvokeRepeating("RepeatPopup", 45, 45);
		WaitForLandingAfterAirTime(3f, "Report_SecondDecentJump");
	}
	
	void Report_SecondDecentJump()
	{
		Game.Instance.settings.trainingLevel=1;
		CancelInvoke("RepeatPopup");
		ShowHintButton(false);
		Invoke("LaunchPopup_ExplainEnjoyJumpingForAWhile", 0.5f);
	}
	
	/// <summary>
	/// Asks about turning off the markers 30 seconds later. LaunchPopup_IntroduceBasicTricks fires
	/// in between, after six seconds.
	/// </summary>
	void Checkpoint1Start()
	{
		LaunchPopup("Play around with jumping for a while.", 6);
		Invoke("LaunchPopup_IntroduceBasicTricks", 6);
		ShowHowToJumpImage(true);
		Invoke("AskIfReadyForNoLines", 30f);
	}
	
	void LaunchPopup_ExplainEnjoyJumpingForAWhile()
	{
		LaunchPopup("Great! Play around with jumping for a while.", 6);
		Invoke("AskIfReadyForNoLines", 30f);
	}
	
	void LaunchPopup_IntroduceBasicTricks()
	{
		Game.Instance.UnlockTrick(0);
		Game.Instance.UnlockTrick(1);
		LaunchPopup("Try flipping in the air (A button).", "Try flipping in the air (MOUSE WHEEL forward) or ('1' key).", "Try flipping in the air ('1' key).", 6);
	}
	
	void AskIfReadyForNoLines()
	{
		StartCoroutine(LaunchPopup_AskIfReadyForNoLines());
	}
	
	/// <summary>
	/// Fades the music over one real second, then pauses with two choices. "Later" unpauses and
	/// restarts Checkpoint1Start, which asks again about 31 seconds later.
	/// </summary>
	IEnumerator LaunchPopup_AskIfReadyForNoLines()
	{
			LaunchPopup("Ready to jump without white marks?", 6);
			float fadeStartTime=Time.realtimeSinceStartup;
			while(Time.realtimeSinceStartup-fadeStartTime<=1.0f)
			{
				float frac=Time.realtimeSinceStartup-fadeStartTime;
				Music.Instance.SetVolume(1.0f-frac);
				yield return new WaitForEndOfFrame();
			}

			ShowYesNo_OnPopup(true, "Yes", "RestartAfterAlerting", "Later", "UnpauseAnd_ContinueWithWhiteMarks");
			Pause();
	}
	
	void UnpauseAnd_ContinueWithWhiteMarks()
	{
		UnPause();
		HidePopup();
		Invoke("Checkpoint1Start", 1f);
	}
	
	/// <summary>
	/// Unpauses before reloading, so the reloaded scene starts at normal time scale.
	/// </summary>
	void LaunchPopup_RemoveLines()
	{
		ShowHowToJumpImage(false);
		
		CharacterManager.Instance.useJumpMarkers=false;
		UnPause();
		HidePopup();
		LaunchPopup("Now you'll catch air without the white lines marking wavetops for you.", 6);
		
		RestartSong();
	}
	/// <summary>
	/// Stays paused. Only the "Rewind" button continues, and it leads to RestartSong.
	/// </summary>
	void RestartAfterAlerting()
	{
		ShowHowToJumpImage(false);
		
		CharacterManager.Instance.useJumpMarkers=false;
		LaunchPopup("Now you'll catch air without the white lines marking wavetops for you. Rewinding song...", 6);
		ShowYesNo_OnPopup(true, "Rewind", "RestartSong");
	}
	
	/// <summary>
	/// Countdown steps two seconds apart, ending in RestartSong six seconds after this call.
	/// </summary>
	void RestartSongAfterCountdown()
	{
		LaunchPopup("Rewinding song in 3...", 6);
		Invoke("RestartSongAfterCountdown2", 2f);
	}
	
	void RestartSongAfterCountdown2()
	{
		LaunchPopup("2...", 6);
		Invoke("RestartSongAfterCountdown1", 2f);
	}
	
	void RestartSongAfterCountdown1()
	{
		LaunchPopup("1...", 6);
		Invoke("RestartSong", 2f);
	}
	
	/// <summary>
	/// Level 2 makes Start choose WakeboardTutorial_PostRewind(true) after the RestartGameplay
	/// scene loads.
	/// </summary>
	void RestartSong()
	{
		CharacterManager.Instance.useJumpMarkers=false;		
		Game.Instance.settings.trainingLevel=2;
		Application.LoadLevel("RestartGameplay");
	}
	
	void LaunchPopup_ExplainPlayingWithoutLines()
	{
		Game.Instance.settings.passedTutorial1_Checkpoint3=true;
		Game.Instance.settings.trainingLevel=22;
		LaunchPopup("Same song. No white stripes marking wavetops for you.", 6);	
		
		ShowScorePointer();
		Invoke("ExplainThreeHints", 6f);
	}
	
	void LaunchPopup_ExplainPlayingWithoutLinesDidNotRewind()
	{
		LaunchPopup("Now there's no white stripes marking wave tops.", 6);	
		
		Invoke("GoodJumpSpots", 7f);
	}
	
	void GoodJumpSpots()
	{
		LaunchPopup("You can't get good air everywhere, just at certain places.", 6);	
		Invoke("ExplainThreeHints", 7f);
	}
	
	/// <summary>
	/// While the player is airborne this re-schedules itself every five seconds, so the hint only
	/// appears on the ground. It then chains through ExplainColor, ExplainSlope, ExplainMinimap and
	/// ExplainMusicAnticipation to ChallengeNoLines1, and each link uses the same airborne check.
	/// </summary>
	void ExplainThreeHints()
	{
		if(isJumping){
			Invoke("ExplainThreeHints", 5f);
		}else{
			HideScorePointer();
			LaunchPopup("4 ways to tell when you can catch air...", 6);	
			Invoke("ExplainColor", 5);
		}
	}
	
	void ExplainColor()
	{
		if(isJumping){
			Invoke("ExplainColor", 5);
		}else{
			LaunchPopup("... color shifts in the track...", 6);	
			Invoke("ExplainSlope", 3);
		}
	}
	
	void ExplainSlope()
	{
		if(isJumping){
			Invoke("ExplainSlope", 5);
		}else{
			LaunchPopup("... a hill coming up in the distance...", 6);	
			Invoke("ExplainMinimap", 3);
		}
	}
	
	void ExplainMinimap()
	{
		if(isJumping){
			Invoke("ExplainMinimap", 5);
		}else{
			ShowMinimapPointer();
			LaunchPopup("... a hill coming up in the distance...", 6);	
			Invoke("ExplainMusicAnticipation", 3);
		}
	}
	
	void ExplainMusicAnticipation()
	{
		if(isJumping){
			Invoke("ExplainMusicAnticipation", 5);
		}else{
			HideMinimapPointer();
			LaunchPopup("... big changes in song intensity = big air!", 6);	
			Invoke("ChallengeNoLines1", 8);
		}
	}
	
	/// <summary>
	/// Succeeds through Report_NoLinesTrickChallengeComplete_TwoFlips, which leads into
	/// ExplainingTricks1_StartsPauseCO 1.5 seconds later.
	/// </summary>
	void NoLines_TrickChallenge1()
	{
		LaunchPopup("Trick challenge: complete a double-flip jump (press A twice).", "Trick challenge: complete a double-flip jump (click twice).", "Trick challenge: complete a double-flip jump ('1' twice).", 6);
		InvokeRepeating("RepeatPopup", 45, 45);
		ShowYesNo_OnPopup(false);
		WaitForLandingAfterTrick(1, 2, "Report_NoLinesTrickChallengeComplete_TwoFlips");
	}
	
	void Report_NoLinesTrickChallengeComplete_TwoFlips()
	{
		CancelInvoke("RepeatPopup");
		Invoke("ExplainingTricks1_StartsPause", 1.5f);
	}
	
	void ExplainingTricks1_StartsPause()
	{
		StartCoroutine(ExplainingTricks1_StartsPauseCO());
	}
	
	/// <summary>
	/// Starts a chain: two seconds of air, "Good.", three seconds of air, then the paused question
	/// about learning tricks.
	/// </summary>
	void ChallengeNoLines1()
	{
		ShowHowToJumpImage(true);
		
		LaunchPopup("Now catch 2.0 second of air (no white lines).", 6);	
		ShowYesNo_OnPopup(false);
		InvokeRepeating("RepeatPopup", 45, 45);
		WaitForLandingAfterAirTime(2f, "Report_FirstDecentNoLinesJump");
	}
	
	void Report_FirstDecentNoLinesJump()
	{
		CancelInvoke("RepeatPopup");
		ShowHowToJumpImage(false);
		Invoke("ChallengeNoLinesCongrats", 0.5f);
	}
	
	void ChallengeNoLinesCongrats()
	{
		LaunchPopup("Good.", 6);
		Game.Instance.settings.trainingLevel=3;
		Invoke("ChallengeNoLines2", 2f);
	}
	
	void ChallengeNoLines2()
	{
		LaunchPopup("Now catch 3.0 seconds of air", 6);	
		ShowYesNo_OnPopup(false);
		InvokeRepeating("RepeatPopup", 45, 45);
		WaitForLandingAfterAirTime(3f, "Report_SecondDecentNoLinesJump");
	}
	
	void Report_SecondDecentNoLinesJump()
	{
		CancelInvoke("RepeatPopup");
		LaunchPopup("Awesome!", 6);	
		Game.Instance.settings.trainingLevel=4;
		Invoke("AskIfReadyForTricks", 2f);
	}
	
	void AskIfReadyForTricks()
	{
		StartCoroutine(LaunchPopup_AskIfReadyForTricks());
	}
	
	/// <summary>
	/// Same fade-then-pause pattern. "Yes" stays paused in ExplainingTricks1, and "Later" unpauses
	/// and asks again 30 seconds later.
	/// </summary>
	IEnumerator LaunchPopup_AskIfReadyForTricks()
	{		
			LaunchPopup("Ready to learn tricks?", 6);
			float fadeStartTime=Time.realtimeSinceStartup;
			while(Time.realtimeSinceStartup-fadeStartTime<=1.0f)
			{
				float frac=Time.realtimeSinceStartup-fadeStartTime;
				Music.Instance.SetVolume(1.0f-frac);
				yield return new WaitForEndOfFrame();
			}
		
			ShowYesNo_OnPopup(true, "Yes", "ExplainingTricks1", "Later", "UnpauseAnd_ContinueWithoutTricks");
			Pause();
	}
	
	void UnpauseAnd_ContinueWithoutTricks()
	{
		UnPause();
		HidePopup();
		Invoke("AskIfReadyForTricks", 30f);
	}
	
	/// <summary>
	/// Runs while still paused. Its OK button leads to ExplainingTricks2, which unpauses and starts
	/// the trick lessons.
	/// </summary>
	void ExplainingTricks1()
	{
		ShowHowToJumpImage(false);
		
		LaunchPopup("You can do 4 different tricks while in the air.", 6);
		
		ShowYesNo_OnPopup(true, "OK", "ExplainingTricks2");
	}
	
	void ExplainingTricks2()
	{
		UnPause();
		LaunchPopup_ExplainTrick();
	}
	
	/// <summary>
	/// Sends the tween after the current frame ends, so it follows whatever the popup did when it
	/// was opened this frame.
	/// </summary>
	IEnumerator DelayedMoveRight()
	{
		yield return new WaitForEndOfFrame();
		popup.SendMessage("PlayTweens", "MoveRight");
	}
	
	void Checkpoint2Start()
	{
		Invoke("AskIfReadyForBlocks", 90f);
	}
	
	/// <summary>
	/// Asks only after at least two jumps have each finished a trick, and polls again every 20
	/// seconds until then. With one such jump it waits; after the second it fades and pauses.
	/// </summary>
	void AskIfReadyForBlocks()
	{
		Game.Instance.settings.trainingLevel=5;
		if(numJumpsWithTricksCompleted>=2)
		{
			StartCoroutine(LaunchPopup_AskIfReadyForBlocks());
		}else{
			Invoke("AskIfReadyForBlocks", 20f);
		}
		
	}
	
	IEnumerator LaunchPopup_AskIfReadyForBlocks()
	{
			LaunchPopup("Ready to add beat blocks to collect?", 6);
			float fadeStartTime=Time.realtimeSinceStartup;
			while(Time.realtimeSinceStartup-fadeStartTime<=1.0f)
			{
				float frac=Time.realtimeSinceStartup-fadeStartTime;
				Music.Instance.SetVolume(1.0f-frac);
				yield return new WaitForEndOfFrame();
			}
		
			ShowYesNo_OnPopup(true, "Yes", "DoTheBlockAsking_StillPaused", "Later", "UnpauseAnd_ContinueWithoutBlocks");
			Pause();
	}
	
	void UnpauseAnd_ContinueWithoutBlocks()
	{
		UnPause();
		HidePopup();
		
		Invoke("AskIfReadyForBlocks", 30f);
	}
	
	/// <summary>
	/// Runs while paused. Blocks and the multiplier are turned on before the player resumes, so
	/// they are already visible.
	/// </summary>
	void DoTheBlockAsking_StillPaused()
	{
		ShowTraffic(true);
		trickHUD.ShowMultiplier(true);
		multiplierDisplay.GetComponent<Renderer>().enabled=true;
		multiplierDisplayTrack.SetActive(true);	
		
		LaunchPopup("Collect color blocks to increase your TRICK MULTIPLIER.", 6);	
		ShowYesNo_OnPopup(true, "OK", "DoTheBlockAsking2_StillPaused");
	}
	
	IEnumerator DelayedMoveUp()
	{
		yield return new WaitForEndOfFrame();
		popup.SendMessage("PlayTweens", "MoveUp");
	}
	void DoTheBlockAsking2_StillPaused()
	{
		LaunchPopup("Your TRICK MULTIPLIER is shown on your board.", 6);	
		StartCoroutine(DelayedMoveUp());
		ShowYesNo_OnPopup(true, "OK", "MultiplierChallenge");
	}
	
	void MultiplierChallenge()
	{
		LaunchPopup("Challenge: Jump and trick with a x2.0 multiplier (or better).", 6);	
		StartCoroutine(DelayedMoveUp());
		ShowYesNo_OnPopup(true, "Go", "UnpauseAndContinueWithMultiplierChallenge");
	}
	
	/// <summary>
	/// Arms the first multiplier challenge at 2.0. A qualifying landing clears it and Invokes the
	/// named callback half a second later.
	/// </summary>
	void UnpauseAndContinueWithMultiplierChallenge()
	{
		UnPause();
		ShowYesNo_OnPopup(false);
		multiplierChallengeMultiplier=2f;
		waitingForFirstMultiplierChallenge=true;
		firstMultiplierChalleng_CallbackFunction="Callback_SucceededFirstMultiplierChallenge";
	}
	
	void Callback_SucceededFirstMultiplierChallenge()
	{
		Game.Instance.settings.trainingLevel=6;
		// Shows the multiplier recorded at takeoff of the qualifying jump, to one decimal place.
		LaunchPopup("Great! You had a x"+jumpMultiplier.ToString("#.#")+" multiplier on that jump!", 6);	
		Invoke("DoTheBlockAsking3", 4);
	}
	void DoTheBlockAsking3()
	{
		LaunchPopup("The multiplier applies to every trick you do in a jump.", 6);	
		Invoke("FinalChallenge", 6);
	}
	
	/// <summary>
	/// Cleared by OnPlayerLandedWithPoints against finalChallengeRequiredPoints. The flag is the
	/// only thing that changes at that point.
	/// </summary>
	void FinalChallenge()
	{
		waitingForFinalChallenge=true;
		LaunchPopup("Final Challenge: Score 12,000 points in a single jump", 6);
	}
		
	void Callback_SucceedFinalChallenge()
	{
		LaunchPopup("YES!", 6);
		Invoke("UnlockNotification", 2.5f);
	}
	
	/// <summary>
	/// Sets every completion flag at once, and level 100 marks the tutorial as finished.
	/// EndTutorial hides the popup six seconds later.
	/// </summary>
	void UnlockNotification()
	{
		LaunchPopup("You've unlocked all game modes.", 6);	
		
		Game.Instance.justUnlockedCharacters=true;
		Game.Instance.settings.unlockedPro=true;
		Game.Instance.settings.finishedTutorial1=true;
		Game.Instance.settings.basicTrainingDone=true;
		Game.Instance.settings.trainingLevel=100;
		
		Game.Instance.showScoreboardTrainingPopup=true;
		
		Invoke("EndTutorial", 6);
	}
	
	void EndTutorial()
	{
		HidePopup();
	}
	
	void UnpauseAndEnd()
	{
		UnPause();
		HidePopup();
		EndTutorial();
	}
	
	/// <summary>
	/// Timing from the button press: countdown lines at 1.5, 3.0 and 4.5 seconds, blocks at 6.0
	/// seconds, and the multiplier explanation at 10.0 seconds.
	/// </summary>
	void UnpauseAnd_StartBlockCountdown()
	{
		UnPause();
		HidePopup();
		Invoke("BlockCountdown3", 1.5f);
	}
	
	void BlockCountdown3()
	{
		LaunchPopup("Beat Blocks in 3...", 6);
		Invoke("BlockCountdown2", 1.5f);
	}
	
	void BlockCountdown2()
	{
		LaunchPopup("Beat Blocks in 2...", 6);
		Invoke("BlockCountdown1", 1.5f);
	}
	
	void BlockCountdown1()
	{
		LaunchPopup("Beat Blocks in 1...", 6);
		Invoke("AddTraffic", 1.5f);
	}
	
	void AddTraffic()
	{
		ShowTraffic(true);

		HidePopup();
		Invoke("ExplainDodge", 4f);
	}
	
	void ExplainDodge()
	{
		trickHUD.ShowMultiplier(true);
		multiplierDisplay.GetComponent<Renderer>().enabled=true;
		multiplierDisplayTrack.SetActive(true);	
		
		multiplierDisplay.SendMessage("PlayTweens", "Punch");
		// Started by name, so only StopCoroutine with this same string can end it early. Otherwise
		// it punches the display every two seconds until the GameObject is deactivated or
		// destroyed.
		StartCoroutine("RepeatedlyPunchMultiplier");
		
		LaunchPopup("The more filled your grid, the higher your trick multiplier.", 6);
		popup.SendMessage("PlayTweens", "MoveLow");
		Invoke("ExplainMultiplier2", 30);
		ShowTraffic(true);
	}
	
	IEnumerator RepeatedlyPunchMultiplier()
	{
		while(true)
		{
			yield return new WaitForSeconds(2f);
			multiplierDisplay.SendMessage("PlayTweens", "Punch");
		}
	}
	
	void ExplainMultiplier2()
	{
		LaunchPopup("Your trick multiplier applies to every trick you finish in a jump. Have fun!", 6);
		popup.SendMessage("PlayTweens", "MoveLow");
		Invoke("EndTutorial", 10f);
	}

	
	#region Popup Launches
	/// <summary>
	/// A player who has already started any trick skips straight to the double-flip lesson.
	/// Otherwise Report_FirstTrickSuccess takes over when a landing shows a completed trick 1.
	/// </summary>
	void LaunchPopup_ExplainTrick()
	{
		ShowHowToJumpImage(false);
		
		if(tricksStarted<1){
			LaunchPopup("Trick challenge: press A while in the air to flip.", "Trick challenge: roll mouse wheel forward while in the air to flip.", "Trick challenge: press 1 or UP ARROW while in the air to flip.", 6);	
			ShowGreenButton(true);
			waitingForFirstTrickSuccess=true;	
			InvokeRepeating("RepeatPopup", 45, 45);
		}else{
			LaunchPopup_ExplainDoubleTrick();
		}
	}

	/// <summary>
	/// Called from OnPlayerLanded. It clears its own flag so later landings do not report again.
	/// </summary>
	void Report_FirstTrickSuccess()
	{	
		ShowGreenButton(false);
		Messenger.Broadcast("TutorialChallengeComplete");
		waitingForFirstTrickSuccess=false;	
		Invoke("LaunchPopup_ExplainDoubleTrick", 2f);
	}
	
	void LaunchPopup_ExplainDoubleTrick()
	{	
		CancelInvoke("RepeatPopup");
			
		LaunchPopup("With big air, you can flip (A button) more than once.", "With big air, you can flip (mousewheel forward) more than once.", "With big air, you can flip ('1' key) more than once.", 6);
		
		ShowGreenButton(true);
		Invoke("ExplainDoubleTrick2", 5f);
		
	}
		
	/// <summary>
	/// OnPlayerLanded adds one for each landing with more than one completed trick 0 or trick 1,
	/// and reports once the counter exceeds one. For example, two double flips give 1 and then 2,
	/// which triggers the report. The mission text shows the counter as "n/2".
	/// </summary>
	void ExplainDoubleTrick2()
	{	
		LaunchPopup("Trick challenge: complete two double-flip jumps.", 6);
		InvokeRepeating("RepeatPopup", 45, 45);
		
		ShowHintButton(true);
		ShowAAPic(true);
		
		trackingDoubleFlipTricks=true;
		doubleFlipTrackedCounter=0;
	}
	
	/// <summary>
	/// Stops tracking before moving on, so later double flips are not counted again.
	/// </summary>
	void ReportCompletedTwoDoubleFlipJumps()
	{
		Messenger.Broadcast("TutorialChallengeComplete");
		CancelInvoke("RepeatPopup");	
		ShowHintButton(false);
		trackingDoubleFlipTricks=false;
		ReportCompletedTwoDoubleFlipJumps_WithoutWhiteLines();
	}
	
	/// <summary>
	/// Deferred by five seconds at a time while airborne, like the hint chain. The counter restarts
	/// at zero.
	/// </summary>
	void LaunchPopup_DoubleFlipsNoLines()
	{
		if(isJumping){
			Invoke("LaunchPopup_DoubleFlipsNoLines", 5);
		}else{
			LaunchPopup("Trick challenge: complete two double-flip jumps.\n(no white lines)", 6);
			InvokeRepeating("RepeatPopup", 45, 45);
			
			if(Game.Instance.GetControlMethod()==Game.ControlMethod.gamepad){
				ShowAAPic(true);
			}
			
			ShowHintButton(true);
			trackingDoubleFlipTricks=true;
			doubleFlipTrackedCounter=0;
		}
	}
	
	/// <summary>
	/// Reaches the four-trick explanation half a second later. The unlock of all tricks happens
	/// there.
	/// </summary>
	void ReportCompletedTwoDoubleFlipJumps_WithoutWhiteLines()
	{
		ShowHintButton(false);
		trackingDoubleFlipTricks=false;
		Invoke("ExplainAllTricks", 0.5f);
		Game.Instance.settings.passedTutorial1_Checkpoint4=true;
	}
	
	void ExplainAllTricks()
	{
		UpdateMissionText();
		ShowAAPic(false);
		LaunchPopup("Now you can use all 4 buttons on your gamepad to do tricks.", "Now you can do all 4 kinds of tricks.", "Now you can use numbers 1-4 on your keyboard to do different tricks.", 6);
		Invoke("ExplainTrickAirTimes", 5f);
		Game.Instance.UnlockAllTricks();
		Game.Instance.settings.unlockedAllTricks=true;
	}
	
	void ExplainTrickAirTimes()
	{
		LaunchPopup("Different tricks take different air times.", 6);
		Invoke("ExplainMinimapAgain", 5);
	}
	
	void ExplainMinimapAgain()
	{
		LaunchPopup("Watch the minimap for peaks to catch big air from.", 6);
		Invoke("ExplainXChallenge", 5);
	}
	
	/// <summary>
	/// OnPlayerLanded accepts a completed trick 2, 3 or 4 for this challenge, so any bigger trick
	/// also passes.
	/// </summary>
	void ExplainXChallenge()
	{
		
		LaunchPopup("Trick Challenge: do a double backflip (X button) for 1,000 points.", "Trick Challenge: do a double backflip (roll mousewheel backward) for 1,000 points.", "Trick Challenge: do a double backflip ('2' key) for 1,000 points.", 6);	
		ShowBlueButton(true);
		InvokeRepeating("RepeatPopup", 45, 45);
		waitingForBackflip=true;
	}
	
	void ReportDidBackflip()
	{
		ShowBlueButton(false);
		Messenger.Broadcast("TutorialChallengeComplete");
		CancelInvoke("RepeatPopup");
		waitingForBackflip=false;
		Invoke("ExplainBChallenge", 0.5f);
	}
	
	/// <summary>
	/// Only the gamepad gets the red-button image. waitingForTwist is not set until
	/// ExplainBChallengeTake2, nine seconds later, so a twist landed before then is not counted.
	/// </summary>
	void ExplainBChallenge()
	{
		switch(Game.Instance.GetControlMethod())
		{
		case Game.ControlMethod.gamepad:
			ShowRedButton(true);
			LaunchPopup("Trick Challenge: do a triple twist (B button) for 3,000 points.", 6);
			break;
		case Game.ControlMethod.keyboard:
			LaunchPopup("Trick Challenge: do a triple twist ('3' key) for 3,000 points.", 6);
			break;
		default:
			LaunchPopup("Trick Challenge: do a triple twist (Right Click) for 3,000 points.", 6);
			break;
		}
		
		Invoke("ShowScorePointer", 1f);
		Invoke("TwistHelp", 4);
	}
	void TwistHelp() {
		LaunchPopup("Check your minimap. Songs with big peaks and dropoffs are best for big air.", 6);
		Invoke("ExplainBChallengeTake2", 5);
	}
	
	void ExplainBChallengeTake2()
	{
		waitingForTwist=true;
		
		switch(Game.Instance.GetControlMethod())
		{
		case Game.ControlMethod.gamepad:
			LaunchPopup("Trick Challenge: do a triple twist (B button) for 3,000 points.", 6);
			break;
		case Game.ControlMethod.keyboard:
			LaunchPopup("Trick Challenge: do a triple twist ('3' key) for 3,000 points.", 6);
			break;
		default:
			LaunchPopup("Trick Challenge: do a triple twist (Right Click) for 3,000 points.", 6);
			break;
		}
		
		InvokeRepeating("RepeatPopup", 45, 45);
	}
	
	/// <summary>
	/// OnPlayerLanded calls this for a completed trick 3 or 4. The popup is hidden 11 seconds
	/// later.
	/// </summary>
	void ReportDidTwist()
	{
		ShowRedButton(false);
		Messenger.Broadcast("TutorialChallengeComplete");
		CancelInvoke("RepeatPopup");
		waitingForTwist=false;
		LaunchPopup("Pro League Unlocked! Now you can compete -- every song has its own scoreboard.", 6);
		Game.Instance.justUnlockedCharacters=true;
		Game.Instance.settings.unlockedPro=true;
		Game.Instance.settings.finishedTutorial1=true;
		Invoke("HidePopup", 11);
	}
	
	/// <summary>
	/// Deactivates the popup outright. ClosePopup instead leaves it active and broadcasts Close.
	/// </summary>
	void HidePopup()
	{
		popup.SetActiveRecursively(false);
	}
	
	/// <summary>
	/// LaunchPopupBig pauses the game after a few frames. Invoke runs on scaled time, so Pro1 fires
	/// only after CloseBigPopup restores timeScale, seven game seconds after that.
	/// </summary>
	void LaunchPopup_StartProTutorial()
	{
		Invoke("Pro1", 7);
		string str = "Welcome to competitive Pro League -- every song has its own scoreboard.\r\n\r\nTo score big, watch the trick multiplier (shown by your hands).\r\nThe more blocks in your grid, the higher your trick multiplier gets.\r\n\r\nYour trick multiplier applies to every trick you do in a jump.";
		LaunchPopupBig(str);
	}
	
	/// <summary>
	/// Timed chain through Pro6: 3, 4, 20, 20 and 11 seconds between steps.
	/// </summary>
	void Pro1()
	{
		LaunchPopup("Pro League is competitive.", 6);
		Invoke("Pro2", 3);
	}
	void Pro2()
	{
		LaunchPopup("There's an online Leaderboard for every song.", 6);
		Invoke("Pro3", 4);
	}
	void Pro3()
	{
		LaunchPopup("Use your trick multiplier (shown on your board) for big points.", 6);
		Invoke("Pro4", 20);
	}
	void Pro4()
	{
		LaunchPopup("The more blocks in your grid, the higher your trick multiplier.", 6);
		Invoke("Pro5", 20);
	}
	void Pro5()
	{
		LaunchPopup("Your trick multiplier applies to every trick you do in a jump.", 6);
		Invoke("Pro6", 11);
	}
	void Pro6()
	{
		// Prints the current threshold with default formatting, so 1.8 shows as "1.8" and 2 as
		// "2". The same flag as in Twop5Part_WakeboardTutorial2 is then armed.
		LaunchPopup("Multiplier Challenge: land a trick with at least a "+multiplierChallengeMultiplier.ToString()+" multiplier", 6);	
		InvokeRepeating("RepeatPopup", 45, 45);
		watchingForMultiplierChallenge=true;
		
		Game.Instance.settings.passedTutorialPro_Checkpoint1=true;
	}
	
	/// <summary>
	/// Completion step for the Pro multiplier challenge. It leads to Pro7 after 1.5 seconds.
	/// </summary>
	void ReportMultiplierChallengeDone()
	{
		Messenger.Broadcast("TutorialChallengeComplete");
		CancelInvoke("RepeatPopup");	
		watchingForMultiplierChallenge=false;
		Invoke("Pro7", 1.5f);
	}
	void Pro7()
	{
		LaunchPopup("Nice! To unlock Pusher Pro, score 12,000 points in a single jump.", 6);
		Game.Instance.settings.finishedTutorialPro=true;
		
		Invoke("Pro8", 8);
	}
	void Pro8()
	{
		LaunchPopup("Check your minimap. Songs with big peaks and dropoffs are best for big air.", 6);
		Invoke("Pro9", 5);
	}
	void Pro9()
	{
		LaunchPopup("With a multiplier, one big trick or several smaller tricks can get you 12,000 points.", 6);
		Invoke("HideLastProStuff", 8f);
	}
	void HideLastProStuff()
	{
		HidePopup();
	}
	

	/// <summary>
	/// Shows the Pro Pusher explanation in the big popup, which pauses the game until it is closed.
	/// The flag records that this lesson has been shown.
	/// </summary>
	void Pro2CanCrashAndPush()
	{
		
		string str = "Welcome to Pro Pusher! This character offers big challenges and big rewards.\r\n\r\nThe challenge: You'll crash if you don't have enough air for tricks.\r\n(You can downgrade tricks in the air if you change your mind).\r\n\r\nThe reward: Don't want a column to overflow and clear the board? Now you can push blocks into other columns.  \r\nTo push blocks, use the right stick on your gamepad.";
		
		LaunchPopupBig(str);
		Game.Instance.settings.taughtProPushCrash=true;
	}
	
	/// <summary>
	/// Same pattern as the Pro tutorial. Elite1 waits for the big popup to close because Invoke
	/// follows the paused time scale.
	/// </summary>
	void LaunchPopup_StartEliteTutorial()
	{
		Invoke("Elite1", 7);
		
		string str = "Welcome to Puzzle League. Here, blocks come in 3 colors.\r\nWhen 3 blocks of the same color touch, they make a color cluster.\r\nColor clusters increase your trick multiplier--the bigger the cluster, the higher the multiplier.\r\nHot colors like red and yellow earn more points than cool colors like purple.\r\nDev note: Puzzle League is still pretty rough.";
		LaunchPopupBig(str);
	}
	
	/// <summary>
	/// Timed chain ending in Elite6, which records the finished Elite tutorial.
	/// </summary>
	void Elite1()
	{
		LaunchPopup("In Elite League, blocks come in 3 colors.", 6);
		Invoke("Elite2", 3);
	}
	void Elite2()
	{
		LaunchPopup("Only matched color clusters increase your trick multiplier.", 6);
		Invoke("Elite3", 22);
	}
	void Elite3()
	{
		LaunchPopup("Hot colors, like red and yellow, increase your score most.", 6);
		Invoke("Elite3_5", 11);
	}
	//Jump with A, color match points with X
	void Elite3_5()
	{		
		LaunchPopup("Only use A to jump in Elite.", 6);
		Invoke("Elite4", 5);
	}
	void Elite4()
	{		
		LaunchPopup("You can press X to collect points from matched color clusters...", 6);
		Invoke("Elite5", 5);
	}
	void Elite5()
	{		
		LaunchPopup("...but use clusters for big trick multipliers instead when you can.", 6);
		Invoke("Elite6", 5);
	}
	void Elite6()
	{		
		LaunchPopup("Training Complete! Have fun competing online and unlocking new skins.", 6);
		Game.Instance.settings.finishedTutorialElite=true;
		Invoke("HidePopup", 7);
	}
	
	
	/// <summary>
	/// Timed chain. The block challenge follows 30 seconds after this text.
	/// </summary>
	void LaunchPopup_ExplainBlocks()
	{
		LaunchPopup("Now there's blocks on the track, synchronized to the music. Collect colors to earn some points.", 6);
		
		Invoke("LaunchPopup_ExplainBlocksChallenge", 30);
	}
	
	/// <summary>
	/// Resets both double-flip counters and turns tracking on. UpdateMissionText then shows "0/2"
	/// while basic training is not done.
	/// </summary>
	void LaunchPopup_ExplainBlocksChallenge()
	{
		LaunchPopup("To unlock another character, do 2 double flip tricks. Jump from wave tops (white stripes) to get enough air for 2 flips.\n\nPress A twice while you're in the air to do 2 flips for 800 points.", 6);
		Game.Instance.settings.unlockedAllTricks=true;
		Game.Instance.justUnlockedCharacters=true;
		trackingDoubleFlipTricks=true;
		numDoubleFlipTricksDone=0;
		doubleFlipTrackedCounter=0;
		
		UpdateMissionText();
	}

	void LaunchPopup_ExplainAllTricks()
	{
		LaunchPopup("You're ready to master jumping from wave tops. The white lines are gone so to find wave tops pay attention to: music changes, color changes, upcoming hilltops, and the minimap.", 6);
	
		Invoke("LaunchPopup_ExplainNoLinesChallenge", 30);
	}
	
	void LaunchPopup_ExplainNoLinesChallenge()
	{
		LaunchPopup("The blocks are gone, but they'll be back. First, do 2 2-flip tricks.  Then you'll get the blocks back.\n\nJump from wave tops to get enough air for 2 flips.\nPress A twice while you're in the air to do 2 flips for 800 points.", 6);
		Invoke("LaunchPopup_ExplainAllTricks2", 60);
		
		trackingDoubleFlipTricks=true;
		numDoubleFlipTricksDone=0;
		UpdateMissionText();
	}
	
	/// <summary>
	/// Does directly what ShowTraffic(true) does, then stops double-flip tracking, which clears the
	/// mission text.
	/// </summary>
	void LaunchPopup_ExplainAllTricks2()
	{
		trafficManager.hideBlocks=false;
		trafficManager.ignoreCollisions=false;
		chainspans.hide=false;
	
		LaunchPopup("Now the blocks are back and you've unlocked bigger tricks that are worth more points, but take longer to finish.\n\nA(green) is still a 1.0 second trick.\nX(blue) is for a 2.0 second trick.\nB(red) is for a 3.0 second trick.\nY(yellow) is for a 5.0 second Ultra trick. You'll need to jump from a large peak to do a 5.0 second trick - watch the minimap to see those coming.", 6);
		Game.Instance.settings.taughtProUnlock=true;
		
		trackingDoubleFlipTricks=false;
		UpdateMissionText();
	}
	
	/// <summary>
	/// OnPlayerLandedWithPoints clears trackingProUnlockScoreJump after any landing worth 3000
	/// points or more.
	/// </summary>
	void LaunchPopup_ExplainProUnlockChallenge()
	{
		LaunchPopup("You've really mastered jumping and are ready to start competing so the white stripes are still gone from wave tops. To unlock competitive Pro League, land a jump worth at least 3,000 points.\n\nA single 3.0 second red trick would give you 3,000 points.", 6);

		Game.Instance.settings.unlockedPro=true;
		Game.Instance.justUnlockedCharacters=true;
		
		trackingProUnlockScoreJump=true;
		UpdateMissionText();
	}
	
	void LaunchPopup_ExplainPro()
	{
		LaunchPopup("You can get way more points for tricks in Pro Leauge than you could in Casual. In Pro League, you have a trick multiplier that increases trick scores.\n\nTo get a big multiplier (it's the number by your hands) fill up your grid with blocks before a jump.", 6);
	
		Invoke("LaunchPopup_MutiplierChallenge", 30);
	}
	
	void LaunchPopup_MutiplierChallenge()
	{
		LaunchPopup("Your next challenge is to get your multiplier (the number by your hands) up to x2.0.  If you do a trick with a x2.0 multiplier, it will double the score of that trick when you land.", 6);
		
		Invoke("LaunchPopup_ExplainPro2", 60);
	}
	
	void LaunchPopup_ExplainPro2()
	{
		LaunchPopup("In Pro League, you can crash if you don't have enough air for your trick. However, you can downgrade tricks.  For example, press A while doing an Ultra (Y) to turn it into a single Flip if you change your mind.", 6);
	
		Invoke("LaunchPopup_ExplainPro3", 30);
	}
	
	void LaunchPopup_ExplainPro3()
	{
		LaunchPopup("If you have a big grid full of blocks, try to carry them up with you into a jump to maximize your trick multiplier. However, even if you don't jump, a full grid of blocks will collect for lots of points.", 6);

		Invoke("LaunchPopup_ExplainPro4", 20);
	}
	
	void LaunchPopup_ExplainPro4()
	{
		LaunchPopup("Every song has its own leaderboard. Look for leaderboards on the song selection screen. Try to beat your friends!", 6);
		
		Game.Instance.settings.unlockedElite=true;
		Game.Instance.justUnlockedCharacters=true;
	}
	
	void LaunchPopup_ExplainElite()
	{
		LaunchPopup("In Elite League, blocks come in 4 different colors.  They only count towards your trick multiplier when 3 or more of the same color are touching in a cluster.", 6);

		Invoke("LaunchPopup_ExplainElite2", 20);
	}
	
	void LaunchPopup_ExplainElite2()
	{
		LaunchPopup("Only matched blocks on your grid increase your trick multiplier. The bigger the color clusters the better. Hot colors, like RED and YELLOW boost your multiplier the most.", 6);

		Invoke("LaunchPopup_ExplainElite3", 20);
	}
	
	void LaunchPopup_ExplainElite3()
	{
		LaunchPopup("In Elite, matched clusters don't automatically collect like they did in Pro. Press X to collect all the matched clusters in your grid for some points.\n\nTraining done -- see you on the leaderboards!", 6);
		
		Game.Instance.settings.basicTrainingDone=true;
	}
	#endregion

	
	#region Event Delegates
	/// <summary>
	/// Listeners exist only while this component is enabled. Every AddListener here needs a
	/// matching RemoveListener in OnDisable.
	/// </summary>
	void OnEnable()
	{
		Messenger<float>.AddListener("PlayerJumped", new Callback<float>(OnPlayerJumped));
		Messenger<float>.AddListener("PlayerJumpedWithMultiplier", new Callback<float>(OnPlayerJumpedWithMultiplier));
		// The int and float arguments of this event are ignored. The landing is judged from the
		// counters gathered since takeoff.
		Messenger<int, float>.AddListener("PlayerLandedFromDistanceTime", new Callback<int, float>(OnPlayerLandedFromDistance));
		Messenger.AddListener("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
		Messenger.AddListener("PlayerMissedRamp", new Callback(OnPlayerMissedRamp));
		Messenger<int>.AddListener("TrickStarted", new Callback<int>(OnTrickStarted));
		Messenger<int, int>.AddListener("TrickDone", new Callback<int, int>(OnTrickDone));
		Messenger<int, int, Vector3>.AddListener("TrafficCollected", new Callback<int, int, Vector3>(OnTrafficCollected));
		Messenger.AddListener("WakeboarderCrossedOptimalJumpSpot", new Callback(OnWakeboarderCrossedOptimalJumpSpot));
		Messenger<float>.AddListener("TrickMultiplierChanged", new Callback<float>(OnTrickMultiplierChanged));
		Messenger<float>.AddListener("PuzzleMatchesCollected", new Callback<float>(OnPuzzleMatchesCollected));	
		Messenger<int, int>.AddListener("PlayerLandedWithPoints", new Callback<int, int>(OnPlayerLandedWithPoints));
		Messenger<Game.ControlMethod>.AddListener("CurrentInputDeviceChanged", new Callback<Game.ControlMethod>(OnCurrentInputDeviceChanged));
	}
	
	/// <summary>
	/// Removal works with new delegate instances because C# delegates compare equal when they have
	/// the same target and method.
	/// </summary>
	void OnDisable()
	{
		Messenger<float>.RemoveListener("PlayerJumped", new Callback<float>(OnPlayerJumped));
		Messenger<float>.RemoveListener("PlayerJumpedWithMultiplier", new Callback<float>(OnPlayerJumpedWithMultiplier));
        Messenger<int, float>.RemoveListener("PlayerLandedFromDistanceTime", new Callback<int, float>(OnPlayerLandedFromDistance));
		Messenger.RemoveListener("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
		Messenger.RemoveListener("PlayerMissedRamp", new Callback(OnPlayerMissedRamp));
		Messenger<int>.RemoveListener("TrickStarted", new Callback<int>(OnTrickStarted));
		Messenger<int, int>.RemoveListener("TrickDone", new Callback<int, int>(OnTrickDone));
		Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", new Callback<int, int, Vector3>(OnTrafficCollected));
		Messenger.RemoveListener("WakeboarderCrossedOptimalJumpSpot", new Callback(OnWakeboarderCrossedOptimalJumpSpot));
		Messenger<float>.RemoveListener("TrickMultiplierChanged", new Callback<float>(OnTrickMultiplierChanged));
		Messenger<float>.RemoveListener("PuzzleMatchesCollected", new Callback<float>(OnPuzzleMatchesCollected));	
		Messenger<int, int>.RemoveListener("PlayerLandedWithPoints", new Callback<int, int>(OnPlayerLandedWithPoints));
		Messenger<Game.ControlMethod>.RemoveListener("CurrentInputDeviceChanged", new Callback<Game.ControlMethod>(OnCurrentInputDeviceChanged));
	}
	#endregion
	
	
	/// <summary>
	/// Shows progress like "1/2" only while double flips are tracked and basic training is
	/// unfinished. Otherwise the text stays empty.
	/// </summary>
	void UpdateMissionText()
	{
		missionText.Text=string.Empty;
		
		
		if(!Game.Instance.settings.basicTrainingDone && trackingDoubleFlipTricks)
		{
			missionText.Text = doubleFlipTrackedCounter.ToString()+"/2";
		}
		
	}
	
	/// <summary>
	/// Counts on the unscaled clock after one end-of-frame wait, so the popup closes on time even
	/// while the game is paused. Callers start it by string so StopCoroutine with the same string
	/// can cancel the previous timer.
	/// </summary>
	IEnumerator ClosePopupWhenAppropriate(float secondsOpen)
	{
		yield return new WaitForEndOfFrame();
		
		float startTime=Time.realtimeSinceStartup;
		while(Time.realtimeSinceStartup - startTime < secondsOpen)
		{
			yield return new WaitForEndOfFrame();
		}
		
		ClosePopup();
		yield return 0;
	}
	
	/// <summary>
	/// Pushes the text into the mission alert and opens it through SendMessage.
	/// </summary>
	void LaunchAlert(string text)
	{
		missionAlert.SendMessage("SetText", text);
		missionAlert.SendMessage("Open");
	}
	
	/// <summary>
	/// Sends Close to the popup and its children but leaves the object active, so RepeatPopup and
	/// LaunchPopup can reopen it.
	/// </summary>
	public void ClosePopup()
	{
        UIGamepadManager.instance.ClearHoverFocus();
		popup.BroadcastMessage("Close", SendMessageOptions.DontRequireReceiver);
	}
	
	/// <summary>
	/// Reopens the popup with its current text. Activating the popup recursively would also switch
	/// its Yes and No buttons on, so their earlier states are saved first and restored afterwards.
	/// A fresh six-second close timer follows.
	/// </summary>
	void RepeatPopup()
	{
		// remember yes/no buttons
		bool yesIsActive=popup_YesButton.active;
		bool noIsActive=popup_NoButton.active;
		
		popup.SetActiveRecursively(true);
		popup.BroadcastMessage("Open", SendMessageOptions.DontRequireReceiver);
		
		if(!yesIsActive){
			popup_YesButton.SetActiveRecursively(false);
		}
		if(!noIsActive){
			popup_NoButton.SetActiveRecursively(false);
		}
		
		StopCoroutine("ClosePopupWhenAppropriate");
		StartCoroutine("ClosePopupWhenAppropriate", 6f);
	}
	

	
	/// <summary>
	/// Reads a TextSetter on the popup root only, not its children. Mouse and keyboard get their
	/// own texts, and any other method gets the gamepad text.
	/// </summary>
	private void SetPopupTextByControlMethod()
	{
		TextSetter ts=popup.GetComponent<TextSetter>();
		if(ts!=null){
			switch(Game.Instance.GetControlMethod())
			{
			case Game.ControlMethod.mouse:
				ts.SetText(popupText_Mouse);
				break;
			case Game.ControlMethod.keyboard:
				ts.SetText(popupText_Keyboard);
				break;
			default:
				ts.SetText(popupText_Gamepad);
				break;	
			}
		}
	}
	
	/// <summary>
	/// Uses the same text for all three control methods.
	/// </summary>
	void LaunchPopup(string unifiedString, float openSeconds=6)
	{
		LaunchPopup(unifiedString, unifiedString, unifiedString, openSeconds);
	}
	
	/// <summary>
	/// Order matters: store the texts, activate the popup, hide the buttons, send Open, set the
	/// text, then restart the close timer. The previous timer is stopped first, so an older popup's
	/// timer cannot close this one early.
	/// </summary>
	void LaunchPopup(string gamepadString, 
	                 string mouseString,
					 string keyboardString,
	                 float openSeconds=6)
	{
		popupText_Gamepad=gamepadString;
		popupText_Mouse=mouseString;
		popupText_Keyboard=keyboardString;
		
		popup.SetActiveRecursively(true);
		
		ShowYesNo_OnPopup(false);
		popup.BroadcastMessage("Open", SendMessageOptions.DontRequireReceiver);
		
		SetPopupTextByControlMethod();
		
		StopCoroutine("ClosePopupWhenAppropriate");
		StartCoroutine("ClosePopupWhenAppropriate", openSeconds);
	}
	

	
	#region POPUP BIG
	/// <summary>
	/// Restores time and music and sends Close to the big popup. isTutorialPaused and the cursor
	/// lock are left as they are.
	/// </summary>
	public void CloseBigPopup()
	{
		Time.timeScale=1f;
		Music.Instance.Pause(false);
		UIGamepadManager.instance.ClearHoverFocus();
		popupBig.BroadcastMessage("Close");
		closeButtonBig.SetActiveRecursively(false);
	}
	
	/// <summary>
	/// Waits four frames before pausing, then two real seconds before showing the close button, so
	/// the big popup cannot be closed during its first two seconds. Real time is used because the
	/// game is paused by then.
	/// </summary>
	IEnumerator PauseAndActivateCloseButtonAfterDelay()
	{		
		Debug.Log("PauseAndActivateCloseButtonAfterDelay");
		// pause main game
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		
		Debug.Log("Setting Time.timeScale to .000000001f");
		Music.Instance.Pause(true);
		
		Time.timeScale=0.0000001f;
		
		Debug.Log("Time.timeScale changed");
		
		float startTime=Time.realtimeSinceStartup;
		while(Time.realtimeSinceStartup-startTime<2.0f)
		{
			yield return new WaitForEndOfFrame();
		}
		
		Debug.Log("ACTIVATE close button");
		Screen.lockCursor=false;
		closeButtonBig.SetActiveRecursively(true);
		
		yield return 0;
	}
	 
	
	/// <summary>
	/// Hides the small popup and the trick HUDs before opening the big one. Its text goes through a
	/// TextSetter found among the big popup's children.
	/// </summary>
	void LaunchPopupBig(string displayString)
	{
		HidePopup();
		Debug.Log("LaunchPopupBig: "+displayString);
		
		trickHUDManager.HideTrickHUDs();
		
		popupBig.SetActiveRecursively(true);
		popupBig.BroadcastMessage("Open");
		closeButtonBig.SetActiveRecursively(false);
		
		//NGUI text setter:
		TextSetter ts = popupBig.GetComponentInChildren<TextSetter>();
		if(ts!=null){ ts.SetText(displayString); }
		
		StartCoroutine(PauseAndActivateCloseButtonAfterDelay());
	}
	
	void LaunchPopup_HowToUnlockAllCharacters()
	{
	}
	#endregion POPUP BIG
	
	void DoMultiplierTeachPopup()
	{
	}
	
	void WakeboarderMaybeMissedOptimalJumpSpot()
	{
	}
	
	void OnWakeboarderCrossedOptimalJumpSpot()
	{
	}
	

	/// <summary>
	/// Zeroes every slot. OnPlayerJumped calls it at each takeoff, so all trick checks on landing
	/// see only the current jump.
	/// </summary>
	void ClearCompletedTricks()
	{
		for(int i=0;i<tricksCompletedThisJump.Length;i++)
		{
			tricksCompletedThisJump[i]=0;
		}
	}
	
	/// <summary>
	/// Stored at takeoff and compared on landing by both multiplier challenges.
	/// </summary>
	void OnPlayerJumpedWithMultiplier(float multiplier)
	{
		jumpMultiplier=multiplier;
	}
	
	/// <summary>
	/// Skipped entirely once basic training is done. Otherwise it resets the per-jump counts, marks
	/// the player airborne and keeps the reported air time for the landing checks.
	/// </summary>
	void OnPlayerJumped(float airTime)
	{
		
		
		if(Game.Instance.settings.basicTrainingDone){
			return;
		}
		
		totatTricksCompletedThisJump=0;
		
		if(airTime>mostAirTimeThisRun)
		{
			mostAirTimeThisRun=airTime;
		}
		
		jumpWasAtAnOptimalCountdownSpot=false;
		// A jump counts as optimal when it starts within 0.7 seconds of a best-jump ring and
		// reports at least 75% of that jump's air duration. For example, with a best jump at 40.0
		// s and 3.2 s of air, a jump at 40.5 s with 2.5 s passes (2.5 ≥ 2.4), but one with 2.3 s
		// does not.
		float curSeconds=Highway.Instance.rings[SongSync.Playhead.iCurrentRing].seconds;
		for(int i=0;i<Game.Instance.bestJumps.Length;i++)
		{
			float jumpSeconds=Highway.Instance.rings[ Game.Instance.bestJumps[i].highwayRing ].seconds;
			float jumpAirTime=Game.Instance.bestJumps[i].airDuration;
			
			if( (Mathf.Abs(curSeconds-jumpSeconds)<0.7f) && airTime>=(0.75f*jumpAirTime) )
			{
				jumpWasAtAnOptimalCountdownSpot=true;
			}
		}
		
		
		
		ClearCompletedTricks();
		isJumping=true;
		// This predicted air time, not a measured one, is what every air-time challenge compares
		// against.
		jumpTotalTime=airTime;
		jumpsStarted++;
		UpdateMissionText();
	}
	
	void LaunchPopup_AllCharactersUnlocked()
	{
	}
	
	/// <summary>
	/// This handler has no basicTrainingDone check. It clears the Pro unlock tracking at 3000
	/// points and the final challenge at its threshold.
	/// </summary>
	void OnPlayerLandedWithPoints(int pointsEarned, int pointsPossibleIfNoCrash)
	{
		if(pointsEarned>=3000)
		{
			trackingProUnlockScoreJump=false;
		}
		
		if(waitingForFinalChallenge && pointsEarned>=finalChallengeRequiredPoints)
		{
			waitingForFinalChallenge=false;
		}
		
		UpdateMissionText();
	}
	
	/// <summary>
	/// Runs only for normal landings, and does nothing once basic training is done. Success
	/// callbacks are scheduled through Invoke instead of being called directly, while direct
	/// reports such as ReportDidBackflip run immediately.
	/// </summary>
	void OnPlayerLanded()
	{
		if(Game.Instance.settings.basicTrainingDone){
			return;
		}
	
		if(watchingForMultiplierChallenge && jumpMultiplier>=multiplierChallengeMultiplier && totatTricksCompletedThisJump>0){
			watchingForMultiplierChallenge=false;
		}
		
		if(waitingForBackflip)
		{
			if(tricksCompletedThisJump[2]>0 || tricksCompletedThisJump[3]>0 || tricksCompletedThisJump[4]>0)
			{
				ReportDidBackflip();
			}
		}
		
		if(waitingForTwist)
		{
			if(tricksCompletedThisJump[3]>0 || tricksCompletedThisJump[4]>0)
			{
				ReportDidTwist();
			}
		}
		
		if(trackingDoubleFlipTricks)
		{
			// A landing counts when more than one trick 0 or more than one trick 1 was completed.
			// Reaching the count triggers the report on the same landing.
			if(tricksCompletedThisJump[0]>1 || tricksCompletedThisJump[1]>1)
			{
				doubleFlipTrackedCounter++;
			}
			
			if(doubleFlipTrackedCounter>1)
			{
				ReportCompletedTwoDoubleFlipJumps();
			}
		}
		
		if(tricksCompletedThisJump[1]>mostTricksThisRun)
		{
			mostTricksThisRun=tricksCompletedThisJump[1];
		}
		
		// Any jump that reported at least two seconds of air turns off the jump signs setting.
		if(jumpTotalTime>=2){
			Game.Instance.settings.showJumpSigns=false;
		}
		
		if(waitingForFirstTrickSuccess && tricksCompletedThisJump[1]>0)
		{
			Report_FirstTrickSuccess();
		}
		
		if(trackingFirstDecentJump && jumpTotalTime>=2){
			Report_FirstDecentJump();
		}
		
		if(waitingForLandingAfterTrickCombo)
		{
			int numTricksCompletedThisJump=0;
			if(tricksCompletedThisJump[1]>0){numTricksCompletedThisJump++;}
			if(tricksCompletedThisJump[2]>0){numTricksCompletedThisJump++;}
			if(tricksCompletedThisJump[3]>0){numTricksCompletedThisJump++;}
			if(tricksCompletedThisJump[4]>0){numTricksCompletedThisJump++;}
			
			if(numTricksCompletedThisJump>1){
				waitingForLandingAfterTrickCombo=false;
			}
		}
		
		// The && short-circuits, so the -1 default trick ID is never used as an index while no
		// trick challenge is armed.
		if( waitingForTrickLanding && (tricksCompletedThisJump[waitingForTrickLanding_trickID]>=waitingForTrickLanding_count) )
		{
			waitingForTrickLanding=false;
			if(waitingForTrickLanding_SuccessFunctionName!=null){
				Invoke(waitingForTrickLanding_SuccessFunctionName, 0f);
			}
		}
		
		if(waitingForLanding && (jumpTotalTime >= waitingForLanding_RequiredAirTime))
		{
			waitingForLanding=false;
			if(waitingForLanding_SuccessFunctionName!=null){
				Invoke(waitingForLanding_SuccessFunctionName, 0f);
			}
		}

		
		// Counts jumps that finished at least one trick. AskIfReadyForBlocks waits until this
		// reaches two.
		if(totatTricksCompletedThisJump>0){
			numJumpsWithTricksCompleted++;
		}
		if(waitingForFirstMultiplierChallenge && 
			jumpMultiplier>=multiplierChallengeMultiplier
			&& totatTricksCompletedThisJump>0)
		{
			waitingForFirstMultiplierChallenge=false;
			if(firstMultiplierChalleng_CallbackFunction!=null){
				// Delayed by half a second, unlike the zero-delay callbacks above.
				Invoke(firstMultiplierChalleng_CallbackFunction,0.5f);
			}
		}
		
		UpdateMissionText();	
	}
	
	/// <summary>
	/// Shared end of every jump. Stages that wait on isJumping resume after either a normal or a
	/// crash landing.
	/// </summary>
	void JumpEnded()
	{
		isJumping=false;
		isTricking=false;
		jumpsEnded++;
	}
	
	/// <summary>
	/// Judges the challenges before marking the jump over. Crash landings skip OnPlayerLanded, so
	/// they never satisfy a challenge.
	/// </summary>
	void OnPlayerLandedFromDistance(int i, float f)
	{
		OnPlayerLanded();
		JumpEnded();
	}
	
	void OnPlayerCrashLanded()
	{
		JumpEnded();
	}
	
	void OnPlayerMissedRamp()
	{
	}
	
	void OnTrickStarted(int trickID)
	{
		tricksStarted++;
		isTricking=true;
	}
	
	/// <summary>
	/// trickID must be 0 to 4 to fit tricksCompletedThisJump. It also feeds the per-jump total that
	/// the multiplier challenges require.
	/// </summary>
	void OnTrickDone(int trickID, int points)
	{
		tricksCompleted++;
		isTricking=false;
		totatTricksCompletedThisJump++;
		
		tricksCompletedThisJump[ trickID ]++;

	}
	
	void OnTrafficCollected(int type, int lane, Vector3 pos)
	{
	}
	
	/// <summary>
	/// Keeps the latest multiplier for the message in SecondPart_WakeboardTutorial2, and clears the
	/// reach-2.0 wait on any report of 2 or more.
	/// </summary>
	void OnTrickMultiplierChanged(float trickMultiplier)
	{
		currentMultiplier=trickMultiplier;
		if(waitingForMultiplier_2 && trickMultiplier>=2){
			waitingForMultiplier_2=false;
		}
	}
	
	void OnPuzzleMatchesCollected(float f)
	{
	}
}
