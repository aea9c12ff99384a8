/*
 * Keeps the ride score of each player. It registers itself with Game (theScoreManager) while enabled,
 * starts every ride at the mode's starting score on GameplayStart, adds the points of "AddPoints"
 * (air time) and "ScoreChanged" (landed tricks, fly-ups), takes a mod's "SetScoreFromMod" as the new
 * score, and tells listeners through "ScoreUpdated". Each change is noted with the ring it happened at,
 * so the score history of the ride can be drawn afterwards.
 */
using UnityEngine;
using System.Collections.Generic;

public class ScoreManager : MonoBehaviour
{
	const int maxPlayers = 4;
	float[] scores = new float[maxPlayers + 1];
	List<Vector2> history = new List<Vector2>();

	void OnEnable()
	{
		Game.Instance.RegisterScoreManager(this);
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger<int, bool, double>.AddListener("AddPoints", OnAddPoints);
		Messenger<float, int>.AddListener("ScoreChanged", OnScoreChanged);
		Messenger<int, bool, Color>.AddListener("SetScoreFromMod", OnSetScoreFromMod);
	}

	void OnDisable()
	{
		if (Game.Instance.theScoreManager == this)
		{
			Game.Instance.RegisterScoreManager(null);
		}
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger<int, bool, double>.RemoveListener("AddPoints", OnAddPoints);
		Messenger<float, int>.RemoveListener("ScoreChanged", OnScoreChanged);
		Messenger<int, bool, Color>.RemoveListener("SetScoreFromMod", OnSetScoreFromMod);
	}

	void OnGameplayStart()
	{
		history.Clear();
		for (int i = 0; i < scores.Length; i++)
		{
			scores[i] = CharacterManager.Instance.startingscore;
		}
		SetScore(1, CharacterManager.Instance.startingscore);
	}

	void OnAddPoints(int points, bool isBonus, double displaySeconds)
	{
		SetScore(1, scores[1] + points);
	}

	void OnScoreChanged(float points, int playerNum)
	{
		SetScore(playerNum, GetScore(playerNum) + points);
	}

	void OnSetScoreFromMod(int score, bool showDelta, Color deltaColor)
	{
		SetScore(1, score);
	}

	void SetScore(int playerNum, float score)
	{
		if (playerNum < 0 || playerNum > maxPlayers)
		{
			return;
		}
		scores[playerNum] = score;
		if (playerNum == 1)
		{
			float ring = Game.Instance.gameplayStarted ? SongSync.Playhead.ringPos : 0f;
			history.Add(new Vector2(ring, score));
			Messenger<float>.Broadcast("ScoreUpdated", score, MessengerMode.DONT_REQUIRE_LISTENER);
		}
	}

	public float GetScore(int playerNum)
	{
		if (playerNum < 0 || playerNum > maxPlayers)
		{
			return 0f;
		}
		return scores[playerNum];
	}

	// player 1's score at the end of each of `count` equal stretches of a ride of `numRings` rings
	public float[] GetScoreHistory(int count, int numRings)
	{
		float[] result = new float[count];
		int h = 0;
		float score = history.Count > 0 ? history[0].y : 0f;
		for (int i = 0; i < count; i++)
		{
			float endRing = (i + 1) * (float)numRings / count;
			while (h < history.Count && history[h].x <= endRing)
			{
				score = history[h].y;
				h++;
			}
			result[i] = score;
		}
		if (count > 0 && history.Count > 0)
		{
			result[count - 1] = scores[1];
		}
		return result;
	}
}
