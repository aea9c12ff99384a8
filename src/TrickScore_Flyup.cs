/*
 * Shows the current trick's pending score. The text is rewritten only when the score changes and
 * is left empty when no trick runs or the score is zero or below.
 */
using UnityEngine;

public class TrickScore_Flyup : MonoBehaviour {
	
	public TextMesh textMesh;
	public SurferTricks surferTricks;
	float desiredFlyupHeight;
	float flyupHeight;
	int prevShownScore = -1;
	
	void LateUpdate()
	{
		int score = -1;
		if( surferTricks.trickID >= 0 )
		{
			score = surferTricks.GetCurrentTrickPendingScore();
		}
		
		if( score != prevShownScore ){
			if( score > 0 )
			{
				textMesh.text = score.ToString("#,#");
			}
			else
			{
				textMesh.text = string.Empty;
			}
		}
		prevShownScore = score;
	}
	
	void MsgUpdatedTrickScore(int newTrickScore)
	{
		
		if( newTrickScore <= 0)
		{
			textMesh.text = string.Empty;
			return;
		}
		
		flyupHeight = 0;
		desiredFlyupHeight = 0;
		textMesh.text = newTrickScore.ToString("#,#");
	}
}
