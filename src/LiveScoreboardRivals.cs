/*
 * Caches fetched leaderboard boards per song key and mod source, picks rivals from the friend,
 * region and global boards, and replays their recorded score histories on the live scoreboard
 * during a ride. SetScoreboardData stores boards in a small cache evicted by access time, and it
 * retries preparation when data arrives mid-ride. OnGameplayStart calls PrepareRivalsForDisplay,
 * which either finds cached data for the current song or issues a leaderboard request and waits.
 * Once rivals are built, UpdateCO polls every quarter second and moves each rival through its
 * time/score pairs by song position. Scene loads and the EndCleanup message reset the per-ride
 * flags.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LiveScoreboardRivals : MonoBehaviour {
	public static LiveScoreboardRivals instance;
    /// <summary>
    /// Limit on cached entries; once an insert pushes the count above it, ShrinkGhostCacheIfNeeded
    /// removes two entries.
    /// </summary>
    private int maxCachedCount = 20;
    /// <summary>
    /// Rivals for the current ride; null until first prepared, then replaced with an empty array at
    /// the start of every preparation.
    /// </summary>
    private LiveScoreboardRival[] rivals;
    private bool gameplayHasStarted = false;

    /// <summary>
    /// Snapshot of the three boards for one cache key, with the Unix time in seconds of its last
    /// store or lookup, used to choose what to evict.
    /// </summary>
    private struct GhostRideData
    {
        public LeaderboardBoard.LeaderboardEntry[] globalRides;
        public LeaderboardBoard.LeaderboardEntry[] friendRides;
        public LeaderboardBoard.LeaderboardEntry[] regionRides;
        public long accessTime;
    }

    private Texture2D myAvatar = null;

    /// <summary>
    /// Keyed by GetGhostRideDataHash; created lazily on the first SetScoreboardData call.
    /// </summary>
    private Dictionary<string, GhostRideData> cachedGhosts;
    /// <summary>
    /// Set only when PrepareRivalsForDisplay finds cached data for the current song; it stops
    /// mid-ride data arrivals from rebuilding rivals again.
    /// </summary>
    private bool rivalsInitializedForCurrentRide = false;
    /// <summary>
    /// Tracks whether UpdateCO has pushed the initial zero-score rows for the current rival set.
    /// </summary>
    private bool hasUpdatedOnce = false;

    void Awake()
    {
        // Keeps the component and its ghost cache alive across scene loads.
        DontDestroyOnLoad(this);
    }

    void Start()
    {
        
    }

    void OnEnable()
    {
        Messenger<ulong, SteamUserFriends.SteamUserdata>.AddListener("HandOverSteamUserData", OnHandOverSteamUserData);
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger<float>.AddListener("ScoreUpdated", OnScoreUpdated);
        Messenger.AddListener("EndCleanup", OnEndCleanup);
        // Each subscription here has a matching removal in OnDisable.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading;
    }

    void OnDisable()
    {
        Messenger<ulong, SteamUserFriends.SteamUserdata>.RemoveListener("HandOverSteamUserData", OnHandOverSteamUserData);
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger<float>.RemoveListener("ScoreUpdated", OnScoreUpdated);
        Messenger.RemoveListener("EndCleanup", OnEndCleanup);
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;
        // Forces the initial zero-score rows to be sent again the next time UpdateCO runs.
        hasUpdatedOnce = false;
    }

    void OnLevelFinishedLoading(Scene scene, LoadSceneMode mode)
    {
        // A new scene means no ride is in progress and no rivals are set up for it.
        gameplayHasStarted = false;
        rivalsInitializedForCurrentRide = false;
    }

    private void OnEndCleanup()
    {
        // Stops UpdateCO so rival scores stop being pushed after the ride ends.
        StopAllCoroutines();
        rivalsInitializedForCurrentRide = false;
        gameplayHasStarted = false;
    }

    private void OnScoreUpdated(float newScore)
    {
        // Each of these guards leaves the scoreboard untouched, the same conditions that
        // PrepareRivalsForDisplay and UpdateCO check.
        if (Game.Instance.settings.blockGameplayLiveScoreboards) return;
        if (!CharacterManager.Instance.useLiveRivalScoreboard) return;
        if (rivals == null) return;
        if (TutorialPopups.useTutorial) return;
        if (rivals.Length == 0) return;

        LiveScoreboard lsb = LiveScoreboard.instance;
        if (lsb != null)
        {
            // The float is truncated, e.g. 12345.7 becomes 12345 and is formatted with group
            // separators; the "#,#" format yields an empty string for zero, hence the explicit
            // "0".
            uint score = (uint)newScore;
            string value = score > 0 ? score.ToString("#,#") : "0";
            // The local player's live row is keyed by username, while rival rows in UpdateCO are
            // keyed by steamid text, so the two never overwrite each other.
            lsb.SetScoreRivals(SteamUserFriends.instance.username, score, value, SteamUserFriends.instance.username, true, myAvatar);
        }
    }

    private void OnHandOverSteamUserData(ulong steamid, SteamUserFriends.SteamUserdata sud)
    {
        // Remembers the local user's avatar for the player's own live row.
        if (steamid == SteamUserFriends.instance.steamid)
        {
            myAvatar = sud.avatar;
        }

        if (rivals == null)
        {
            return;
        }

        // Updates every matching rival in place; the new name and avatar reach the scoreboard only
        // on that rival's next score change in UpdateCO.
        for (int i = 0; i < rivals.Length; i++)
        {
            if (rivals[i].steamid == steamid)
            {
                rivals[i].name = sud.username;
                rivals[i].avatar = sud.avatar;
            }
        }
    }

    /// <summary>
    /// Drops the entries with the oldest access time when the cache grows past maxCachedCount.
    /// </summary>
    private void ShrinkGhostCacheIfNeeded()
    {
        if (cachedGhosts.Count <= maxCachedCount)
        {
            return;
        }

        // With one insert per call the count reaches at most 21, so two removals bring it back to
        // 19.
        uint shrinkCount = 2;

        for (int i = 0; i < shrinkCount; i++)
        {
            string removeKey = string.Empty;
            // The threshold starts 20 seconds in the future so even an entry stamped in the
            // current second can be chosen; a strict less-than keeps the first of equal times.
            long lowestKey = SteamWorkshop.GetCurrentUnixTimestampSeconds() + 20;
            foreach (KeyValuePair<string, GhostRideData> ghost in cachedGhosts)
            {
                if (ghost.Value.accessTime < lowestKey)
                {
                    lowestKey = ghost.Value.accessTime;
                    removeKey = ghost.Key;
                }
            }

            // Stays empty only when no entry is older than the threshold, and nothing is removed.
            if (!string.IsNullOrEmpty(removeKey))
            {
                cachedGhosts.Remove(removeKey);
            }
        }
    }

    /// <summary>
    /// Concatenates the scoreboard key with the text of the mod source's hash code; lookups match
    /// only when both parts match.
    /// </summary>
    private string GetGhostRideDataHash(string lastFetchedScoreboardKey, string passedModSource)
    {
        return lastFetchedScoreboardKey + passedModSource.GetHashCode().ToString();
    }

	public void SetScoreboardData(List<LeaderboardBoard.LeaderboardEntry> globalBoard, List<LeaderboardBoard.LeaderboardEntry> friendBoard,
                                  List<LeaderboardBoard.LeaderboardEntry> regionBoard, string lastFetchedScoreboardKey, string passedModSource)
    {
        // Without both parts there is no usable key, so nothing is cached.
        if (string.IsNullOrEmpty(lastFetchedScoreboardKey) || string.IsNullOrEmpty(passedModSource))
        {
            return;
        }

        GhostRideData newGhost = new GhostRideData();
        // The lists are copied to arrays so the cache holds its own arrays.
        newGhost.globalRides = globalBoard.ToArray();
        newGhost.friendRides = friendBoard.ToArray();
        newGhost.regionRides = regionBoard.ToArray();
        newGhost.accessTime = SteamWorkshop.GetCurrentUnixTimestampSeconds();

        if (cachedGhosts == null)
        {
            cachedGhosts = new Dictionary<string, GhostRideData>();
        }

        string ghostRideDataHash = GetGhostRideDataHash(lastFetchedScoreboardKey, passedModSource);
        // The indexer replaces any existing entry for the same key, refreshing both boards and
        // access time.
        cachedGhosts[ghostRideDataHash] = newGhost;
        // The new entry carries the newest timestamp, so older entries are chosen for eviction
        // first.
        ShrinkGhostCacheIfNeeded();

        // Rivals are retried only in a gameplay scene after GameplayStart, i.e. when data arrives
        // mid-ride.
        if (Application.loadedLevelName == "GameplayTricky" || Application.loadedLevelName == Game.GetGameplaySceneName())
        {
            if (gameplayHasStarted)
            {
                NewGhostDataReceivedDuringGameplay();
            }
        }
    }

    //build the rival struct from the boards based on criteria like rank and friendhood
    private void ReadyScoreboardData(LeaderboardBoard.LeaderboardEntry[] globalBoard, LeaderboardBoard.LeaderboardEntry[] friendBoard,
                                     LeaderboardBoard.LeaderboardEntry[] regionBoard)
    {
        List<LiveScoreboardRival> rivalsList = new List<LiveScoreboardRival>();
        // Cleared first so the early return below leaves an empty, non-null array.
        rivals = new LiveScoreboardRival[0];

        // Returns only when both the friend and global boards are empty; region entries alone do
        // not stop the build.
        if (friendBoard == null || friendBoard.Length == 0)
        {
            if (globalBoard == null || globalBoard.Length == 0)
            {
                return;
            }
        }

        //get 12 active friends + yourself
        int friends = 0;
        // The null-conditional makes the comparison false for a null board, so the loop is
        // skipped.
        for (int i = 0; i < friendBoard?.Length; ++i)
        {
            LeaderboardBoard.LeaderboardEntry entryData = friendBoard[i];
            // The local player's own entry passes even after twelve have been added, and it counts
            // toward the twelve when added earlier.
            if (friends < 12 || entryData.steamid == SteamUserFriends.instance.steamid)
            {
                //only add active friends
                if (entryData.scoreHistory != null && entryData.scoreHistory.Length > 2)
                {
                    LiveScoreboardRival rivalToAdd = new LiveScoreboardRival();
                    rivalToAdd.index = 0;
                    rivalToAdd.timedScores = entryData.scoreHistory;
                    rivalToAdd.name = entryData.name;
                    rivalToAdd.steamid = entryData.steamid;

                    rivalsList.Add(rivalToAdd);
                    friends++;
                }
            }
        }

        //get 3 region players + yourself if you're outside of those
        if (regionBoard != null)
        {
            int region = 0;
            for (int i = 0; i < regionBoard.Length; ++i)
            {
                LeaderboardBoard.LeaderboardEntry entryData = regionBoard[i];
                // The first three added region entries plus the board's last entry; skipped
                // duplicates and short histories don't use up the three slots.
                if (region < 3 || i == regionBoard.Length-1)
                {
                    if (entryData.scoreHistory != null && entryData.scoreHistory.Length > 2)
                    {
                        // A player already taken from the friend board is not added twice.
                        bool duplicate = false;
                        //check if entry is already in rivalsList
                        for (int j = 0; j < rivalsList.Count; j++)
                        {
                            if (entryData.steamid == rivalsList[j].steamid)
                            {
                                duplicate = true;
                                break;
                            }
                        }
                        
                        if (!duplicate)
                        {
                            LiveScoreboardRival rivalToAdd = new LiveScoreboardRival();
                            rivalToAdd.index = 0;
                            rivalToAdd.timedScores = entryData.scoreHistory;
                            rivalToAdd.name = entryData.name;
                            rivalToAdd.steamid = entryData.steamid;

                            rivalsList.Add(rivalToAdd);
                            region++;
                        }
                    }
                }
            }
        }
        
        //get 1st and You from global
        int global = 0;
        // Only the first and last entries of the global board are considered.
        for (int i = 0; i < globalBoard.Length; ++i)
        {
            // For a one-entry board both conditions hold at index 0, so that entry is tried once.
            if (i == 0 || i == globalBoard.Length - 1)
            {
                LeaderboardBoard.LeaderboardEntry entryData = globalBoard[i];
                if (entryData.scoreHistory != null && entryData.scoreHistory.Length > 2)
                {
                    bool duplicate = false;
                    //check if entry is already in rivalsList
                    for (int j = 0; j < rivalsList.Count; j++)
                    {
                        if (entryData.steamid == rivalsList[j].steamid)
                        {
                            duplicate = true;
                            break;
                        }
                    }

                    if (!duplicate)
                    {
                        LiveScoreboardRival rivalToAdd = new LiveScoreboardRival();
                        rivalToAdd.index = 0;
                        rivalToAdd.timedScores = entryData.scoreHistory;
                        rivalToAdd.name = entryData.name;
                        rivalToAdd.steamid = entryData.steamid;

                        rivalsList.Add(rivalToAdd);
                        global++;
                    }
                }
            }
        }
        
        //declare array out of list
        rivals = rivalsList.ToArray();
	}

    /// <summary>
    /// Preparation runs before gameplayHasStarted becomes true so the leaderboard request inside it
    /// is allowed to fire.
    /// </summary>
    private void OnGameplayStart()
    {
        rivalsInitializedForCurrentRide = false;
        StopAllCoroutines();
        PrepareRivalsForDisplay();
        gameplayHasStarted = true;
    }

    private void NewGhostDataReceivedDuringGameplay()
    {
        // Only retries while a ride is running and no cached data has yet been found for it.
        if (gameplayHasStarted && !rivalsInitializedForCurrentRide)
        {
            PrepareRivalsForDisplay();
        }
    }
    
    private void PrepareRivalsForDisplay()
    {
        // Emptied first so every early return below leaves no stale rivals from an earlier song.
        rivals = new LiveScoreboardRival[0];

        if (Game.Instance.settings.blockGameplayLiveScoreboards) return;
        if (!CharacterManager.Instance.useLiveRivalScoreboard) return;
        if (TutorialPopups.useTutorial) return;

        Song song = Music.Instance.GetCurrentSong();
        bool sendYoutubeTitlesAsZone = false;
        // When YouTube titles are blocked, the song path is used as both artist and song name,
        // e.g. a path starting "youtube:" fills both.
        if (LeaderboardContents.blockSendingYoutubeTitles && (song.Path != null && song.Path.ToLower().StartsWith("youtube:")))
        {
            sendYoutubeTitlesAsZone = true;
        }
        
        string artistName = string.Empty;
        if (song.artist != null)
        {
            artistName = !sendYoutubeTitlesAsZone ? song.artist.Name : song.Path;
        }

        string songName = string.Empty;
        if (song.Name != null)
        {
            songName = !sendYoutubeTitlesAsZone ? song.Name : song.Path;
        }

        // The lookup below hits only if SetScoreboardData stored boards under this mangled key
        // with ModeSelect.liveCode as mod source.
        string mangled = LeaderboardData.mangleName((int)song.durationMilliseconds, artistName + songName);
        string ghostRideDataHash = GetGhostRideDataHash(mangled, ModeSelect.liveCode);

        GhostRideData ghostRideData = new GhostRideData();
        if (cachedGhosts != null && cachedGhosts.ContainsKey(ghostRideDataHash))
        {
            ghostRideData = cachedGhosts[ghostRideDataHash];
            // GhostRideData is a struct, so the copy must be written back for the refreshed access
            // time to persist.
            ghostRideData.accessTime = SteamWorkshop.GetCurrentUnixTimestampSeconds();
            cachedGhosts[ghostRideDataHash] = ghostRideData;
            rivalsInitializedForCurrentRide = true;
        }

        if (!rivalsInitializedForCurrentRide)
        {
            if (!gameplayHasStarted) // this is to make sure it doesn't fire after the level has already started for some reason
            {
                LeaderboardContents.instance.leaderboardGet(songName, artistName, mangled, 
                                                            0, (int)song.durationMilliseconds, 0,
                                                            ModeSelect.liveCode, 11, null);
            }
            // Without cached data no rivals are built; a later SetScoreboardData call during the
            // ride retries through NewGhostDataReceivedDuringGameplay.
            return;
        }
        
        ReadyScoreboardData(ghostRideData.globalRides, ghostRideData.friendRides, ghostRideData.regionRides);

        // No boards produced an eligible rival, so neither the initial score push nor UpdateCO
        // runs.
        if (rivals == null || rivals.Length == 0) return;

        //ensure this is grabbed right before use
        if (myAvatar == null)
        {
            // Falls back to a direct lookup when the avatar hasn't yet arrived through
            // HandOverSteamUserData.
            SteamUserFriends.SteamUserdata? maybeSud = SteamUserFriends.instance.GetSteamUserdataFromSteamid(SteamUserFriends.instance.steamid);
            if (maybeSud.HasValue)
            {
                myAvatar = maybeSud.Value.avatar;
            }
        }

        // Each rival starts at its first time/score pair and gets the current name and avatar
        // where user data is available; otherwise the leaderboard name is kept.
        for (int i = 0; i < rivals.Length; i++)
        {
            //set the index to next rival
            rivals[i].index = 0;

            //get them their data so we can display their name and avatar
            SteamUserFriends.SteamUserdata? sud = SteamUserFriends.instance.GetSteamUserdataFromSteamid(rivals[i].steamid);
            if (sud.HasValue)
            {
                SteamUserFriends.SteamUserdata d = sud.Value;
                rivals[i].name = d.username;
                rivals[i].avatar = d.avatar;
            }
        }

        //call ScoreUpdate once before starting the update loop (because it isn't always in the perfect timing for usual score updates)
        OnScoreUpdated(Game.Instance.theScoreManager.GetScore(1));

        //we want to update the scores on our own
        //send to the scoreboard the scores as they should
        StartCoroutine(UpdateCO());
    }

	/// <summary>
	/// Runs until stopped by OnGameplayStart or OnEndCleanup; each tick pushes only rivals whose
	/// displayed score changed.
	/// </summary>
	IEnumerator UpdateCO()
    {
        hasUpdatedOnce = false;
        // One-second delay before the first poll, then quarter-second ticks.
        yield return new WaitForSeconds(1f);

		for (;;)
        {
            yield return new WaitForSeconds(0.25f);
            // Using continue instead of exiting keeps the loop alive so updates resume once the
            // conditions clear.
            if (Game.Instance.settings.blockGameplayLiveScoreboards) continue;
            if (!CharacterManager.Instance.useLiveRivalScoreboard) continue;
            if (rivals == null) continue;
            if (TutorialPopups.useTutorial) continue;
            if (!Game.Instance.gameIsRunning) continue;

            LiveScoreboard lsb = LiveScoreboard.instance;
            if (lsb != null)
            {
                if (rivals.Length == 0) continue;
                
                // On the first live tick every rival row is created at zero; the local player's
                // own history shows as "Personal Best" without an avatar.
                if (!hasUpdatedOnce)
                {
                    for (int i = 0; i < rivals.Length; i++)
                    {
                        //this is a little hacky, implementation below to init
                        //the scoreboard on the first frame
                        Texture2D avatar = rivals[i].avatar;
                        string name = rivals[i].name;

                        bool personalBest = false;
                        if (rivals[i].steamid == SteamUserFriends.instance.steamid)
                        {
                            avatar = null;
                            name = "Personal Best";
                            personalBest = true;
                        }
                        lsb.SetScoreRivals(rivals[i].steamid.ToString(), 0, "0", name, personalBest, avatar);
                    }

                    hasUpdatedOnce = true;
                }

                // Clamped to zero so a negative song position before playback matches nothing past
                // the first pair.
                float time = Mathf.Max(0, SongSync.Playhead.songPos);
                for (int i = 0; i < rivals.Length; i++)
                {
                    //increment an index that keeps track of where we are in the timedScores array
                    int newIndex = rivals[i].index;
                    // timedScores holds [time, score, time, score, ...]; this scans later even
                    // indices whose time has passed, e.g. {0,0, 5,100, 10,250} at time 7 moves
                    // index 0 to 2 and shows 100.
                    for (int j = rivals[i].index + 2; j < rivals[i].timedScores.Length && rivals[i].timedScores[j] <= time; j += 2)
                    {
                        newIndex = j;
                    }

                    //if index has changed, update scoreboard
                    if (newIndex != rivals[i].index)
                    {
                        rivals[i].index = newIndex;
                        // The score sits right after its time, at index + 1.
                        uint newScore = (uint)rivals[i].timedScores[rivals[i].index + 1];

                        Texture2D avatar = rivals[i].avatar;
                        string name = rivals[i].name;

                        bool personalBest = false;
                        if (rivals[i].steamid == SteamUserFriends.instance.steamid)
                        {
                            avatar = null;
                            name = "Personal Best";
                            personalBest = true;
                        }
                        // Rival rows are keyed by steamid text, matching the initial zero rows
                        // sent above.
                        lsb.SetScoreRivals(rivals[i].steamid.ToString(), newScore, newScore > 0 ? newScore.ToString("#,#") : "0", name, personalBest, avatar);
                    }
                }
            }
        }
	}


	/// <summary>
	/// One replayed rival: its recorded history, display name and avatar, and its playback
	/// position.
	/// </summary>
	private struct LiveScoreboardRival
	{
        public float[] timedScores;
		public string name;
		/// <summary>
		/// Even position in timedScores of the last pair sent to the scoreboard.
		/// </summary>
		public int index;
		public ulong steamid;
		public Texture2D avatar;
	}
}
