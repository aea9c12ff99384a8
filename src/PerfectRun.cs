/*
 * Estimates the best possible score by walking rings in order: each qualifying block on a ring
 * adds 10 points and 0.1 multiplier, and each best jump scores its greedy tricks times the
 * multiplier built up since the previous jump, then resets it.
 */
using UnityEngine;

public static class PerfectRun
{
	private static int GetBestTrickPointsForJumpTime(float airTime)
	{
		int points = 0;
		for (int trick = 0; trick < CharacterManager.Instance.trickDurations.Length; trick++)
		{
			// Greedy fill: each trick, in array order, repeats while it still fits the remaining
			// air time. For example, durations {2,1} with 5.5 s of air give two of trick 0 and one
			// of trick 1.
			while (CharacterManager.Instance.trickDurations[trick] <= airTime)
			{
				points += (int)CharacterManager.Instance.trickPoints[trick];
				airTime -= CharacterManager.Instance.trickDurations[trick];
			}
		}
		return points;
	}

	public static int CalculatePerfectRunScore(TrafficGenerator.Block[] blocks)
	{
		float score = 0f;
		float multiplier = 0f;
		if (blocks.Length == 0 || Game.Instance.bestJumps.Length == 0)
		{
			return 0;
		}

		int lastRing = Mathf.Max(blocks[blocks.Length - 1].impactNode, Game.Instance.bestJumps[Game.Instance.bestJumps.Length - 1].highwayRing);
		for (int ring = 0; ring <= lastRing; ring++)
		{
			for (int i = 0; i < blocks.Length; i++)
			{
				if (blocks[i].impactNode == ring && (int)blocks[i].iType != 5)
				{
					multiplier += 0.1f;
					score += 10f;
				}
			}

			for (int j = 0; j < Game.Instance.bestJumps.Length; j++)
			{
				if (Game.Instance.bestJumps[j].highwayRing == ring)
				{
					float trickPoints = GetBestTrickPointsForJumpTime(Game.Instance.bestJumps[j].airDuration * 0.85f);
					score += trickPoints * multiplier;
					multiplier = 0f;
				}
			}
		}
		return (int)score;
	}
}
