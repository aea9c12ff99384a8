/*
 * The scorecard of the ride just finished, kept in statics for the results, the scoreboards and the
 * challenge sender. Game.OnSongEnded fills the song and mode fields; a Lua mod may finalize the score
 * (FinalizeScoreFromMod), otherwise FinalizeScore takes the ScoreManager's score and applies the
 * mode's no-greys ("stealth") multiplier. RideStatsRecorder adds the jump and trick stats. The run
 * shape (256 heights of the ride's path, track plus jumps) and the score history (time in the song and
 * score at the end of each 32nd of the ride, in pairs, as the live rivals replay it) go to the scoreboard
 * with the score; BuildRunShapeTexture draws them back into a picture.
 */
using System;
using UnityEngine;

public static class ScorecardFinal
{
	public const int historySamples = 32;

	public static int finalScore;
	public static int mod_RawScore;
	public static string[] mod_BonusLines;
	public static bool scoreFinalizedByLua;
	public static bool useAudioshieldBuiltInScoring;
	public static bool finalizedAndNew;
	public static bool shouldShowOnTopHUB;

	public static string username;
	public static string songName;
	public static string artistName;
	public static string linkURL;
	public static string streamURL;
	public static string imageURL;
	public static string modeSourceCode;
	public static string modeName;
	public static ulong? modderID;
	public static ulong? workshopID;
	public static Song songJustScored;
	public static float songSeconds;

	public static int numJumps;
	public static int greysHit;
	public static int colorsHit;
	public static int totalTrickPoints;
	public static RideStatsRecorder.JUMPSTATS bestExecutedJump;
	public static RideStatsRecorder.LANDSTAT[] jumpsLandedStats;
	public static float[] recordedSurferJumpHeights;
	public static float[] recordedSurferTrickMultipliers;
	public static int[] recordedSurferTrickIDs;

	public static void Init()
	{
		finalScore = 0;
		mod_RawScore = 0;
		mod_BonusLines = null;
		numJumps = 0;
		greysHit = 0;
		colorsHit = 0;
		totalTrickPoints = 0;
		bestExecutedJump = new RideStatsRecorder.JUMPSTATS();
		jumpsLandedStats = new RideStatsRecorder.LANDSTAT[0];
		recordedSurferJumpHeights = null;
		recordedSurferTrickMultipliers = null;
		recordedSurferTrickIDs = null;
	}

	public static void FinalizeScore()
	{
		ScoreManager sm = Game.Instance.theScoreManager;
		int raw = sm != null ? (int)sm.GetScore(1) : 0;
		mod_RawScore = raw;
		mod_BonusLines = null;
		finalScore = raw;
		float stealth = CharacterManager.Instance.noGreysHit_MultiplierToFinalScore;
		if (greysHit == 0 && stealth != 1f)
		{
			finalScore = (int)(raw * stealth);
			mod_BonusLines = new string[] { "No greys hit: x" + stealth.ToString("0.##") };
		}
		finalizedAndNew = true;
		Debug.Log("Final score: " + finalScore + " (raw " + raw + ", " + colorsHit + " colour blocks and " + greysHit + " greys hit)");
	}

	public static void FinalizeScoreFromMod(int rawScore, string[] bonusLines, int score)
	{
		mod_RawScore = rawScore;
		mod_BonusLines = bonusLines;
		finalScore = score;
		scoreFinalizedByLua = true;
		finalizedAndNew = true;
		Debug.Log("Final score from the mode: " + score + " (raw " + rawScore + ")");
	}

	public static byte[] BuildRunShape256()
	{
		byte[] shape = new byte[256];
		TrackServer.Node[] rings = Highway.Instance.rings;
		if (rings == null || rings.Length == 0)
		{
			return shape;
		}
		float[] heights = new float[256];
		float min = float.MaxValue, max = float.MinValue;
		for (int i = 0; i < 256; i++)
		{
			int r = (int)((long)i * (rings.Length - 1) / 255);
			float h = rings[r].pos.y;
			if (recordedSurferJumpHeights != null && r < recordedSurferJumpHeights.Length)
			{
				h += recordedSurferJumpHeights[r];
			}
			heights[i] = h;
			min = Mathf.Min(min, h);
			max = Mathf.Max(max, h);
		}
		float range = max - min;
		for (int i = 0; i < 256; i++)
		{
			shape[i] = range > 0f ? (byte)Mathf.RoundToInt(255f * (heights[i] - min) / range) : (byte)128;
		}
		return shape;
	}

	public static float[] BuildScoreHistory()
	{
		float[] history = new float[historySamples * 2];
		ScoreManager sm = Game.Instance.theScoreManager;
		TrackServer.Node[] rings = Highway.Instance.rings;
		if (sm != null && rings != null && rings.Length > 0)
		{
			float[] scores = sm.GetScoreHistory(historySamples, rings.Length);
			for (int i = 0; i < historySamples; i++)
			{
				history[2 * i] = rings[Mathf.Min((i + 1) * rings.Length / historySamples, rings.Length - 1)].seconds;
				history[2 * i + 1] = scores[i];
			}
		}
		return history;
	}

	public static Texture2D BuildRunShapeTexture(string shape, float[] scoreHistory)
	{
		byte[] heights;
		try
		{
			heights = string.IsNullOrEmpty(shape) ? new byte[0] : Convert.FromBase64String(shape);
		}
		catch (FormatException)
		{
			heights = new byte[0];
		}
		const int w = 256, h = 64;
		Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
		Color[] pixels = new Color[w * h];
		int samples = scoreHistory == null ? 0 : scoreHistory.Length / 2;
		float top = samples > 0 ? Mathf.Max(1f, scoreHistory[2 * samples - 1]) : 1f;
		for (int x = 0; x < w; x++)
		{
			int y1 = x < heights.Length ? heights[x] * (h - 1) / 255 : 0;
			float shade = samples > 0 ? 0.35f + 0.65f * Mathf.Clamp01(scoreHistory[2 * (x * samples / w) + 1] / top) : 1f;
			for (int y = 0; y <= y1; y++)
			{
				pixels[y * w + x] = new Color(shade, shade, shade, 1f);
			}
		}
		tex.SetPixels(pixels);
		tex.Apply();
		return tex;
	}
}
