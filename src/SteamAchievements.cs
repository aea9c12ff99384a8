/*
 * Records the player's Steam stats and unlocks Steam achievements. Rides tell it about jumps and
 * landings (with the song and mode that GameplayLauncher sets here before each ride); the hub
 * reports challenges, scoreboard comments, the dethrone e-mail alert and workshop uploads and
 * subscriptions. Nothing is recorded when Steam did not start.
 */
using UnityEngine;
using Steamworks;

public class SteamAchievements
{
	public enum GameModes { other, audiosprint, mono, ninja, puzzle }

	public static bool currentSongIsSOTD;
	public static string currentSongNameHash;
	public static float currentSongSeconds;
	public static GameModes currentGameMode;

	private static SteamAchievements s_instance;

	public static SteamAchievements instance
	{
		get { return s_instance ?? (s_instance = new SteamAchievements()); }
	}

	private static bool Ready
	{
		get { return SteamManagerAS2.Initialized; }
	}

	private int AddToStat(string stat, int amount)
	{
		int value;
		SteamUserStats.GetStat(stat, out value);
		value += amount;
		SteamUserStats.SetStat(stat, value);
		return value;
	}

	private void Unlock(string achievement)
	{
		bool achieved;
		if (SteamUserStats.GetAchievement(achievement, out achieved) && !achieved)
		{
			SteamUserStats.SetAchievement(achievement);
			Debug.Log("Achievement unlocked: " + achievement);
		}
	}

	public void Report_FriendChallengeSent()
	{
		if (!Ready) return;
		if (AddToStat("stat_challenges_sent", 1) >= 10) Unlock("ACH_CHALLENGER_10");
		Unlock("ACH_FIRST_CHALLENGE");
		SteamUserStats.StoreStats();
	}

	public void Report_ScoreboardCommentAdded(Leaderboard.tab tab)
	{
		if (!Ready) return;
		AddToStat("stat_scoreboard_comments", 1);
		Unlock(tab == Leaderboard.tab.friends ? "ACH_COMMENT_FRIENDS" : "ACH_COMMENT_SCOREBOARD");
		SteamUserStats.StoreStats();
	}

	public void Report_HasEnteredDethronedEmailAlertAddress()
	{
		if (!Ready) return;
		Unlock("ACH_DETHRONE_ALERTS");
		SteamUserStats.StoreStats();
	}

	public void Report_JustUploadedWorkshopContent(bool isSkin)
	{
		if (!Ready) return;
		AddToStat(isSkin ? "stat_skins_uploaded" : "stat_mods_uploaded", 1);
		Unlock(isSkin ? "ACH_UPLOAD_SKIN" : "ACH_UPLOAD_MOD");
		SteamUserStats.StoreStats();
	}

	public void Report_HasSubscribedToMods(int count)
	{
		ReportSubscriptions("stat_mods_subscribed", "ACH_SUBSCRIBE_MOD", count);
	}

	public void Report_HasSubscribedToSkins(int count)
	{
		ReportSubscriptions("stat_skins_subscribed", "ACH_SUBSCRIBE_SKIN", count);
	}

	private void ReportSubscriptions(string stat, string achievement, int count)
	{
		if (!Ready) return;
		SteamUserStats.SetStat(stat, count);
		if (count > 0) Unlock(achievement);
		SteamUserStats.StoreStats();
	}

	public void OnWakeboardJumped(float airSeconds, float trickMultiplier)
	{
		if (!Ready) return;
		AddToStat("stat_jumps", 1);
		float longest;
		SteamUserStats.GetStat("stat_longest_air", out longest);
		if (airSeconds > longest) SteamUserStats.SetStat("stat_longest_air", airSeconds);
		if (airSeconds >= 5f) Unlock("ACH_BIG_AIR");
		if (trickMultiplier >= 4f) Unlock("ACH_TRICK_MULTIPLIER");
	}

	public void OnWakeboardLanded(int dist, float time, bool isCrash)
	{
		if (!Ready) return;
		if (isCrash)
		{
			AddToStat("stat_crash_landings", 1);
		}
		else
		{
			AddToStat("stat_landings", 1);
			if (currentGameMode != GameModes.other) AddToStat("stat_landings_" + currentGameMode, 1);
			if (dist >= 100) Unlock("ACH_LONG_JUMP");
			if (currentSongIsSOTD) Unlock("ACH_SOTD_LANDING");
			if (currentSongSeconds > 0f && time >= currentSongSeconds * 0.1f) Unlock("ACH_TENTH_OF_SONG_IN_AIR");
		}
		SteamUserStats.StoreStats();
	}
}
