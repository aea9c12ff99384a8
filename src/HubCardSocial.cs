/*
 * Runs the social hub card. Leaderboard tab clicks clear the dethrone list. The dethrones tab, or
 * OnEnable when no leaderboard tab is active, starts the BuildList coroutine. BuildList waits for
 * SocialContent, merges dethrones and challenges newest first, refreshes YouTube song metadata and
 * creates one row per entry with art, text, buttons and rival info. Rows whose rival Steam data is
 * not yet known are kept in sudReceivers and updated when the HandOverSteamUserData message
 * arrives. Load buttons index into entries and YouTube buttons index into
 * dethronesAndChallengesShown, both through the button's steamid field.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class HubCardSocial : MonoBehaviour {
    public UIListItem dethroneListItem;
	public Leaderboard leaderboard;
	public UIScrollList challengesUIList;
    public UIScrollList dethronesUIList;

    public UIGamepadCompass tabCompass;

    /// <summary>
    /// Raised by LoadConfigurationForPlay only while it sets the song and mode, and lowered right
    /// after.
    /// </summary>
    public static bool loadingDethroneChallengSettings;

	/// <summary>
	/// Rows still waiting for a rival's Steam name and avatar, keyed by rival steam id. BuildList
	/// creates it on first need and OnHandOverSteamUserData reads it. It is not emptied in this
	/// code, so a later handover for the same id updates those rows again.
	/// </summary>
	private Dictionary<ulong, List<Socialboard.SUDReceiver>> sudReceivers = null;

    /// <summary>
    /// Play data for each row that has a load button, in row order; a load button's steamid is its
    /// index here.
    /// </summary>
    private List<RowData> entries;
    /// <summary>
    /// Static, so one built list counts for every instance; BuildList returns at once while it is
    /// true, and only ClearDethronesTab and OnEnable reset it.
    /// </summary>
    private static bool hasBuiltList = false;

    /// <summary>
    /// Filtered, sorted entries in display order; a YouTube button's steamid is its index here.
    /// </summary>
    List<SocialContent.SocialboardEntry> dethronesAndChallengesShown;

    /// <summary>
    /// Handle of the running BuildList, kept so it can be stopped before a rebuild.
    /// </summary>
    private Coroutine buildListCO;


    /// <summary>
    /// Stopping the coroutine and resetting the flag together lets the next BuildList start from an
    /// empty list. Otherwise it would return early or add rows to a half-built list.
    /// </summary>
    void ClearDethronesTab() {
        if (buildListCO != null)
            StopCoroutine(buildListCO);
        hasBuiltList = false;
        dethronesUIList.gameObject.SetActive(false);
        challengesUIList.gameObject.SetActive(false);

        dethronesUIList.ClearList(false);
    }

    /// <summary>
    /// Only logs; no tab state changes.
    /// </summary>
    public void ClickedSocialSuperTab() {
        Debug.Log("Go to social super tab");
    }


    public void ClickedScoreboardSuperTab() {
        Debug.Log("Go to scoreboard super tab");
    }



    //Click leaderboard sub tab
    public void ClickedLeaderboardGlobalTab() {
        Debug.Log("clicked leaderboard global tab");
        // Each leaderboard tab clears the dethrones list, so coming back to the social tab
        // rebuilds it.
        leaderboard.SetGlobalTab();
        ClearDethronesTab();
    }
    public void ClickedLeaderboardFriendTab() {
        leaderboard.SetFriendTab();
        ClearDethronesTab();
    }
    public void ClickedLeaderboardRegionTab() {
        leaderboard.SetRegionTab();
        ClearDethronesTab();
    }



    //Click social sub tab    
    public void ClickedDethronesTab() {
        // Acts only when coming from a leaderboard tab; a click while already on a social tab does
        // nothing.
        if (Leaderboard.currentTab != Leaderboard.tab.none) {
            leaderboard.SetTabNone();
            dethronesUIList.gameObject.SetActive(true);
            challengesUIList.gameObject.SetActive(false);
            SocialContent.instance.ReFetchIfNeeded();
            buildListCO = StartCoroutine(BuildList());
        }
    }
    public void ClickedChallengesTab() {
        // Only switches visibility; no rows are created here.
        leaderboard.SetTabNone();
        challengesUIList.gameObject.SetActive(true);
        dethronesUIList.gameObject.SetActive(false);
    }


    void OnEnable() {
        //reaquire steamworks usernames and avatars to compensate for the time lost while our scene was not in existence
        Messenger<ulong, SteamUserFriends.SteamUserdata>.AddListener("HandOverSteamUserData", OnHandOverSteamUserData);

        // With no leaderboard tab active, the social list is showing, so it is rebuilt from
        // scratch after any earlier build is stopped.
        if (Leaderboard.currentTab == Leaderboard.tab.none) {
            if (buildListCO != null)
                StopCoroutine(buildListCO);
            hasBuiltList = false;
            dethronesUIList.ClearList(false);
            dethronesUIList.gameObject.SetActive(true);
            buildListCO = StartCoroutine(BuildList());
        }
    }

    /// <summary>
    /// Pairs with the AddListener in OnEnable.
    /// </summary>
    void OnDisable() {
        Messenger<ulong, SteamUserFriends.SteamUserdata>.RemoveListener("HandOverSteamUserData", OnHandOverSteamUserData);
    }

    /// <summary>
    /// Writes a rival's avatar and an alert line onto a row. rivalAlertType 0 to 3 picks the
    /// wording, and any other value leaves only a space and the timestamp. For example, type 1
    /// gives "&lt;username&gt; beat you! &lt;timestamp&gt;".
    /// </summary>
    void ApplySUD(GameObject go, SteamUserFriends.SteamUserdata sud, string timeStamp, int rivalAlertType = 0) {
        //ensure the action has taken place
        bool prev1 = go.activeSelf;
        // The row and both lists are forced active for the lookup and broadcast, and each saved
        // flag is restored at the end, so the visible state is unchanged.
        go.SetActive(true);
        bool prev2 = dethronesUIList.gameObject.activeSelf;
        dethronesUIList.gameObject.SetActive(true);
        bool prev3 = challengesUIList.gameObject.activeSelf;
        challengesUIList.gameObject.SetActive(true);

        GameObject avatarGO = go.FindInChildren("Avatar");
        if (avatarGO == null) {
            Debug.LogError("WTF");
        } else {
            // The avatar can be null (see the temporary data in BuildList), which leaves the
            // material without a main texture until real data arrives.
            avatarGO.GetComponent<Renderer>().material.mainTexture = sud.avatar;
        }

        string msg = "";
        switch (rivalAlertType) {
            case 0: msg = sud.username + " dethroned you!"; break;
            case 1: msg = sud.username + " beat you!"; break;
            case 2: msg = sud.username + " challenged you!"; break;
            case 3: msg = sud.username + " region-dethroned you!"; break;
        }

        msg = msg + " " + timeStamp;

        go.BroadcastMessage("SetText3", msg, SendMessageOptions.DontRequireReceiver);

        //revert us back to previous state
        go.SetActive(prev1);
        dethronesUIList.gameObject.SetActive(prev2);
        challengesUIList.gameObject.SetActive(prev3);
    }


    void OnHandOverSteamUserData(ulong steamid, SteamUserFriends.SteamUserdata sud) {
        //if we have no user summaries to apply, abort!
        if (sudReceivers == null)
            return;

        //handover the goods
        foreach (var kvp in sudReceivers) {
            // Every key is scanned, but only the matching rival id is applied.
            if (kvp.Key != steamid)
                continue;
            if (kvp.Value == null)
                continue;
			foreach (var receiver in kvp.Value) {
                ApplySUD (receiver.go, sud, receiver.timestamp, receiver.rivalAlertType);
			}
        }
    }


    /// <summary>
    /// Play data for one row: the mod folder, the song and the mod's workshop id, used by
    /// EntryButtonClicked.
    /// </summary>
    struct RowData {
        public System.IO.DirectoryInfo modDir;
        public Song song;
        public ulong mod_workshopid;
        public RowData(System.IO.DirectoryInfo md, Song s, ulong mw) {
            modDir = md;
            song = s;
            mod_workshopid = mw;
        }
    };

    /// <summary>
    /// Loads the configuration so that we are ready to play a song. Returns livecode to set once song is downloaded. Null return means that configuration was unsuccessful.
    /// </summary>
    string LoadConfigurationForPlay(RowData entry) {
        // Null is returned when the loader is busy or the row has no song, and the caller treats
        // that as not ready.
        string livecode = null;
        if (SongLoader.busy)
            return livecode;

        Song song = null;
        if (entry.song != null) {
            loadingDethroneChallengSettings = true;
            // A song with a specialPath is used as is; otherwise it is looked up again by Path. If
            // that lookup fails, the current song stays unchanged, but the mode is still set.
            song = (!string.IsNullOrEmpty(entry.song.specialPath)) ? entry.song : SongBrowser_FileSystem.GetSong(entry.song.Path);
            if (song != null) {
                Music.Instance.SetCurrentSong(song, false);
            }
			// A workshop id above zero marks the mode as coming from the workshop.
			ModeSelect.SetModeScript(new ModeSelect.Mode(entry.modDir, (entry.mod_workshopid > 0)), true); 
			livecode = ModeSelect.liveCode;
			loadingDethroneChallengSettings = false;
        }

        return livecode;
    }

	public void YoutubeButtonSelectedDelegate(IUIObject obj) {
		if (obj is UIButton) {
			// steamid holds the row's index into dethronesAndChallengesShown, set in BuildList.
			Song song = dethronesAndChallengesShown[(int)((UIButton)obj).steamid].song;
			string link = song.Link;
			if (!string.IsNullOrEmpty (link)) {
				SteamUserFriends.instance.BrowseTo (link);
			}
		}
	}
		
    public void EntryButtonClicked(IUIObject obj) {
        Debug.Log("dethrone clicked");
        if (!(obj is UIButton))
            return;
		// steamid holds rowNum from BuildList. rowNum counts only rows that got a load button, so
		// it indexes entries rather than the displayed list.
		int index = (int)((UIButton)obj).steamid;
		var entry = entries[index];
		bool goodToGo = false;
		if (entry.modDir != null && entry.song != null) {
			// A null or empty live code counts as failure.
			goodToGo = (!string.IsNullOrEmpty(LoadConfigurationForPlay(entry)));
		}

		if (!goodToGo) {
			Debug.Log ("mod not installed. workshopid is " + entry.mod_workshopid);
			// With a workshop id of zero, a failed load does nothing further.
			if (entry.mod_workshopid != 0) {
				SteamWorkshop.instance.OpenWorkshopToContent (entry.mod_workshopid);
				return;
			}
		}
    }

    IEnumerator BuildList() {
        // The flag is set only at the end, so a build that is still running does not block a
        // second one here.
        if (hasBuiltList)
            yield break;

        entries = new List<RowData>();

        // Waits frame by frame until SocialContent is ready or has parsed at least zero rows;
        // either condition ends the wait.
        while (!SocialContent.instance.ready && SocialContent.instance.numSocialRowsParsed < 0)
            yield return new WaitForEndOfFrame();

        List<SocialContent.SocialboardEntry> combinedList = null;
        int rowNum = 0;
        bool isDethrones = true;
        // The loop runs once, so isDethrones is true for its only pass and the email entry row is
        // added a single time.
        for(int pass = 0; pass<1; pass++) {
			var dethronesBoard = SocialContent.instance.socialBoards["dethrones"];
			var dethronesList = dethronesUIList;
			var challengesBoard = SocialContent.instance.socialBoards["challenges"];


			combinedList = new List<SocialContent.SocialboardEntry> ();
			foreach (var board in dethronesBoard) {
				combinedList.Add (board);
			}
			foreach (var board in challengesBoard) {
				combinedList.Add (board);
			}
			combinedList.Sort (
				delegate(SocialContent.SocialboardEntry sbe1, SocialContent.SocialboardEntry sbe2) {
					// Newest first
					return sbe2.rivaldatetime.CompareTo (sbe1.rivaldatetime);
				}
			);

            if (isDethrones)
            {
                // This row is created before the entry rows, so it sits at the top of the list.
                dethronesList.CreateItem(UnityEngine.Resources.Load("EmailTextEntry") as GameObject);
            }


			dethronesAndChallengesShown = new List<SocialContent.SocialboardEntry> ();

			// NOTE: we're currently filtering out all dethrones set on ShieldVR outside the editor.
			foreach (var i in combinedList) {
				// Matching is case-insensitive; for example, a mod named "ShieldVR_Pro" is hidden
				// in a build but kept in the editor.
				var loweredModName = i.modName.ToLower ();
				var doesNotContainShieldVR = true;
				if ( loweredModName.Contains ("shieldvr")){
					doesNotContainShieldVR = false;
				}
				if (doesNotContainShieldVR || Application.isEditor) { 
					dethronesAndChallengesShown.Add (i); 
				}
			}

			// Song paths like "youtube:abc" carry the video id after the prefix, here "abc"; the
			// prefix test ignores case.
			string youtubePrefix = "youtube:";

			var youtubeSongIDsToFetch = new List<string> ();

			// Parallel to dethronesAndChallengesShown; a null slot means the song is not a YouTube
			// song.
			var allSongYoutubeIDs = new string[dethronesAndChallengesShown.Count];
			for (int i = 0; i < dethronesAndChallengesShown.Count; i++) {
				Song song = dethronesAndChallengesShown [i].song;
				bool isYTSong = false;
				if (song != null && !string.IsNullOrEmpty (song.Path)) {
					isYTSong = song.Path.ToLower ().StartsWith (youtubePrefix);
				}
				if (isYTSong) {
					var ytid = song.Path.Substring (youtubePrefix.Length);
					// Only ids without fresh metadata are queried.
					if (!SocialContent.freshYoutubeMetadataSongs.ContainsKey (ytid)) {
						// Fetch
						youtubeSongIDsToFetch.Add (ytid);
					}
					allSongYoutubeIDs [i] = ytid;
				}

			}
			if (youtubeSongIDsToFetch.Count > 0) {
				Debug.Log ("Dethrones tab getting update metadata for youtube songs. Query count:" + youtubeSongIDsToFetch.Count);
				// Waits for the fetch before rows are built, so the rows can use the fresh song
				// data.
				yield return StartCoroutine (SocialContent.instance.GetYoutubeSongsCO (youtubeSongIDsToFetch.ToArray ()));
				Debug.Log ("Dethrones tab getting update metadata for youtube songs. Return count:" + SocialContent.instance.retGetYoutubeSongsCO.Length);

				// A mismatch is only logged; entries whose id is still missing keep their old song
				// below.
				if (youtubeSongIDsToFetch.Count != SocialContent.instance.retGetYoutubeSongsCO.Length) {
					Debug.Log ("Dethrones tab error getting fresh metadata from youtube. count mismatch.");
				}

			}


			var dethronesAndChallengesSongs = new List<Song> ();
			for (int i = 0; i < dethronesAndChallengesShown.Count; i++) {
				// Blindly apply to the songs. 
				if (!string.IsNullOrEmpty (allSongYoutubeIDs [i])) {
					if (SocialContent.freshYoutubeMetadataSongs.ContainsKey (allSongYoutubeIDs [i])) {
						// The entry is copied out, changed and written back, which keeps the
						// change even if the entry type is a value type.
						var dethronesAndChallengesShownSongEntry = dethronesAndChallengesShown [i];
						dethronesAndChallengesShownSongEntry.song = SocialContent.freshYoutubeMetadataSongs [allSongYoutubeIDs [i]];
						dethronesAndChallengesShown [i] = dethronesAndChallengesShownSongEntry;
						dethronesAndChallengesSongs.Add (dethronesAndChallengesShown[i].song);
					}
				} else {
					dethronesAndChallengesSongs.Add (dethronesAndChallengesShown [i].song);
				}
			}

			for (int i = 0; i < dethronesAndChallengesShown.Count; i++) {
				var entry = dethronesAndChallengesShown [i];

				//"DethroneListItem" / HubRow Class 
				UIListItem dli = (UIListItem)dethronesList.CreateItem (dethroneListItem.gameObject);

				//texture
				GameObject songTexture = dli.gameObject.FindInChildren ("SongGraphic");
				GameObject modeTexture = dli.gameObject.FindInChildren ("ModeGraphic");

				//our text
				Song song = entry.song;
				string msg = "SONG: ";
				// Without a song, the row shows the entry's title and gets no song art.
				if (song == null) {
					msg += entry.title;
				} else {
					//set texture
					if (!string.IsNullOrEmpty (song.pictureUrl)) {
						// A picture URL loads art asynchronously and sets the frame's left banner
						// ratios. Otherwise local art is tried, big album art first and then
						// cached art, and the graphic is left as is if both are missing.
						SongSelector_SongPane.SetMaterialTextureFromURL_Async (song.pictureUrl, songTexture.GetComponent<Renderer> ().material, this);
                        UIFrameCoach frameCoach = dli.gameObject.GetComponentInChildren<UIFrameCoach>();
                        frameCoach.leftBannerSquareRatios = new float[] { 2, 2 };
                        frameCoach.RescaleImages();
                    } else {
						//without a trump texture = small albumart
						Texture2D songTex = ASDatabase.instance.GetBigAlbumArt (song.localDatabaseImageHash, song.Path);
						if (songTex == null)
							songTex = ASDatabase.instance.GetCachedArt (song.localDatabaseImageHash, false);
						if (songTex != null) {
							songTexture.GetComponent<Renderer> ().material.mainTexture = songTex;
						}
					}
					msg += song.Name;
				}
				//message the text
				dli.gameObject.BroadcastMessage ("SetText2", msg);

				//Label Buttons
				GameObject youtubeButton = dli.gameObject.FindInChildren ("youtubeButton");
				// The YouTube button stays only when the link contains "youtube" in any case; its
				// steamid is the display index i.
				if (song != null && !string.IsNullOrEmpty (song.Link) && song.Link.ToLower ().Contains ("youtube")) {
					var yButton = youtubeButton.GetComponent<UIButton> ();
					yButton.steamid = (ulong)i;
					yButton.AddValueChangedDelegate (YoutubeButtonSelectedDelegate);
				} else {
					youtubeButton.SetActive (false);
				}


				//in the list item, find the button
				UIButton loadBTN = null;
				foreach (var button in dli.gameObject.GetComponentsInChildren<UIButton>()) {
					// The load button is the first UIButton that is neither a UIListItem nor the
					// YouTube button.
					if (button as UIListItem == null && button.gameObject.name != "youtubeButton") {
						loadBTN = button;
						break;
					}
				}
				System.IO.DirectoryInfo modDir = null;

				// this is how to access the UIList Button 
				if (loadBTN != null) {
					loadBTN.AddValueChangedDelegate (EntryButtonClicked);
					// Stores rowNum, not i, because rows without a load button add nothing to
					// entries.
					loadBTN.steamid = (uint)rowNum;

                    /* look up mod */


                    string imgPath = (entry.modcreatorsteamid == 0) ? "/" + entry.modName : "/" + entry.modcreatorsteamid.ToString() + "/" + entry.modName;

					// The mod path is "/<name>" when the creator id is 0, else
					// "/<creator>/<name>". For example, creator 42 and mod "m" give "/42/m" and
					// the script path "/42/m/m.lua".
					string scriptPath = imgPath + @"/" + entry.modName + ".lua";
					if (System.IO.File.Exists (scriptPath)) {
						System.IO.File.ReadAllText (scriptPath);
					}

					// The mod folder is resolved from the relative path and stored with the song
					// for EntryButtonClicked.
					modDir = new System.IO.DirectoryInfo(ModeSelect.GetFullModPath(imgPath));

					entries.Add(new RowData(modDir, song, entry.workshopid));
					rowNum++;
				} else {
					Debug.LogError("HubCardSocial - button not found");
				} 

				//mode graphic
				if (modDir != null) {
					ModeSelect.Mode mode = new ModeSelect.Mode ();
					mode.dir = modDir;
					modeTexture.GetComponent<Renderer> ().material.mainTexture = ModeSelect.GetModeTexture2D (mode);
				}

				//get steamworks user summary when we need it
				SteamUserFriends.SteamUserdata? sud = SteamUserFriends.instance.GetSteamUserdataFromSteamid(entry.rivalsteamid);

				// Known Steam data is applied at once. Otherwise the rival name is shown now, and
				// the row is queued under the rival id so OnHandOverSteamUserData can fill in the
				// avatar later.
				if (sud != null) {
					ApplySUD (dli.gameObject, sud.Value, entry.rivaldatetime.ToString(), entry.rivalAlertType);
				} else {
					//temp sud with usename only until the steamworks avatar becomes avail
					SteamUserFriends.SteamUserdata tsud = new SteamUserFriends.SteamUserdata ();
					tsud.username = entry.rivalName;
					tsud.avatar = null;
					ApplySUD (dli.gameObject, tsud, entry.rivaldatetime.ToString(), entry.rivalAlertType);

					if (sudReceivers == null) {
						sudReceivers = new Dictionary<ulong, List<Socialboard.SUDReceiver>> ();
					}
					if (sudReceivers.ContainsKey (entry.rivalsteamid)) {
						sudReceivers [entry.rivalsteamid].Add (new Socialboard.SUDReceiver{ go = dli.gameObject, timestamp = entry.rivaldatetime.ToString(), rivalAlertType = entry.rivalAlertType});
					} else {
						var li = new List<Socialboard.SUDReceiver> ();
						li.Add (new Socialboard.SUDReceiver { go = dli.gameObject, timestamp = entry.rivaldatetime.ToString(), rivalAlertType = entry.rivalAlertType });
						sudReceivers [entry.rivalsteamid] = li;
					}
				}



			}

			// Resets the row counters after the pass.
			rowNum = 0;
			isDethrones = false;
        };

       

        // Set only after every row is built, so a build stopped midway leaves it false.
        hasBuiltList = true;
    }


}
