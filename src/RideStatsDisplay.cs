/*
 * Fills the results popup from the static ScorecardFinal data for the best jump and the whole
 * song, then clears finalizedAndNew so those results show only once. Awake deactivates the popup
 * when there is no new finalized scorecard.
 */
using UnityEngine;

/// <summary>
/// Bootstraps the Results popup box with the right data.
/// </summary>
public class RideStatsDisplay : MonoBehaviour 
{
	public SpriteText[] tricks;
	public SpriteText[] trickPoints;
	public SpriteText blocksCarried;
	public SpriteText blocksBonus;
	public SpriteText bestJumpPoints;
	public SpriteText numJumps;
	public SpriteText finalScore;

	void Awake()
	{
		if(!ScorecardFinal.finalizedAndNew)
		{
			gameObject.SetActiveRecursively(false);
			return;
		}
	}
	
	/// <summary>
	/// Fixed points per trick index; any index other than 1 to 3, including 0, falls back to 150.
	/// </summary>
	int GetTrickPoints(int trickID)
	{
		switch(trickID)
		{
		case 1: return 1000;
		case 2: return 3000;
		case 3: return 10000;
		default: return 150;
		}
	}
	
	// Use this for initialization
	void Start () 
	{
		if(ScorecardFinal.finalizedAndNew &&
			ScorecardFinal.bestExecutedJump.trickCompletedCounts != null)
		{
			// The loop length comes from trickPoints, so trickCompletedCounts must be at least as
			// long; label i pairs count i with GetTrickPoints(i), e.g. 2 completions at index 2
			// show "2x 3,000".
			for(int i = 0; i < trickPoints.Length; i++)
			{
				trickPoints[i].Text =
					ScorecardFinal.bestExecutedJump.trickCompletedCounts[i].ToString() + "x" +
					" " + GetTrickPoints(i).ToString("#,0");
			}
			
			blocksBonus.Text = "Block Multiplier: x" + 
				ScorecardFinal.bestExecutedJump.trickScoreMultiplier.ToString();

			blocksCarried.Text = "(" + ScorecardFinal.bestExecutedJump.blocksCarried.ToString() + " blocks carried up)";
			
			bestJumpPoints.Text = "Jump Points: " + ScorecardFinal.bestExecutedJump.points.ToString("#,0");
			
			numJumps.Text = "Total Jumps: " + ScorecardFinal.numJumps.ToString();
			
			finalScore.Text = "Total Song Score: " + ScorecardFinal.finalScore.ToString("#,0");
			
			// so we don't let scorecards re-use the results of the last song
			ScorecardFinal.finalizedAndNew = false;
		}
	}
}
