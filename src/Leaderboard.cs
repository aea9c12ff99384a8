/*
 * A song's scoreboard panel with tabs (global, region, friends; none when the social lists are shown
 * instead). The chosen tab is static, so it outlives the panel. The boards are the LeaderboardBoard
 * children named boardpublic, boardregion and boardfriends (score universes 0, 5 and 1): the one for
 * the chosen tab is shown and rebuilt when a tab is picked, when a new song's board rolls in and when
 * fetched scores arrive (a frame later, once the fetch is no longer busy); the others are hidden.
 */
using System.Collections.Generic;
using UnityEngine;

public class Leaderboard : MonoBehaviour
{
	public enum tab
	{
		none,
		global,
		region,
		friends,
		leagueglobal,
		leaguefriends,
		comments
	}

	public static tab currentTab = tab.global;

	// The text under the boards' parent that a board shows when nobody has played the song yet.
	public string noEntriesTextName = "Text_NoOneHasPlayed";
	public bool hasLeague;

	void OnEnable()
	{
		Messenger.AddListener("ScoreboardRollingIn", RebuildBoards);
		Messenger<List<LeaderboardBoard.LeaderboardEntry>, List<LeaderboardBoard.LeaderboardEntry>, List<LeaderboardBoard.LeaderboardEntry>>.AddListener("FetchedUpdatedLeaderboards", OnFetchedUpdatedLeaderboards);
		RebuildBoards();
	}

	void OnDisable()
	{
		Messenger.RemoveListener("ScoreboardRollingIn", RebuildBoards);
		Messenger<List<LeaderboardBoard.LeaderboardEntry>, List<LeaderboardBoard.LeaderboardEntry>, List<LeaderboardBoard.LeaderboardEntry>>.RemoveListener("FetchedUpdatedLeaderboards", OnFetchedUpdatedLeaderboards);
	}

	public void SetGlobalTab()
	{
		SetTab(tab.global);
	}

	public void SetFriendTab()
	{
		SetTab(tab.friends);
	}

	public void SetRegionTab()
	{
		SetTab(tab.region);
	}

	public void SetTabNone()
	{
		SetTab(tab.none);
	}

	void SetTab(tab t)
	{
		currentTab = t;
		RebuildBoards();
	}

	void OnFetchedUpdatedLeaderboards(List<LeaderboardBoard.LeaderboardEntry> publicScores, List<LeaderboardBoard.LeaderboardEntry> regionScores, List<LeaderboardBoard.LeaderboardEntry> friendScores)
	{
		Invoke("RebuildBoards", 0f);
	}

	static tab TabOfBoard(string boardName)
	{
		switch (boardName.ToLower())
		{
			case "boardregion":
				return tab.region;
			case "boardfriends":
				return tab.friends;
			case "boardpublic":
				return tab.global;
		}
		return tab.none;
	}

	void RebuildBoards()
	{
		foreach (LeaderboardBoard board in GetComponentsInChildren<LeaderboardBoard>(true))
		{
			tab boardTab = TabOfBoard(board.name);
			if (boardTab == tab.none || boardTab != currentTab)
			{
				board.gameObject.SetActive(false);
				continue;
			}
			Transform parent = board.transform.parent;
			if (LeaderboardData.instance != null && LeaderboardContents.instance != null && parent != null && parent.Find(noEntriesTextName) != null)
			{
				int universe = boardTab == tab.friends ? 1 : (boardTab == tab.region ? 5 : 0);
				board.make(universe, noEntriesTextName, hasLeague);
			}
		}
	}
}
