/*
 * Powerups and block pushing. A collected powerup block is launched at once ("LaunchPowerup"; a
 * multiplier buff raises the score multiplier, "ScoreMultiplierAttained"), or, in modes that can
 * scoop, kept in the empty scoop and launched at the next jump. In modes that can push, holding the
 * first or second trick button pushes collected blocks one column left or right.
 */
using UnityEngine;

public class SpecialPurpose : MonoBehaviour
{
	public static SpecialPurpose instance;

	public SurferTricks surferTricks;

	private TrafficGenerator.SpecialBlockType scoopOccupant = TrafficGenerator.SpecialBlockType.None;
	private static int scoreMultiplier = 1;

	public bool isScooping
	{
		get { return CharacterManager.Instance.canScoop && scoopOccupant == TrafficGenerator.SpecialBlockType.None; }
	}

	void Awake()
	{
		instance = this;
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	void Start()
	{
		if (surferTricks == null)
		{
			surferTricks = (SurferTricks)FindObjectOfType(typeof(SurferTricks));
		}
	}

	void OnEnable()
	{
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger<float>.AddListener("PlayerJumped", OnPlayerJumped);
	}

	void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger<float>.RemoveListener("PlayerJumped", OnPlayerJumped);
	}

	void OnGameplayStart()
	{
		scoopOccupant = TrafficGenerator.SpecialBlockType.None;
		scoreMultiplier = 1;
	}

	void OnPlayerJumped(float airTime)
	{
		if (scoopOccupant != TrafficGenerator.SpecialBlockType.None)
		{
			TrafficGenerator.SpecialBlockType occupant = scoopOccupant;
			scoopOccupant = TrafficGenerator.SpecialBlockType.None;
			LaunchPowerup(occupant);
		}
	}

	public void SetScoopOccupant(TrafficGenerator.SpecialBlockType type)
	{
		scoopOccupant = type;
	}

	public static void LaunchPowerup(TrafficGenerator.SpecialBlockType type)
	{
		if (type == TrafficGenerator.SpecialBlockType.MultiplierBuff)
		{
			scoreMultiplier++;
			Messenger<float>.Broadcast("ScoreMultiplierAttained", scoreMultiplier, MessengerMode.DONT_REQUIRE_LISTENER);
		}
		Messenger<TrafficGenerator.SpecialBlockType>.Broadcast("LaunchPowerup", type, MessengerMode.DONT_REQUIRE_LISTENER);
	}

	public int GetPushDirection()
	{
		if (!CharacterManager.Instance.canPush || surferTricks == null)
		{
			return 0;
		}
		int held = surferTricks.GetTrickIDForCurrentButtons();
		if (held == 1) return -1;
		if (held == 2) return 1;
		return 0;
	}
}
