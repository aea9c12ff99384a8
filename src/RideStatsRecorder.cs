using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Hooks into various events fired off by the gameplay to record important ride stats (e.g. number of jumps, number of tricks )
/// </summary>
public class RideStatsRecorder : MonoBehaviour 
{
	// object references - can be optionally set
	public BlockStash blockStash;
	public Puzzle puzzle;

	public Surfer surfer;
	public SurferTricks surferTricks; 

	bool isJumping = false;

	public struct JUMPSTATS		// things we'll want to record for each jump
	{
		public void Init()	// please call this in Start()
		{
			trickCompletedCounts = new int[4];
			trickAttemptedCounts = new int[4];
			Reset ();
		}

		public void Reset()
		{
			trickScoreMultiplier = 0.0f;
			blocksCarried = 0;
			airTime = 0;
			points = 0;
			potentialPoints = 0;

			for(int i = 0; i < trickCompletedCounts.Length; i++)
				trickCompletedCounts[i] = 0;
			
			for(int i = 0; i < trickAttemptedCounts.Length; i++)
				trickAttemptedCounts[i] = 0;
		}
		
		public int blocksCarried;
		public float airTime;
		public float trickScoreMultiplier;
		public int[] trickCompletedCounts;
		public int[] trickAttemptedCounts;
		public int points;
		public int potentialPoints;
	}
	
	// what we will store in the scorecard on a per-jump basis
	public struct LANDSTAT
	{
		public int landingRing;
		public int pointsScored;
		public int potentialPoints;
	}
	
	JUMPSTATS currentJumpStats;
	float[] recordedSurferJumpHeights;
	int[] recordedSurferTrickIDs;
	float[] recordedSurferTrickMultipliers;

	List<LANDSTAT> jumpsLandedStats;
	int totalTrickPoints = 0;

	bool gameRunning = false;
	int lastRecordedRing = 0;
	
	// Use this for initialization
	void Start () 
	{
		currentJumpStats.Init();
		ScorecardFinal.Init();
	}
	
	void OnEnable () 
	{
		Messenger.AddListener("EndCleanup", OnEndCleanup);
		Messenger.AddListener("SongEnded", OnSongEnded);
		
		Messenger<float>.AddListener("PlayerJumped", OnPlayerJumped);
		Messenger<int, int>.AddListener("PlayerLandedWithPoints", OnPlayerLandedWithPoints);
		
		Messenger<int>.AddListener("TrickStarted", OnTrickStarted);
		Messenger<int, int>.AddListener("TrickDone", OnTrickDone);		// trickID, points
		
		Messenger<int, int, Vector3>.AddListener("TrafficCollected", OnTrafficCollected);
		
		Messenger.AddListener("GameplayStart", OnGameplayStart);
	}
	
	void OnDisable () 
	{
		Messenger.RemoveListener("EndCleanup", OnEndCleanup);
		Messenger.RemoveListener("SongEnded", OnSongEnded);
		
		Messenger<float>.RemoveListener("PlayerJumped", OnPlayerJumped);
		Messenger<int, int>.RemoveListener("PlayerLandedWithPoints", OnPlayerLandedWithPoints);
		
		Messenger<int>.RemoveListener("TrickStarted", OnTrickStarted);
		Messenger<int, int>.RemoveListener("TrickDone", OnTrickDone);
		
		Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", OnTrafficCollected);

		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
	}
	
	int GetBlocksCarried()
	{
        if (Game.Instance.GetLeague() == Game.Leagues.Casual)
		{
			return blockStash.GetBlockCount();
		}
		return puzzle.GetNumMatchedCells();
	}

	float GetTrickScoreMultiplier()
	{
        if (Game.Instance.GetLeague() == Game.Leagues.Casual)
		{
			return blockStash.GetMultiplier();
		}
		return puzzle.GetTrickMultiplier();
	}
	
	void OnPlayerJumped(float airTime)
	{
		isJumping = true;
		ScorecardFinal.numJumps++;
		
		currentJumpStats.Reset();
		currentJumpStats.airTime = airTime;
		
		currentJumpStats.blocksCarried = GetBlocksCarried();
		currentJumpStats.trickScoreMultiplier = GetTrickScoreMultiplier();
	}
	
	void OnPlayerLandedWithPoints(int actualPoints, int potentialPoints)
	{
		isJumping = false;
		
		bool pulledAJumpFast = false;
		if(actualPoints == 0)
		{
			pulledAJumpFast = true;
		}
		
		LANDSTAT landingStats = new LANDSTAT();
		landingStats.landingRing = SongSync.Playhead.iCurrentRing;
		landingStats.pointsScored = actualPoints;
		landingStats.potentialPoints = potentialPoints;
		
		jumpsLandedStats.Add(landingStats);
		totalTrickPoints += actualPoints;
				
		currentJumpStats.points = actualPoints;
		currentJumpStats.potentialPoints = potentialPoints;
		
		// to determine the best jump, first look at points scored (actual points)
		// if equal, look at the points achievable
		if(currentJumpStats.points > ScorecardFinal.bestExecutedJump.points ||
			(currentJumpStats.points == ScorecardFinal.bestExecutedJump.points && 
			currentJumpStats.potentialPoints > ScorecardFinal.bestExecutedJump.potentialPoints))
		{
			ScorecardFinal.bestExecutedJump = currentJumpStats;
			ScorecardFinal.bestExecutedJump.trickCompletedCounts = (int[])currentJumpStats.trickCompletedCounts.Clone();
			ScorecardFinal.bestExecutedJump.trickAttemptedCounts = (int[])currentJumpStats.trickAttemptedCounts.Clone();
		}
		
		if(!Game.Instance.settings.unlockedElite && Game.Instance.settings.finishedTutorialPro &&
           !pulledAJumpFast && actualPoints >= 12000)
		{
			Game.Instance.settings.unlockedElite = true;
			Game.Instance.justUnlockedCharacters = true;     // very important to do this here
			Messenger.Broadcast("UnlockedElite");

		}

	}

	void OnTrickStarted(int trickID)
	{
		currentJumpStats.trickAttemptedCounts[trickID - 1]++;
	}
	
	void OnTrickDone(int trickID, int points)
	{
		currentJumpStats.trickCompletedCounts[trickID - 1]++;
	}
	
	void OnTrafficCollected(int type, int lane, Vector3 pos)
	{
		if(type == 5) // hitting grey is always bad
		{
			ScorecardFinal.greysHit++;
		}
		else // >= 0 && <= 3 are the colors
		{
			ScorecardFinal.colorsHit++;
		}
	}
	
	// Event/Listeners
	public void OnEndCleanup()
	{
		// place data we've been collecting into the global watch place
		ScorecardFinal.jumpsLandedStats = jumpsLandedStats.ToArray();
		ScorecardFinal.recordedSurferJumpHeights = recordedSurferJumpHeights;
		ScorecardFinal.recordedSurferTrickIDs = recordedSurferTrickIDs;
		ScorecardFinal.recordedSurferTrickMultipliers = recordedSurferTrickMultipliers;
		
		// how people are doing in this ride
		ScorecardFinal.totalTrickPoints = totalTrickPoints;
	}
	
	public void OnSongEnded()
	{
		// record data from the end of the ride
		ScorecardFinal.totalTrickPoints = totalTrickPoints;
	}
	
	// Event/Listeners
	private void OnGameplayStart()
	{
		jumpsLandedStats = new List<LANDSTAT>();
		recordedSurferJumpHeights = new float[Highway.Instance.rings.Length];
		recordedSurferTrickIDs = new int[Highway.Instance.rings.Length];
		recordedSurferTrickMultipliers = new float[Highway.Instance.rings.Length];

		gameRunning = true;
	}

	void Update()
	{
		if(!gameRunning)
			return;
		
		int currRing = SongSync.Playhead.iCurrentRing;

		// record the surfer.jumpHeight for every ring - have to test for 'for' loop in case we miss a ring
		while(lastRecordedRing <= currRing)
		{
			recordedSurferJumpHeights[lastRecordedRing] = surfer.jumpHeight;
			recordedSurferTrickIDs[lastRecordedRing] = surferTricks.trickID;
			
			if(puzzle != null)
			{
				recordedSurferTrickMultipliers[lastRecordedRing] = puzzle.GetTrickMultiplier();
			}
			
			lastRecordedRing++;
		}
	}
}
