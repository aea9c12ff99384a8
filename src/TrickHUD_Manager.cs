/*
 * Runs the trick score display across a jump, cycling through a pool of TrickHUD panels so a
 * finished panel can keep animating while the next one is used. A jump resets the active panel,
 * the running total and the air-time timer. LateUpdate shows air time, the current trick's
 * progress and the total. ReportTrickFinish adds each finished trick's points. On landing, the
 * total is multiplied by the puzzle trick multiplier and broadcast. A clean landing delivers it
 * and moves to the next panel, while a crash fails the panel.
 */
using UnityEngine;

public class TrickHUD_Manager : MonoBehaviour {
	
	public TrickHUD[] trickHUDs;
	public SurferTricks surferTricks;
	public BlockStash blockStash;
	public Puzzle puzzle;
	
	int activeTrickHUDID;
	TrickHUD activeTrickHUD;
	int prevShownScore = -1;
	int cumulativePendingScore;
	bool isJumping;
	bool usePuzzleGrid = false;
	float airTimeTicker;
	bool airTimeOnly;
	bool isCasual;
	
	// Use this for initialization
	void Start () {

		isCasual = Game.Instance.GetLeague() == Game.Leagues.Casual;
		airTimeOnly = false;
		activeTrickHUDID = 0;
		activeTrickHUD = trickHUDs[activeTrickHUDID];
		HideTrickHUDs();
		if( Game.Instance.GetLeague() != Game.Leagues.Casual )
			usePuzzleGrid = true;
	}
	
	void OnEnable()
	{
		Messenger.AddListener ("TricksUnlocked", new Callback(OnTricksUnlocked));
		
		Messenger.AddListener ("PlayerLanded", new Callback(OnPlayerLanded));
		Messenger.AddListener ("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
		Messenger<float>.AddListener ("PlayerJumped", new Callback<float>(OnPlayerJumped));
	}
	
	void OnDisable()
	{
		Messenger.RemoveListener ("TricksUnlocked", new Callback(OnTricksUnlocked));
		
		Messenger.RemoveListener ("PlayerLanded", new Callback(OnPlayerLanded));
		Messenger.RemoveListener ("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
		Messenger<float>.RemoveListener ("PlayerJumped", new Callback<float>(OnPlayerJumped));
	}
	
	bool showMultiplier = true;
	public void ShowMultiplier(bool bShow)
	{
		showMultiplier = bShow;
	}
	
	void OnTricksUnlocked()
	{
		airTimeOnly = false;
	}
	
	float GetTrickMultiplier()
	{
		return puzzle.GetTrickMultiplier();
	}
	
	void LateUpdate()
	{
		if( !LuaMods.allowTrickScoreWindow )
		{
			return;
		}
		
		if( isJumping )
		{
			// Air time is shown with one decimal, such as "1.3s". The pose display is hidden here
			// and shown again below only while a trick runs.
			airTimeTicker += Time.deltaTime;
			activeTrickHUD.ShowPoseDisplay(false);
			activeTrickHUD.ShowAirTime(airTimeTicker.ToString("0.0") + "s");
		}
		
		if( !airTimeOnly && isJumping )
		{
			int pendingScore = 0;
			if( surferTricks.trickID >= 0 )
			{
				pendingScore = surferTricks.GetCurrentTrickPendingScore();
				activeTrickHUD.ShowPoseDisplay(true);
				activeTrickHUD.ShowPoseCompletionPercentage(surferTricks.trickTimer / surferTricks.trickDuration);
			}
			else
			{
				activeTrickHUD.ShowPoseDisplay(false);
			}
			// Finished tricks are summed in cumulativePendingScore, and the running trick's score
			// is added only for display.
			activeTrickHUD.ShowPendingScore(cumulativePendingScore + pendingScore);
			
			if( showMultiplier )
			{
				activeTrickHUD.ShowMultiplier("x"+GetTrickMultiplier().ToString("0.0"));
			}
			else
			{
				activeTrickHUD.ShowMultiplier(string.Empty);
			}
			
			prevShownScore = pendingScore;
		}
	}
	
	public void HideTrickHUDs()
	{
		for(int i = 0; i < trickHUDs.Length; ++i)
		{
			trickHUDs[i].Show(false);
		}
	}
	
	void ActivateNextTrickHUD()
	{
		++activeTrickHUDID;
		if( activeTrickHUDID >= trickHUDs.Length )
		{
			// Wraps to the first panel, so with three panels the order is 0, 1, 2, 0.
			activeTrickHUDID = 0;
		}
		
		activeTrickHUD = trickHUDs[activeTrickHUDID];
		activeTrickHUD.Reset();
	}
	
	public void ReportTrickFinish(int points)
	{
		activeTrickHUD.ShowPoseDisplay(false);
		activeTrickHUD.PunchScoreDisplay();
		
		cumulativePendingScore += points;
	}
	
	void OnPlayerJumped( float f )
	{
		activeTrickHUD.Reset();
		activeTrickHUD.Show(true);
		isJumping = true;
		cumulativePendingScore = 0;
		airTimeTicker = 0;
		
		Messenger<float>.Broadcast("PlayerJumpedWithMultiplier", GetTrickMultiplier(), MessengerMode.DONT_REQUIRE_LISTENER );
	}
	
	void OnPlayerFinishedJumping(bool isCrash)
	{
		isJumping = false;
		
		if( airTimeOnly )
		{
			// With air time only, the panel still flies up but shows no score and pays nothing,
			// and no landing messages are sent.
			activeTrickHUD.DeliverScore( 0 );
			ActivateNextTrickHUD();
			
			return;
		}
		
		// Example: 1200 pending points with a 1.5 multiplier give 1800, and the int cast drops any
		// fraction.
		int totalScore = (int)( cumulativePendingScore * puzzle.GetTrickMultiplier() );
		// The first value is what the player earns, zero on a crash, and the second is what the
		// jump was worth.
		Messenger<int,int>.Broadcast("PlayerLandedWithPoints", isCrash == false ? totalScore : 0, totalScore);
		if( isCrash == false )
		{
			activeTrickHUD.DeliverScore(totalScore);
			ActivateNextTrickHUD();
		}
		else
		{
			cumulativePendingScore = 0;
			activeTrickHUD.Fail();
		}
		
		Messenger.Broadcast("FinishedScoringLandingPoints");
	}
	
	void OnPlayerLanded()
	{
		OnPlayerFinishedJumping(false);
	}
	
	void OnPlayerCrashLanded()
	{
		OnPlayerFinishedJumping(true);
	}
}
