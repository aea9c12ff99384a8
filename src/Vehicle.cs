/*
 * Swaps the player's ride between a ground, a water and an air model, and tilts, pans and lifts
 * whichever model is active. Models and tuning arrive through Messenger events. Each model is
 * reparented under this transform and keeps its local offset. A long jump schedules the air form
 * one second ahead. Landing cancels that and picks ground or water from the highway slope just
 * ahead. Strafe, roll and pan are eased values kept between frames. UpdateManual drives them when
 * a surfer is assigned, and LateUpdate drives them otherwise.
 */
using UnityEngine;

public class Vehicle : MonoBehaviour
{
	private enum VEHICLEMODE
	{
		normal,
		air,
		water
	}

	/// <summary>
	/// Tuning that arrives with a SetVehicle message; OnSetVehicle copies most of it into the
	/// public fields below.
	/// </summary>
	public struct VehicleParams
	{
		public float minHeight;

		public float maxHeight;

		public bool useRooster;

		public float waterRoosterZOffset;

		public bool smoothTilting;

		public float tiltingSpeed;

		public float maxTiltingOffset;

		public float rollAngleScaler;

		public float panAngleScaler;
	};

	public Surfer surfer;

	private GameObject airVehicle;

	private GameObject waterVehicle;

	private VEHICLEMODE vehiclemode;

	public float minHeight;

	public float maxHeight;

	public Transform hoverPhysics;

	public Rooster rooster;

	public AudioClip vehicleChange;

	public SurferTricks surferTricks;

	public float rollAngleScaler = 1f;

	public float maxRollAngle = 90f;

	public float rollAngleSpeed = 11f;

	public float rollAngleSpeed_strafeScaler = 1f;

	public float cosmeticStrafeSpeed = 11f;

	public bool useWaterRooster = true;

	public float maxPanAngle = 90f;

	public VehicleParams vps;

	public GameObject vehicle;

	private bool isJumping;

	/// <summary>
	/// Seconds since the last ground-or-water check; UpdateManual rechecks every 3 seconds.
	/// </summary>
	private float transformCheckCounter;

	private float prevStrafe;

	private float rollAngle;

	private float strafe;

	private float panAngle;

	/// <summary>
	/// Static, so it holds the height last written by any Vehicle instance.
	/// </summary>
	public static float singlePlayerOnly_latestHoverHeight;

	public float panAngleScaler;

	private void Awake()
	{
		// Only vps gets these defaults; minHeight, maxHeight and the scalers keep their inspector
		// values until a SetVehicle message copies them over.
		this.vps = default(VehicleParams);
		this.vps.minHeight = 0.23f;
		this.vps.maxHeight = 0.23f;
		this.vps.useRooster = true;
		this.vps.waterRoosterZOffset = -1.04f;
		this.vps.smoothTilting = true;
		this.vps.tiltingSpeed = 10f;
		this.vps.maxTiltingOffset = -20f;
	}

	private void OnEnable()
	{
		Messenger<GameObject, VehicleParams>.AddListener("SetVehicle", OnSetVehicle);
		Messenger<GameObject>.AddListener("SetAirVehicle", OnSetAirVehicle);
		Messenger<GameObject>.AddListener("SetWaterVehicle", OnSetWaterVehicle);
		Messenger<float>.AddListener("PlayerJumped", OnPlayerJumped);
		Messenger<int, float>.AddListener("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
		Messenger.AddListener("PlayerCrashLanded", OnPlayerCrashLanded);
		Messenger<bool>.AddListener("HideVehicle", OnHideVehicle);
	}

	private void OnDisable()
	{
		Messenger<GameObject, VehicleParams>.RemoveListener("SetVehicle", OnSetVehicle);
		Messenger<GameObject>.RemoveListener("SetAirVehicle", OnSetAirVehicle);
		Messenger<GameObject>.RemoveListener("SetWaterVehicle", OnSetWaterVehicle);
		Messenger<float>.RemoveListener("PlayerJumped", OnPlayerJumped);
		Messenger<int, float>.RemoveListener("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
		Messenger.RemoveListener("PlayerCrashLanded", OnPlayerCrashLanded);
		Messenger<bool>.RemoveListener("HideVehicle", OnHideVehicle);
	}

	private void OnHideVehicle(bool hide)
	{
		// Only hides, never shows, and only when a surfer is assigned.
		if (surfer != null && hide)
		{
			base.gameObject.SetActive(false);
		}
	}

	private void OnSetAirVehicle(GameObject go)
	{
		if (go != null)
		{
			// Reparenting changes the meaning of localPosition, so the prefab's own offset is
			// saved and restored to keep it under this transform.
			Vector3 localPosition = go.transform.localPosition;
			go.transform.parent = base.transform;
			go.transform.localPosition = localPosition;
			airVehicle = go;
			airVehicle.SetActiveRecursively(false);
		}
	}

	private void OnSetWaterVehicle(GameObject go)
	{
		if (go != null)
		{
			Vector3 localPosition = go.transform.localPosition;
			go.transform.parent = base.transform;
			go.transform.localPosition = localPosition;
			waterVehicle = go;
			waterVehicle.SetActiveRecursively(false);
		}
	}

	private void OnSetVehicle(GameObject go, VehicleParams vparams)
	{
		if (go != null)
		{
			vps = vparams;
			minHeight = vparams.minHeight;
			maxHeight = vparams.maxHeight;
			rollAngleScaler = vparams.rollAngleScaler;
			panAngleScaler = vparams.panAngleScaler;
			useWaterRooster = vparams.useRooster;
			rooster.ringPositionOffset = vparams.waterRoosterZOffset;
			if (vparams.smoothTilting)
			{
				// Requires the parent to carry AttachToHighway; without it this throws.
				AttachToHighway attachToHighway = base.transform.parent.gameObject.GetComponent<AttachToHighway>();
				attachToHighway.smoothTilting = true;
				attachToHighway.smoothTiltSpeed = vparams.tiltingSpeed;
				attachToHighway.smoothTilt_MaxOffset = vparams.maxTiltingOffset;
			}
			Vector3 localPosition = go.transform.localPosition;
			go.transform.parent = base.transform;
			go.transform.localPosition = localPosition;
			vehicle = go;
		}
		else
		{
			// A null model turns the whole vehicle off, including this component.
			base.enabled = false;
			base.gameObject.SetActiveRecursively(false);
		}
	}

	private void OnPlayerJumped(float airTime)
	{
		isJumping = true;
		// Example: an air time of 3 switches to the air form 1 second into the jump; 2.5 or less
		// never does.
		if (airTime > 2.5f)
		{
			Invoke("TransformToAir", 1f);
		}
	}

	private void OnPlayerLanded()
	{
		isJumping = false;
		// Cancels a pending air switch so a short landing never flips to air afterwards.
		CancelInvoke("TransformToAir");
		TransformToGround();
	}

	private void OnPlayerLandedFromDistance(int i, float f)
	{
		OnPlayerLanded();
	}

	private void OnPlayerCrashLanded()
	{
		OnPlayerLanded();
	}

	private void ChangeVehicleState(VEHICLEMODE newmode)
	{
		// Does nothing without a main model, or when the mode is already current; since the
		// default mode is normal, a first request for normal returns here.
		if (!(vehicle != null) || newmode == vehiclemode)
		{
			return;
		}
		switch (newmode)
		{
		case VEHICLEMODE.water:
			if (waterVehicle != null)
			{
				vehiclemode = VEHICLEMODE.water;
				vehicle.SetActiveRecursively(false);
				if (airVehicle != null)
				{
					airVehicle.SetActiveRecursively(false);
				}
				if (waterVehicle != null)
				{
					waterVehicle.SetActiveRecursively(true);
				}
				rooster.gameObject.SetActiveRecursively(true);
				rooster.SetSizeScaler(1f);
				GetComponent<AudioSource>().PlayOneShot(vehicleChange);
				return;
			}
			// A requested water or air form whose model is missing falls through to the normal
			// form below.
			break;
		case VEHICLEMODE.air:
			if (airVehicle != null)
			{
				vehiclemode = VEHICLEMODE.air;
				vehicle.SetActiveRecursively(false);
				if (airVehicle != null)
				{
					airVehicle.SetActiveRecursively(true);
				}
				if (waterVehicle != null)
				{
					waterVehicle.SetActiveRecursively(false);
				}
				rooster.SetSizeScaler(0f);
				GetComponent<AudioSource>().PlayOneShot(vehicleChange);
				return;
			}
			break;
		}
		vehiclemode = VEHICLEMODE.normal;
		vehicle.SetActiveRecursively(true);
		if (airVehicle != null)
		{
			airVehicle.SetActiveRecursively(false);
		}
		if (waterVehicle != null)
		{
			waterVehicle.SetActiveRecursively(false);
		}
		if (useWaterRooster)
		{
			rooster.gameObject.SetActiveRecursively(true);
			rooster.SetSizeScaler(1f);
		}
		else
		{
			rooster.SetSizeScaler(0f);
		}
		// The change sound plays only if an alternative model exists, so a vehicle with just one
		// form stays silent.
		if (waterVehicle != null || airVehicle != null)
		{
			GetComponent<AudioSource>().PlayOneShot(vehicleChange);
		}
	}

	private void TransformToAir()
	{
		ChangeVehicleState(VEHICLEMODE.air);
	}

	private void TransformToGround()
	{
		// Resetting here makes the periodic recheck count from the latest landing as well.
		transformCheckCounter = 0f;
		if (!isJumping)
		{
			Highway.TwoInts twoInts = Highway.Instance.FindStartEndSpanForDuration(SongSync.Playhead.iCurrentRing, 0f, 3f);
			// Averages highway angles over the rings spanning the next 3 seconds; a positive y
			// picks the ground form, and zero or negative picks water.
			float y = Highway.Instance.GetAverageAngles(twoInts.start, twoInts.end).y;
			ChangeVehicleState((!(y > 0f)) ? VEHICLEMODE.water : VEHICLEMODE.normal);
		}
	}

	public void UpdateManual()
	{
		transformCheckCounter += Time.deltaTime;
		if (transformCheckCounter > 3f)
		{
			TransformToGround();
		}
		float targetStrafe = surfer.strafe;
		if (Game.Instance.GetIsMouseControl())
		{
			// Mouse input is followed exactly; other input is eased. Example: cosmeticStrafeSpeed
			// 11 at a 0.02 s frame closes 22% of the gap per frame.
			strafe = targetStrafe;
		}
		else
		{
			strafe += (targetStrafe - strafe) * cosmeticStrafeSpeed * Time.deltaTime;
		}
		Vector3 localPosition = base.transform.localPosition;
		localPosition.x = strafe;
		base.transform.localPosition = localPosition;
		ApplyDynamicHeight();
		float trickRoll = 0f;
		// Trick spins apply only while airborne. Example: trick 2 at an age of 0.5 gives 0.5 × 3 ×
		// 360 = 540 degrees of extra roll.
		if (surferTricks.trickID > 0 && isJumping)
		{
			float trickAge = surferTricks.GetTrickAge();
			switch (surferTricks.trickID)
			{
			case 1:
				trickRoll = trickAge * 1f * 360f;
				break;
			case 2:
				trickRoll = trickAge * 3f * 360f;
				break;
			case 3:
				trickRoll = trickAge * 5f * 360f;
				break;
			case 4:
				trickRoll = trickAge * 11f * 360f;
				break;
			}
		}
		ApplyRotationFromStrafeDelta(trickRoll);
		if (useWaterRooster)
		{
			rooster.strafe = strafe;
		}
		// Must come after the rotation step, which measures strafe speed against prevStrafe.
		prevStrafe = strafe;
	}

	private void LateUpdate()
	{
		// Covers vehicles without a surfer after gameplay starts; strafe is read back from the x
		// position set elsewhere rather than from input.
		if (surfer != null || !Game.Instance.gameplayStarted)
		{
			return;
		}
		strafe = base.transform.localPosition.x;
		ApplyDynamicHeight();
		float trickRollAngle = 0f;
		ApplyRotationFromStrafeDelta(trickRollAngle);
		if (useWaterRooster)
		{
			if (!rooster.gameObject.activeSelf)
			{
				rooster.gameObject.SetActive(true);
			}
			rooster.strafe = strafe;
		}
		else if (rooster.gameObject.activeSelf)
		{
			rooster.gameObject.SetActive(false);
		}
		prevStrafe = strafe;
	}

	private void ApplyRotationFromStrafeDelta(float trickRollAngle)
	{
		if (!(vehicle != null))
		{
			return;
		}
		float strafeSpeed = 0f;
		// A zero deltaTime, as when paused, counts as no strafe speed instead of dividing by zero.
		if (Time.deltaTime > 0f)
		{
			strafeSpeed = (strafe - prevStrafe) / Time.deltaTime;
		}
		float targetRoll = strafeSpeed * rollAngleScaler;
		targetRoll = Mathf.Max(0f - maxRollAngle, Mathf.Min(maxRollAngle, targetRoll));
		// Eases toward a target roll proportional to strafe speed, faster when strafing fast.
		// Example: speed 1.5/s, scaler 1, dt 0.02 gives target 1.5° and an easing factor of 11 ×
		// 0.02 × 2.5 = 0.55.
		rollAngle += (targetRoll - rollAngle) * rollAngleSpeed * Time.deltaTime * (1f + Mathf.Abs(strafeSpeed) * rollAngleSpeed_strafeScaler);
		rollAngle = Mathf.Max(0f - maxRollAngle, Mathf.Min(maxRollAngle, rollAngle));
		Quaternion rollRotation = Quaternion.AngleAxis(rollAngle + trickRollAngle, Vector3.forward);
		float targetPan = strafeSpeed * panAngleScaler;
		targetPan = Mathf.Max(0f - maxPanAngle, Mathf.Min(maxPanAngle, targetPan));
		panAngle += (targetPan - panAngle) * rollAngleSpeed * Time.deltaTime * (1f + Mathf.Abs(strafeSpeed) * rollAngleSpeed_strafeScaler);
		panAngle = Mathf.Max(0f - maxPanAngle, Mathf.Min(maxPanAngle, panAngle));
		Quaternion panRotation = Quaternion.AngleAxis(panAngle, Vector3.up);
		// Roll about forward and pan about up are composed, and the trick spin is added only to
		// roll.
		vehicle.transform.localRotation = rollRotation * panRotation;
	}

	private void ApplyDynamicHeight()
	{
		if (!(vehicle != null) || !(hoverPhysics != null))
		{
			return;
		}
		Vector3 localPosition = vehicle.transform.localPosition;
		switch (vehiclemode)
		{
		case VEHICLEMODE.water:
			// Water and air use fixed heights; the hover input affects only the ground form.
			localPosition.y = 0.32f;
			break;
		case VEHICLEMODE.air:
			localPosition.y = 0f;
			break;
		default:
			// Example: min 0.2, max 0.5, hover y 0.5 gives 0.35; a negative hover y clamps to
			// minHeight.
			localPosition.y = minHeight + Mathf.Max(0f, hoverPhysics.localPosition.y * (maxHeight - minHeight));
			break;
		}
		singlePlayerOnly_latestHoverHeight = localPosition.y;
		vehicle.transform.localPosition = localPosition;
	}
}
