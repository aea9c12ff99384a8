/*
 * Routes gamepad input into the sprite-based UI. Each frame, Update polls InControl devices, fires
 * registered hotkeys, switches between pointer mode and gamepad mode, and turns stick deflection
 * into repeated focus moves that speed up while held. Focus lives in activeControl and
 * activeCompass. HoverFocusTo and MoveGamepadPointer move focus by sending synthetic MOVE and
 * MOVE_OFF pointer events through one shared POINTER_INFO. Taps go out as TAP or PRESS events;
 * ordinary buttons get theirs after a short delay during which input is blocked. It also spawns
 * cross-scene singleton prefabs from Resources, both in Awake and on every Update.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using InControl;
public class UIGamepadManager : MonoBehaviour {

	/// <summary>
	/// Seconds between auto-repeat moves at the start of a held stick; PollGamepadStick resets both
	/// per-axis thresholds to this on every new push or direction reversal.
	/// </summary>
	public float scrollTimeThreshold = 0.15f;
	/// <summary>
	/// Floor that the per-axis thresholds shrink toward by 0.005 per repeat; with both defaults at
	/// 0.15 the repeat rate stays constant.
	/// </summary>
	public float minScrollTimeThreshold = 0.15f;
	/// <summary>
	/// Seconds a non-repeating UIButton is shown in its ACTIVE state before its TAP is delivered by
	/// SendTAP_WithFakedDelay.
	/// </summary>
	public float invokeDelayOnTap = 0.15f;
	public EZAnimation.EASING_TYPE listEaseType = EZAnimation.EASING_TYPE.Linear;
	float listEaseTime = 0.25f;
	public bool mirrorCompasses = true;
	/// <summary>
	/// Stick values strictly between -0.65 and 0.65 on an axis are treated as centered.
	/// </summary>
	float deadzone = 0.65f;
	/// <summary>
	/// True while in gamepad navigation mode; CheckActiveInputMethod sets it on stick movement and
	/// clears it on a mouse click or touch.
	/// </summary>
	bool useGamepad = false;
	bool gamepadAvailable = false;
	UIManager uiManager;
	List<HotkeyInfo> hotkeys;
	/// <summary>
	/// Currently hovered control; Action1 taps go to it, and under a modal compass only its hotkeys
	/// fire.
	/// </summary>
	public AutoSpriteControlBase activeControl = null;
	UIGamepadCompass activeCompass = null;
	/// <summary>
	/// Set while a delayed tap is pending so Update ignores all input until the tap is delivered.
	/// </summary>
	bool skipInputPolling = false;
	bool suspended = false;
	/// <summary>
	/// Single POINTER_INFO reused for every synthetic event; each sender calls Reset before setting
	/// evt so fields from an earlier event do not carry over.
	/// </summary>
	POINTER_INFO ptr = new POINTER_INFO();
	/// <summary>
	/// First object ever passed to HoverFocusTo; used as a fallback focus target and to seed
	/// activeControl when gamepad mode starts.
	/// </summary>
	GameObject firstHoverObject = null;
	bool bInitialized = false;
	/// <summary>
	/// Control that was focused before the last focus change; it receives MOVE_OFF and is the
	/// target of RevertFocusToPreviousControl.
	/// </summary>
	AutoSpriteControlBase prevActiveControl = null;
    /// <summary>
    /// True while any bumper or trigger is held; makes the stick auto-repeat counters advance six
    /// times faster.
    /// </summary>
    bool isSpeedScrolling = false;
    static InControlManager inControlManager;    // The object that provides the InControl.cs actions.
    /// <summary>
    /// When set, HandleTap ignores every tap except those coming from the non-modal hotkey path,
    /// which pass isHotkey true.
    /// </summary>
    public static bool somethingElseHasFocus = false;

	/// <summary>
	/// Resolved by a scene search on first access and cached in s_Instance; returns null when none
	/// exists, logging a warning only in the editor.
	/// </summary>
	public static UIGamepadManager instance
	{
		get
		{
			if (s_Instance == null)
			{
				s_Instance = FindObjectOfType(typeof(UIGamepadManager)) as UIGamepadManager;
				if (s_Instance == null && Application.isEditor)
				{
					Debug.LogWarning("Could not locate a UIGampadManager object. You should have exactly one UIGampadManager in the scene.");
				}
			}

			return s_Instance;
		}
	}

	/// <summary>
	/// Same lookup as instance, without the warning, reduced to a bool.
	/// </summary>
	public static bool Exists()
	{
		if (s_Instance == null)
		{
			s_Instance = FindObjectOfType(typeof(UIGamepadManager)) as UIGamepadManager;
		}
		
		if (s_Instance != null)
		{
			return true;
		}
		else
		{
			return false;
		}
	}
    void OnApplicationQuit()
    {
        Debug.LogWarning("OnShutdown message sent");
        Game.Instance.OnShutdown();
    }

	/// <summary>
	/// For each cross-scene service whose static instance is null, instantiates the prefab loaded
	/// from Resources under the listed name and stores its component. Because Update calls this
	/// every frame, any service whose instance becomes null is recreated on the next frame.
	/// LeaderboardData.run is invoked on every call, not only when the object is created.
	/// </summary>
	void CreateSingletons()
	{

		if( AudioPlayer_CrossScene.instance == null) {
			AudioPlayer_CrossScene.instance = ((GameObject)Instantiate(Resources.Load("AudioPlayer_CrossScene"))).GetComponent<AudioPlayer_CrossScene>();
		}
		
		if( StorageManager.instance == null) {
			StorageManager.instance = ((GameObject)Instantiate(Resources.Load("StorageManager"))).GetComponent<StorageManager>();
		}

		if( LeaderboardContents.instance == null) {
			LeaderboardContents.instance = ((GameObject)Instantiate(Resources.Load("LeaderboardContents"))).GetComponent<LeaderboardContents>();
			if(LeaderboardContents.instance == null) {
				Logger.LogError("wtf");
			}
		}
        if (LeaderboardData.instance == null)
        {
            LeaderboardData.instance = new LeaderboardData();
        }
        LeaderboardData.instance.run();

		if( GameSocket.Instance == null) {
			GameSocket.Instance = ((GameObject)Instantiate(Resources.Load("GameSocket"))).GetComponent<GameSocket>();
			if(GameSocket.Instance == null) {
				Logger.LogError("wtfx2");
			}
		}
		if( Loader.instance == null) {
			Loader.instance = ((GameObject)Instantiate(Resources.Load("Loader"))).GetComponent<Loader>();
		}
		if( SongScanner.instance == null) {
			SongScanner.instance = ((GameObject)Instantiate(Resources.Load("SongScanner"))).GetComponent<SongScanner>();
		}

		if( Radio.instance == null) {
			Radio.instance = ((GameObject)Instantiate(Resources.Load("Radio"))).GetComponent<Radio>();
		}

		if( SocialContent.instance == null) {
			SocialContent.instance = ((GameObject)Instantiate(Resources.Load("SocialContent"))).GetComponent<SocialContent>();
		}



		if (ChallengeSender.instance == null) {
			ChallengeSender.instance = ((GameObject)Instantiate(Resources.Load("ChallengeSender"))).GetComponent<ChallengeSender>();
		}


		if (vSyncWatcher.instance == null) {
			vSyncWatcher.instance = ((GameObject)Instantiate(Resources.Load("vSyncWatcher"))).GetComponent<vSyncWatcher>();
		}

		if (LiveScoreboardRivals.instance == null) {
			LiveScoreboardRivals.instance = ((GameObject)Instantiate(Resources.Load("LiveScoreboardRivals"))).GetComponent<LiveScoreboardRivals>();
		}	


		if( LuaMods.instance == null) {
			LuaMods.instance = ((GameObject)Instantiate(Resources.Load("LuaMods"))).GetComponent<LuaMods>();
		}
		
		if( ObjReader.instance == null) {
			ObjReader.instance = ((GameObject)Instantiate(Resources.Load("ObjReader"))).GetComponent<ObjReader>();
		}

		if (ArtworkDownloader.instance == null) {
			ArtworkDownloader.instance = ((GameObject)Instantiate(Resources.Load("ArtworkDownloader"))).GetComponent<ArtworkDownloader>();
		}

		if (NamedPipeServer.instance == null) {
			NamedPipeServer.instance = ((GameObject)Instantiate(Resources.Load("NamedPipeServer"))).GetComponent<NamedPipeServer>();
		}
        // The nav frame prefab is spawned only when createNavBar is set; its NavFrame component is
        // looked up with GetComponentInChildren, which includes the prefab's children.
        if (createNavBar)
        {
            if (NavFrame.instance == null)
            {
                NavFrame.instance = ((GameObject)Instantiate(Resources.Load("__NavFrameTop"))).GetComponentInChildren<NavFrame>(); 
            }

        }
        // inControlManager is static, so it is checked across all instances of this manager, not
        // per object.
        if (inControlManager == null)
        {
            GameObject obj= ((GameObject)Instantiate(Resources.Load("InControlManager")));
            inControlManager = obj.GetComponent<InControlManager>();
        }

    }


	/// <summary>
	/// Clears the stored starting hover; Start focuses whatever startingHover holds three frames
	/// later, so only a target set after this point is used.
	/// </summary>
	void Awake() {
		Game.Instance.startingHover = null;

        Initialize();
		CreateSingletons();
	}

	/// <summary>
	/// Runs its body once, guarded by bInitialized, and may be reached earlier from
	/// RegisterHotkeys. Records whether any joystick names are reported and seeds both per-axis
	/// thresholds from scrollTimeThreshold.
	/// </summary>
	private void Initialize() {
		if (!bInitialized) {
			hotkeys = new List<HotkeyInfo>();
			ptr = new POINTER_INFO();
			gamepadAvailable = Input.GetJoystickNames().Length > 0;
			scrollTimeThresholdVertical = scrollTimeThreshold;
			scrollTimeThresholdHorizontal = scrollTimeThreshold;
			bInitialized = true;
		}
	}


	public bool IsUsingCursorBasedNavigation() {
		return useGamepad;
	}


	/// <summary>
	/// Coroutine that waits three end-of-frame yields before focusing startingHover, giving other
	/// objects time to set it; HoverFocusTo returns immediately on null.
	/// </summary>
	IEnumerator Start() {
		uiManager = ((GameObject)gameObject).GetComponent<UIManager>();
		
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		
		HoverFocusTo(Game.Instance.startingHover);
	}

	/// <summary>
	/// Update still tracks resolution and creates singletons while suspended, but returns before
	/// any input handling.
	/// </summary>
	public void Suspend() {
		suspended = true;
	}
	public void Resume() {
		suspended = false;
	}

	/// <summary>
	/// Linear scan for an entry with the same trigger and control; returns false before Initialize
	/// has created the list.
	/// </summary>
	bool HotkeyExists(string trigger, AutoSpriteControlBase theControl) {
		if (hotkeys == null) {
			return false;
		}

		for (int i = 0; i < hotkeys.Count; i++) {
				if(hotkeys[i].control == theControl && hotkeys[i].trigger == trigger) {
					return true;
				}
		}
		return false;
	}

	/// <summary>
	/// Adds one HotkeyInfo per trigger not already registered for this control, so repeated
	/// registration is harmless. A null control returns silently; a null triggers array throws
	/// inside the try and is only logged.
	/// </summary>
	public void RegisterHotkeys(string[] triggers, AutoSpriteControlBase theControl) {
		try {
			if(theControl==null) { return; }
			

			if (hotkeys == null) {
				Initialize();
			}
			

				foreach (string trigger in triggers) {
					if(!HotkeyExists(trigger, theControl)) {
						hotkeys.Add( new HotkeyInfo(trigger, theControl) );
					}
				}
			
		} catch (Exception e) {
			Debug.Log("error in Register Hotkeys:"+e.ToString());
		}
	}
	public void DeRegisterHotkeys( AutoSpriteControlBase theControl) {
		if(theControl == null) {
			return;
		}
		if (hotkeys == null) {
			return;
		}
		
		// Iterates backward so RemoveAt does not shift unvisited entries and skip them.
		for (int i = hotkeys.Count - 1; i >=0 ; i--)
		{
			if(hotkeys[i].control == theControl) {
					hotkeys.RemoveAt(i);
			}
		}
	}

	public bool GetIfUsingGamepad() {
		return useGamepad;
	}

	/// <summary>
	/// Sends MOVE_OFF to the control and tells its compass, if any, that it lost hover.
	/// </summary>
	void RemoveHoverFrom(AutoSpriteControlBase unfocusedControl) {
		if(unfocusedControl==null) { return; }
		ptr.Reset();
		ptr.evt = POINTER_INFO.INPUT_EVENT.MOVE_OFF;
		unfocusedControl.OnInput(ptr);
			UIGamepadCompass c = unfocusedControl.gameObject.GetComponent<UIGamepadCompass>();
			if(c!=null) {
			 c.OnHoverChange(false);
		}
	}

	public void RevertFocusToPreviousControl() {
		if (prevActiveControl != null) {
			HoverFocusTo(prevActiveControl.gameObject);
		}
	}

	/// <summary>
	/// Drops focus without sending MOVE_OFF and without touching prevActiveControl.
	/// </summary>
	public void ClearHoverFocus() {
		activeCompass=null;
		activeControl = null;

	}

	/// <summary>
	/// Makes the object active only if it is active itself and carries both an
	/// AutoSpriteControlBase and a UIGamepadCompass. Unlike HoverFocusTo, it sends no MOVE to the
	/// new control, only OnHoverChange(true) to its compass.
	/// </summary>
	public void SetActiveControl(GameObject focusObject) {
		if(focusObject == activeControl) { return; }
		if (!focusObject.active) { return; }
	
		AutoSpriteControlBase as2 = focusObject.GetComponent<AutoSpriteControlBase>();
		if(as2==null) { return; }

	
		//this if controller is used to skip "junk"
		if (focusObject.GetComponent<UIGamepadCompass>() != null) {
			

			prevActiveControl = activeControl;
			activeControl = as2;
			activeCompass = focusObject.GetComponent<UIGamepadCompass>();

			if (activeCompass != null) {
				activeCompass.OnHoverChange(true);
			}
			if (prevActiveControl != null && prevActiveControl != activeControl) {
					RemoveHoverFrom(prevActiveControl);
			}
		}
	}

	/// <summary>
	/// Stores the object as Game's startingHover, and as firstHoverObject if that is unset, then
	/// asks its compass through PassFocusIfWanted which compass should take focus. If there is
	/// none, it returns with focus unchanged. Otherwise it finds the control on that object or its
	/// children, sends it MOVE, makes it active, sends MOVE_OFF to the previous control, and
	/// highlights and scrolls the new compass.
	/// </summary>
	public void HoverFocusTo(GameObject focusObject, bool activateIfInactive = false) {
		if (focusObject == null) { return; }
		// Inactive targets are ignored unless activateIfInactive is passed, in which case the
		// object is activated first.
		if (!focusObject.activeInHierarchy) {
			if (!activateIfInactive) { return; }
			focusObject.SetActive(true);
		}

		if (focusObject != null) {
			Game.Instance.startingHover = focusObject;
			if (firstHoverObject == null) {
				firstHoverObject =focusObject;
			}
		}
		UIGamepadCompass cc= focusObject.GetComponent<UIGamepadCompass>();
		UIGamepadCompass subCompass = null;
		if ( cc != null) {
			subCompass = cc.PassFocusIfWanted(null, GAMEPAD_DIRECTION.NONE);
		}
		// Assigned before the early return, so when no compass takes focus prevActiveControl ends
		// up equal to activeControl.
		prevActiveControl = activeControl;
		if (subCompass == null) {
			return;
		}
		focusObject = subCompass.gameObject;

		AutoSpriteControlBase control = focusObject.GetComponent<AutoSpriteControlBase>();
		if (control == null) {
			control = focusObject.GetComponentInChildren<AutoSpriteControlBase>();
		}

		if(control == null) {
			Debug.LogWarning("HoverFocusTo object with no button:"+focusObject.name);
			return;
		}

		// The new control receives MOVE before the old one receives MOVE_OFF.
		ptr.Reset();
		ptr.evt = POINTER_INFO.INPUT_EVENT.MOVE;
		control.OnInput(ptr);

		
		activeControl = control;
			activeCompass = activeControl.gameObject.GetComponent<UIGamepadCompass>();
		// Re-hovering the already active control sends no MOVE_OFF, so a control never unhovers
		// itself.
		if (prevActiveControl != null && prevActiveControl != activeControl) {
			RemoveHoverFrom(prevActiveControl);
		}

	
		if (activeCompass != null) {
				activeCompass.OnHoverChange(true);
				activeCompass.ScrollListToMeIfApplicable();
		}

	}

	//Used to fake a activation, like it was clicked, this is needed currently to support 
	//btn animations, near as I can tell. It looks bad to instantly throw them into a scene/action state
	public void SendTAP_FromVRController(IUIObject uiobject) {
		SendTAP(uiobject);
	}

	void SendTAP(IUIObject uiobject) {
		ptr.Reset ();
		ptr.evt = POINTER_INFO.INPUT_EVENT.TAP;
		uiobject.OnInput(ptr);
	}

	/// <summary>
	/// Plays the click sound at once, then blocks input here and in UIManager and shows the ACTIVE
	/// state while waiting. It then sends TAP with soundOnClick temporarily nulled so the sound
	/// does not play twice, restores the sound, unblocks input and sets the OVER state.
	/// </summary>
	IEnumerator SendTAP_WithFakedDelay(float invokeDelay, UIButton button) {

		//just for sound
		if(button.soundOnClick!=null) {
            button.soundOnClick.PlayOneShot(button.soundOnClick.clip,1.0f);
		}

		skipInputPolling = true;
		uiManager.blockInput = true;		
		button.SetControlState(UIButton.CONTROL_STATE.ACTIVE);

        // WaitForSeconds counts scaled time, so multiplying by timeScale keeps the real wait near
        // invokeDelay: at timeScale 0.5, 0.075 scaled seconds take 0.15 real seconds.
        yield return new WaitForSeconds(invokeDelay * Time.timeScale); //A freeze feels better if you scale it
            
        AudioSource storedSound = button.soundOnClick;
		button.soundOnClick = null; //sound already played
		SendTAP(button);
		button.soundOnClick = storedSound; //put it back

		skipInputPolling = false;
		uiManager.blockInput = false;
		button.SetControlState(UIButton.CONTROL_STATE.OVER);

	}

	public void ClickOn(GameObject go) {
		AutoSpriteControlBase control = go.GetComponent<AutoSpriteControlBase>();
		if(control!=null) {
				HandleTap(control);
		}
	}

	/// <summary>
	/// Repeating buttons get PRESS and are released later by ReleaseButton when Action1 is let go;
	/// other buttons get a delayed TAP. Any other control gets TAP at once, followed by MOVE if it
	/// is the focused one, so it returns to a hovered state.
	/// </summary>
	void HandleTap(AutoSpriteControlBase control, bool isHotkey = false) {
		// Ignores null controls, inactive objects, and taps with isHotkey false while
		// somethingElseHasFocus is set.
		if ( (somethingElseHasFocus && !isHotkey) || control==null || !control.gameObject.active) { return; }


		if (control is UIButton) {
			UIButton button1 = (UIButton)control;
			if(button1.repeat) {
				ptr.Reset();
				ptr.evt = POINTER_INFO.INPUT_EVENT.PRESS;
				button1.OnInput(ptr);
			}
			else {
			StartCoroutine(SendTAP_WithFakedDelay(this.invokeDelayOnTap, button1));
			}
		}
		else {
			 SendTAP(control);
			if(control==activeControl) {
				ptr.Reset();
				ptr.evt = POINTER_INFO.INPUT_EVENT.MOVE;
				control.OnInput(ptr);
			}
		}
	}

	void ReleaseButton(UIButton button) {
		ptr.Reset();
		ptr.evt = POINTER_INFO.INPUT_EVENT.RELEASE;
		button.OnInput(ptr);
		// Only the focused button is put back into OVER; any other button is left in whatever
		// state RELEASE gives it.
		if (button == activeControl) {
			button.SetControlState(UIButton.CONTROL_STATE.OVER);
		}
	}

	/// <summary>
	/// Returns the compass's neighbour in the given direction, but only while some control is
	/// active; otherwise null.
	/// </summary>
	UIGamepadCompass GetNextGameObject (UIGamepadCompass compass, GAMEPAD_DIRECTION dir) {
		
		if (compass == null) { return null; }
		UIGamepadCompass next = null;
		
		
		if (activeControl != null) {
			if (compass != null) {
				return compass.GetNext(dir);
			}
			else {
				Logger.LogError("Trying to gamepad navigate away from object that doesn't have a UIGamepadCompass");
			}
		}
		
		return next;
	}
	
	/// <summary>
	/// Fallback chain for restoring focus: the active control, then the active compass, then the
	/// first object ever hovered, then any compass in the scene.
	/// </summary>
	void FindAndHoverToAnActiveControl() {
		if (activeControl != null) {
			HoverFocusTo(activeControl.gameObject);
			return;
		}
		
		if (activeCompass != null) {
			HoverFocusTo(activeCompass.gameObject);
			return;
		}
		if (firstHoverObject != null) {
			HoverFocusTo(firstHoverObject);
			return;
		}
		
		//just grab the first one that's not a list or a hotkey *shrug*
		foreach (UIGamepadCompass grabTest in FindObjectsOfType(typeof(UIGamepadCompass))) {
			// Takes the first compass found that is neither on a UIListButton nor has hotkeys;
			// which one that is depends on the order FindObjectsOfType returns.
			if(grabTest.gameObject.GetComponent<UIListButton>()==null && grabTest.hotkeys.Length<1) {
				HoverFocusTo(grabTest.gameObject);
				break;
			}
		}
	}

	/// <summary>
	/// With no usable active compass it only recovers focus: outside gameplay it hovers NavFrame's
	/// default target, and in either case no move is made this call.
	/// </summary>
	void MoveGamepadPointer(GAMEPAD_DIRECTION gdir) {
		if(activeCompass == null || (!activeCompass.enabled) || (!activeCompass.gameObject.activeInHierarchy)) {
			if (!Game.Instance.gameIsRunning) {
				UIGamepadCompass grabDefault = NavFrame.instance.GetDefaultGamepadHoverTarget();
				if(grabDefault!=null) {
					HoverFocusTo(grabDefault.gameObject);
				}
			}
			return;
		}

		bool isUsingSlider = false;
		// On a slider, left and right produce no focus change; up and down still navigate.
		if (activeControl is UISlider) {
			UISlider slider = (UISlider)activeControl;
			switch (gdir) {
					case GAMEPAD_DIRECTION.LEFT:
						isUsingSlider = true;
						break;
					case GAMEPAD_DIRECTION.RIGHT:
						isUsingSlider = true;
						break;
					
				}
		}

		//mostly for songselector swipes
		if (GetNextGameObject(activeCompass, gdir) == null) {
			//the "choice is up to them, as it can't change position anyhow in a compass"...
			if (gdir == GAMEPAD_DIRECTION.RIGHT || gdir == GAMEPAD_DIRECTION.LEFT) {
				// When a left or right move has no neighbour, the focused object gets a "slide"
				// message with 1 for RIGHT or -1 for LEFT; objects without a receiver ignore it.
				GameObject replicateSwipeTwoHanded = null;
				if (activeControl != null) {
					replicateSwipeTwoHanded = activeControl.gameObject;
				}
			
				if (gdir == GAMEPAD_DIRECTION.RIGHT) {					
					if (replicateSwipeTwoHanded != null) {
						replicateSwipeTwoHanded.SendMessage("slide",  1, SendMessageOptions.DontRequireReceiver);
					}
				}
				if (gdir == GAMEPAD_DIRECTION.LEFT) {					
					if (replicateSwipeTwoHanded != null) {
						replicateSwipeTwoHanded.SendMessage("slide",  -1, SendMessageOptions.DontRequireReceiver);
					}
				}
			}
		}

		if (!isUsingSlider) {
			UIGamepadCompass next = GetNextGameObject(activeCompass, gdir);
			if (next != null) {
				HoverFocusTo(next.gameObject);
			}
			else {

				// With no neighbour, the current compass is re-hovered; since its control is
				// already active, this re-sends MOVE and re-scrolls the list without unhovering
				// anything.
				HoverFocusTo(activeCompass.gameObject);
			}
		}
	}
	
	void MoveVertical(int dir) {
		GAMEPAD_DIRECTION gdir;
		// Negative means DOWN and anything else UP; PollGamepadStick passes 1 for the stick pushed
		// up.
		gdir = (dir < 0) ? GAMEPAD_DIRECTION.DOWN : GAMEPAD_DIRECTION.UP;
		MoveGamepadPointer(gdir);
	}
	void MoveHorizontal(int dir) {
		GAMEPAD_DIRECTION gdir;
		// Positive means LEFT; PollGamepadStick negates the stick sign, so pushing right gives -1
		// and maps to RIGHT.
		gdir = (dir > 0) ? GAMEPAD_DIRECTION.LEFT : GAMEPAD_DIRECTION.RIGHT;
		MoveGamepadPointer(gdir);
	}

	/// <summary>
	/// In gamepad mode, any mouse button press or touch switches back to pointer mode. In pointer
	/// mode, if allowed, any nonzero InControl direction switches to gamepad mode; this check
	/// applies no deadzone. When gamepad mode starts with no active control, activeControl is
	/// seeded from firstHoverObject.
	/// </summary>
	void CheckActiveInputMethod() {
		if (useGamepad) {
			if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) {
				useGamepad = false;
			}

			if (Input.touchCount > 0) {
				useGamepad = false;
				return;
			}
		
		}
		else {

			if (!useGamepadIfAvailable) {
				return;
			}

            InControl.InputDevice activeDevice = InControl.InputManager.ActiveDevice;
			if (activeDevice.Direction.X != 0 || activeDevice.Direction.Y != 0) {
				if (activeControl == null && firstHoverObject!=null) {
					activeControl = firstHoverObject.GetComponent<AutoSpriteControlBase>();
				}
				useGamepad = true;
			}
		}
	}

    /// <summary>
    /// Static and starting at 1280x720, so the first Update broadcasts ResolutionChanged unless the
    /// screen is exactly that size.
    /// </summary>
    static Vector2 prevResolution = new Vector2(1280, 720);

    /// <summary>
    /// Pairs a trigger name with a control; Update acts only on the names "START", "A", "B" and
    /// "BACK".
    /// </summary>
    public class HotkeyInfo
	{
        public string trigger;
        public AutoSpriteControlBase control;

        public HotkeyInfo(string theTrigger, AutoSpriteControlBase theControl)
        {
                trigger = theTrigger;
                control = theControl;
        }
	}

	/// <summary>
	/// Order per frame: resolution check, singleton creation, hotkeys, input-mode switch, stick
	/// polling, then Action1 press and release on the focused control.
	/// </summary>
	void Update() {
        if (prevResolution.y != Screen.height || prevResolution.x != Screen.width) {
                prevResolution.y = Screen.height;
                prevResolution.x = Screen.width;            
                Messenger.Broadcast("ResolutionChanged", MessengerMode.DONT_REQUIRE_LISTENER);
           
        }
        CreateSingletons();

		// Returns while a delayed tap is pending, while suspended, or while the external busy flag
		// checked here is set.
		if(skipInputPolling || suspended || SteamUserFriends.busyUsingSteamDaisywheel) { return; }

		bool hotkeyBlockedTheSideBlockers = false;

        // Create a representation of our active input control device, because hey why not.
        InControl.InputDevice activeDevice = InputManager.ActiveDevice;

        // START under a modal compass counts a menu press on any device, while the non-modal path
        // checks only the active device.
        bool gotAStartButton = false;
        for (int deviceCount = 0; deviceCount < InControl.InputManager.Devices.Count; deviceCount++)
        {
            if (InControl.InputManager.Devices[deviceCount].MenuWasPressed)
            {
                gotAStartButton = true;
            }
        }

		if(hotkeys!=null) {		
			for( int hotkeycounter = 0;hotkeycounter < hotkeys.Count; hotkeycounter++) {
				// While the focused compass is modal, only hotkeys owned by the focused control
				// fire, and only without somethingElseHasFocus. The flag then stays set for the
				// rest of the loop and blocks Action1 handling below.
				if(activeCompass!=null && activeCompass.modal) {
					hotkeyBlockedTheSideBlockers = true;
					if(hotkeys[hotkeycounter].control == activeControl) {
						
						
						if(hotkeys[hotkeycounter].trigger=="START") {
							if(gotAStartButton) {
							HandleTap(hotkeys[hotkeycounter].control, false);
							}
						}
						
						if(hotkeys[hotkeycounter].trigger=="B" || hotkeys[hotkeycounter].trigger=="BACK") {
                            if (activeDevice.Action2.WasPressed)
                            {
								HandleTap(hotkeys[hotkeycounter].control, false);
							}
						}
						
						if(hotkeys[hotkeycounter].trigger=="A") {
                            if (activeDevice.Action1.WasPressed)
                            {
								HandleTap(hotkeys[hotkeycounter].control, false);
							}
						}
					}
				}
				// Non-modal hotkeys fire for any registered control, passing isHotkey true so
				// somethingElseHasFocus is bypassed. Presses from a device whose name starts with
				// "keyboard" are dropped. Tapping a control whose compass is enabled and modal
				// stops later hotkeys in this loop from firing.
				if(!hotkeyBlockedTheSideBlockers) {
					bool fire = false;
					if(hotkeys[hotkeycounter].trigger=="START") {
                            if (activeDevice.MenuWasPressed)
                            {
								fire=true;
							}
					}
					
					if(hotkeys[hotkeycounter].trigger=="B" || hotkeys[hotkeycounter].trigger=="BACK") {
                            if (activeDevice.Action2.WasPressed)
                            {
								fire=true;
							}
					}
					
					if(hotkeys[hotkeycounter].trigger=="A") {
                            if (activeDevice.Action1.WasPressed)
                            {
								fire=true;
                            }
					}
					
					if (fire) {
                        if (!activeDevice.Name.ToLower().StartsWith("keyboard"))
                        { 
							UIGamepadCompass theComp = hotkeys[hotkeycounter].control.gameObject.GetComponent<UIGamepadCompass>();						
							if(theComp!=null && theComp.enabled && theComp.modal) {
								hotkeyBlockedTheSideBlockers = true;
                            }
                            bool fakeHoverFix = true;
							HandleTap(hotkeys[hotkeycounter].control, fakeHoverFix);
						}
                        else
                        {
                            fire = false;
                        }
					}
				
				}
			}
		}



		CheckActiveInputMethod();
		if (!useGamepad )
        {
            
            return;
        }
		// Stick polling and button handling stop here while the injector's web-input flag is set.
		if (CoherentGamepadInjector.gamepadWebInputActive) {
            
            return;
        }
		PollGamepadStick();
		// The stick has already been polled by this point, so a blocking hotkey suppresses only
		// the Action1 handling below.
		if(hotkeyBlockedTheSideBlockers) { 
            
            return; 
        }


        // Polling single buttons:
        if (activeDevice.Action1.WasPressed)
        {
			// Action1 taps the focused control unless its compass is marked hotkeysOnly; HandleTap
			// ignores a null control.
			bool doTap = false;
			if(activeControl!=null) {
				UIGamepadCompass theComp = activeControl.gameObject.GetComponent<UIGamepadCompass>();
				if(theComp!=null && theComp.hotkeysOnly) {
					doTap=true;
				}
			}
			if(!doTap) {
				HandleTap(activeControl, false);
			}
		}
		else if (activeDevice.Action1.WasReleased)
        {
			// Every UIButton gets RELEASE here, which ends the PRESS sent to repeating buttons.
			if(activeControl is UIButton) {
				ReleaseButton((UIButton)activeControl);
			}
		}
	}

	/// <summary>
	/// Handles each axis the same way. A first push past the deadzone moves once immediately. While
	/// the stick is held, a counter grows by real seconds (deltaTime divided by timeScale), times 6
	/// when speed scrolling. Each time the counter passes the threshold, one more move is made and
	/// the threshold shrinks by 0.005, down to the minimum. At 60 fps with a 0.15 threshold,
	/// repeats come about every 9 frames, or about every 2 frames while speed scrolling.
	/// </summary>
	void PollGamepadStick()
    {
        // Representation of our active input control device, because hey why not.
        InControl.InputDevice activeDevice = InControl.InputManager.ActiveDevice;

		// Re-evaluated every poll, so speed scrolling lasts only while a bumper or trigger is
		// held.
		isSpeedScrolling = false;
        if (activeDevice.LeftBumper || activeDevice.RightBumper || activeDevice.LeftTrigger || activeDevice.RightTrigger)
        {
			isSpeedScrolling = true;
		}

		//VERTICAL
        float stick = activeDevice.Direction.Y;
		
		if (stick < deadzone && stick > -deadzone) {
			stick = 0f;
		}
		
		if (stick != 0f) {
			//ok so this is a new directional engagement			
			if (prevStickVertical == 0f) {
				scrollTimeThresholdVertical = scrollTimeThreshold;
				stickVerticalDir = (stick > 0) ? 1 : -1;
				MoveVertical(stickVerticalDir);
				stickVerticalCounter = 0;

			}
			else { //ok the stick isn't still, so let's work out our counter and stuff
				int currentDir = (stick > 0) ? 1 : -1;
				if (currentDir == stickVerticalDir) {
					stickVerticalCounter+=(((!isSpeedScrolling) ? 1f : 6f) * (Time.deltaTime/Time.timeScale) );
					// A loop rather than an if, so a long frame can produce several moves to catch
					// up.
					while (stickVerticalCounter > scrollTimeThresholdVertical) {
						MoveVertical(stickVerticalDir);
						stickVerticalCounter -= scrollTimeThresholdVertical;
						scrollTimeThresholdVertical-=0.005f;
						if(scrollTimeThresholdVertical < minScrollTimeThreshold) {
							scrollTimeThresholdVertical = minScrollTimeThreshold;
						}
					}
					
				}
				else { //user changed the stick state from + to -
					// A reversal counts as a fresh push: the threshold and counter reset and one
					// move is made at once.
					scrollTimeThresholdVertical = scrollTimeThreshold;
					stickVerticalCounter = 0;
					stickVerticalDir = currentDir;
					MoveVertical(stickVerticalDir);
					
				}
			}
		}
		else {
			// Releasing the stick resets the counter and threshold, so the next push starts at the
			// slow rate again.
			scrollTimeThresholdVertical = scrollTimeThreshold;
			stickVerticalCounter = 0;
		}
		
		// Stores the value after the deadzone is applied, so a stick drifting back inside the
		// deadzone counts as released.
		prevStickVertical = stick;
				
		//HORIZONTAL
		stick = activeDevice.Direction.X;
		
		if (stick < deadzone && stick > -deadzone) {
			stick = 0f;
		}
		
		if (stick != 0f) {
			//ok so this is a new directional engagement			
			if (prevStickHorizontal == 0f) {
				scrollTimeThresholdHorizontal = scrollTimeThreshold;
				// Sign inverted relative to the vertical axis to match MoveHorizontal, where
				// positive means LEFT.
				stickHorizontalDir = (stick > 0) ? -1 : 1;
				MoveHorizontal(stickHorizontalDir);
				stickHorizontalCounter = 0;
				
			}			
			else { //ok the stick isn't still, so let's work out our counter and stuff
				int currentDir = (stick > 0) ?  -1 : 1;
				if (currentDir == stickHorizontalDir) {
					stickHorizontalCounter+=(((!isSpeedScrolling) ? 1f : 6f) * (Time.deltaTime/Time.timeScale));
					while (stickHorizontalCounter > scrollTimeThresholdHorizontal) {
						MoveHorizontal(stickHorizontalDir);
						stickHorizontalCounter -= scrollTimeThresholdHorizontal;
						scrollTimeThresholdHorizontal-=0.005f;
						if(scrollTimeThresholdHorizontal < minScrollTimeThreshold) {
							scrollTimeThresholdHorizontal = minScrollTimeThreshold;
						}
					}
					
				}
				else { //user changed the stick state from + to -
					scrollTimeThresholdHorizontal = scrollTimeThreshold;
					stickHorizontalCounter = 0;
					stickHorizontalDir = currentDir;
					MoveHorizontal(stickHorizontalDir);
					
				}
			}
		}
		else {

			scrollTimeThresholdHorizontal = scrollTimeThreshold;
			stickHorizontalCounter = 0;
		}
		
		prevStickHorizontal = stick;
	}
	
	/// <summary>
	/// Per-axis auto-repeat state: the current threshold, the last post-deadzone value, the held
	/// direction (1 or -1), and accumulated real seconds.
	/// </summary>
	float scrollTimeThresholdVertical = 0.15f;
	float prevStickVertical = 0f;
	int stickVerticalDir = 0;
	float stickVerticalCounter = 0;
	
	float scrollTimeThresholdHorizontal = 0.15f;
	float prevStickHorizontal = 0f;
	int stickHorizontalDir = 0;
	float stickHorizontalCounter = 0;

	public enum GAMEPAD_DIRECTION {
			UP = 0,
			DOWN = 1,
			LEFT = 2,
			RIGHT = 3,
			NONE = 4
	}

	/// <summary>
	/// When false, CreateSingletons never spawns the nav frame.
	/// </summary>
	public bool createNavBar = true;

	/// <summary>
	/// Private and always true here; if false, stick movement would never switch into gamepad mode.
	/// </summary>
	private bool useGamepadIfAvailable = true;
	[HideInInspector]
	public float sliderSpeed = 0.005f;
	
/// <summary>
/// Cache filled by instance and Exists.
/// </summary>
private static UIGamepadManager s_Instance = null; //singleton
}
