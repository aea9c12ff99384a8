/*
 * The surfer's tricks. Tricks 1 to 4 are held on the trick buttons (gamepad actions 1-4, or the mouse:
 * left 1, right 2, both 3). Holding one on the water charges it (the surfer crouches and heads for the
 * wake). In the air the held trick starts (after a finished trick, once the buttons were let go) if
 * the mode enables it and its time (CharacterManager trick duration x time scaler) fits the air time
 * left; else it is downgraded to a shorter one when the mode allows. A trick that runs its full time
 * is done: "TrickDone" with its points, which go to the trick HUD's pending score for the landing.
 * Landing in the middle of a trick is a crash (Surfer), unless safe tricks are on, which finish it at
 * once for the share done; a crashed trick is dropped. A mod's "TrickNow" starts a trick.
 * Update_JumpHere makes the jump of the button modes (jump on press, or on release after charging).
 */
using UnityEngine;

public class SurferTricks : MonoBehaviour
{
	public int trickID = -1;
	[HideInInspector]
	public float trickTimer;
	[HideInInspector]
	public float trickDuration = 1f;
	public TrickHUD_Manager trickHUDManager;

	private Surfer _surfer;
	private bool isLaunchTrick;
	private int tricksThisJump;
	private int heldAtTakeoff;
	private int prevHeld;
	private bool wasCharging;
	private bool waitForRelease;

	// the Surfer may be added after this component, so it is looked up on first use
	private Surfer surfer
	{
		get
		{
			if (_surfer == null)
			{
				_surfer = GetComponent<Surfer>();
			}
			return _surfer;
		}
	}

	void Start()
	{
		if (trickHUDManager == null)
		{
			trickHUDManager = (TrickHUD_Manager)FindObjectOfType(typeof(TrickHUD_Manager));
		}
	}

	void OnEnable()
	{
		Messenger<int>.AddListener("TrickNow", OnTrickNow);
	}

	void OnDisable()
	{
		Messenger<int>.RemoveListener("TrickNow", OnTrickNow);
	}

	public int GetTrickIDForCurrentButtons()
	{
		InControl.InputDevice device = InControl.InputManager.ActiveDevice;
		if (device.Action1.IsPressed) return 1;
		if (device.Action2.IsPressed) return 2;
		if (device.Action3.IsPressed) return 3;
		if (device.Action4.IsPressed) return 4;
		bool left = Input.GetMouseButton(0);
		bool right = Input.GetMouseButton(1);
		if (left && right) return 3;
		if (left) return 1;
		if (right) return 2;
		return 0;
	}

	public bool GetIsTrickCharging()
	{
		return !surfer.isJumping && CharacterManager.Instance.canJump && GetTrickIDForCurrentButtons() > 0;
	}

	public float GetTrickAge()
	{
		if (trickID < 0 || trickDuration <= 0f)
		{
			return 0f;
		}
		return Mathf.Clamp01(trickTimer / trickDuration);
	}

	public int GetCurrentTrickPendingScore()
	{
		if (trickID < 1)
		{
			return 0;
		}
		return (int)(GetTrickPoints(trickID) * GetTrickAge());
	}

	// called every frame by the surfer, on the water and in the air
	public void Update_JumpHere()
	{
		int held = GetTrickIDForCurrentButtons();
		if (!surfer.isJumping)
		{
			trickID = -1;
			tricksThisJump = 0;
			waitForRelease = false;
			heldAtTakeoff = held;
			CharacterManager cm = CharacterManager.Instance;
			if (cm.canJump && Game.Instance.gameplayStarted)
			{
				if (cm.jumpButtonPress && held > 0 && prevHeld == 0)
				{
					surfer.Jump();
				}
				else if (cm.jumpButton && held == 0 && wasCharging)
				{
					surfer.Jump();
				}
			}
			wasCharging = held > 0;
		}
		prevHeld = held;
	}

	// called every frame by the surfer while it is in the air
	public void UpdateTricks()
	{
		if (trickID > 0)
		{
			trickTimer += Time.deltaTime;
			if (trickTimer >= trickDuration)
			{
				int points = GetTrickPoints(trickID);
				EndTrick(points);
			}
			return;
		}

		int held = GetTrickIDForCurrentButtons();
		if (held == 0)
		{
			waitForRelease = false;
		}
		else if (waitForRelease)
		{
			return;
		}
		bool launch = tricksThisJump == 0 && heldAtTakeoff > 0 && CharacterManager.Instance.autoStartLaunchTricksForHeldButtons;
		if (launch)
		{
			held = heldAtTakeoff;
			heldAtTakeoff = 0;
		}
		if (held > 0)
		{
			StartTrick(held, launch);
		}
	}

	public void FinishCurrentTrickImmediately()
	{
		if (trickID > 0)
		{
			EndTrick(GetCurrentTrickPendingScore());
		}
		trickID = -1;
	}

	void OnTrickNow(int id)
	{
		if (surfer.isJumping && trickID < 0)
		{
			StartTrick(id, false);
		}
	}

	void StartTrick(int id, bool launch)
	{
		CharacterManager cm = CharacterManager.Instance;
		if (tricksThisJump >= cm.maxNumTricksPerJump)
		{
			return;
		}
		float airLeft = surfer.GetAirTimeRemaining();
		if (GetTrickDuration(id) > airLeft && cm.canDowngradeTricks)
		{
			for (int lower = id - 1; lower >= 1; lower--)
			{
				if (IsTrickAvailable(lower) && GetTrickDuration(lower) <= airLeft)
				{
					id = lower;
					break;
				}
			}
		}
		if (!IsTrickAvailable(id))
		{
			return;
		}
		trickID = id;
		trickTimer = 0f;
		trickDuration = GetTrickDuration(id);
		isLaunchTrick = launch;
		tricksThisJump++;
		Messenger<int>.Broadcast("TrickStarted", id, MessengerMode.DONT_REQUIRE_LISTENER);
	}

	void EndTrick(int points)
	{
		int id = trickID;
		if (isLaunchTrick)
		{
			points = (int)(points * CharacterManager.Instance.launchTrickMultiplier);
		}
		trickID = -1;
		trickTimer = 0f;
		isLaunchTrick = false;
		waitForRelease = true;
		if (trickHUDManager != null)
		{
			trickHUDManager.ReportTrickFinish(points);
		}
		Messenger<int, int>.Broadcast("TrickDone", id, points, MessengerMode.DONT_REQUIRE_LISTENER);
	}

	bool IsTrickAvailable(int id)
	{
		CharacterManager cm = CharacterManager.Instance;
		if (id < 1 || id > cm.trickDurations.Length || id > cm.trickPoints.Length)
		{
			return false;
		}
		if (id <= cm.trickEnabled.Length && !cm.trickEnabled[id - 1])
		{
			return false;
		}
		return Game.Instance.TrickUnlocked(id);
	}

	float GetTrickDuration(int id)
	{
		CharacterManager cm = CharacterManager.Instance;
		if (id < 1 || id > cm.trickDurations.Length)
		{
			return float.MaxValue;
		}
		float scaler = (cm.trickTimeScalers != null && id <= cm.trickTimeScalers.Length) ? cm.trickTimeScalers[id - 1] : 1f;
		return cm.trickDurations[id - 1] * scaler;
	}

	int GetTrickPoints(int id)
	{
		CharacterManager cm = CharacterManager.Instance;
		return (id >= 1 && id <= cm.trickPoints.Length) ? (int)cm.trickPoints[id - 1] : 0;
	}
}
