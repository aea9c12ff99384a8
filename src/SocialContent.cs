/*
 * Fetches song boards from the server at AS2.Globals.BaseUrl, turns each XML board into
 * SocialboardEntry rows carrying Song objects, fills in YouTube titles and thumbnails through the
 * oEmbed endpoint, and adds a board of sample songs found on disk. Start runs GetSocialboards, and
 * ReFetchIfNeeded runs it again later. GetSocialboards waits on SteamUserFriends login state,
 * posts a form and hands the reply to ParseXMLSocialCO. ParseXMLSocialCO calls GetYoutubeSongsCO
 * once per board and then builds the deduplicated popular list. Results are kept in socialBoards,
 * popularSongsNoRepeats and the static YouTube cache, and ready is raised once a fetch has
 * finished.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SocialContent : MonoBehaviour
{
	/// <summary>
	/// Set in Awake, so the component whose Awake ran last is the one other code reaches.
	/// </summary>
	public static SocialContent instance = null;

	/// <summary>
	/// Cleared by ReFetchIfNeeded before a new fetch starts. GetSocialboards raises it after a
	/// successful parse and again at its very end, so it also ends up true after a failed request.
	/// </summary>
	public bool ready = false;
	/// <summary>
	/// -1 while a fetch is in progress or if the form could not be built, and 0 after a request
	/// error. Otherwise it is bumped once for each XML row read, counting from the -1, so ten rows
	/// leave it at 9.
	/// </summary>
	public int numSocialRowsParsed = -1;

	/// <summary>
	/// Keyed by the names added in Awake. The parser and every getter index this dictionary
	/// directly, so renaming a key here without changing those lookups throws KeyNotFoundException.
	/// </summary>
	public Dictionary<string, List<SocialboardEntry>> socialBoards;

	/// <summary>
	/// Rebuilt at the end of each parse from the popularSongs board: unique by song name and
	/// limited to the row cap.
	/// </summary>
	private List<Song> popularSongsNoRepeats;

	/// <summary>
	/// Time.realtimeSinceStartup of the last fetch whose request succeeded. A failed request leaves
	/// the older value in place.
	/// </summary>
	private float lastFetchTime = 0f;

	/// <summary>
	/// Mod code read at the start of each fetch, compared by ReFetchIfNeeded to spot a mode change.
	/// </summary>
	private string lastFetchModeSource = string.Empty;

	/// <summary>
	/// Maps a YouTube video id to a Song built from oEmbed data. Only GetYoutubeSongsCO fills it,
	/// nothing here clears it, and being static it outlives scene changes and repeated fetches.
	/// </summary>
	public static Dictionary<string, Song> freshYoutubeMetadataSongs = new Dictionary<string, Song>();
	/// <summary>
	/// Only has effect when Application.isEditor is true.
	/// </summary>
	public static bool blockYoutubeAccessForTesting = false;

	public void Awake()
	{
		instance = this;
		// Keeps the game object alive across scene loads, so the boards and the fetch coroutine
		// survive scene changes.
		DontDestroyOnLoad(this);
		socialBoards = new Dictionary<string, List<SocialboardEntry>>();
		socialBoards.Add("popular", new List<SocialboardEntry>());
		socialBoards.Add("popularMyMode", new List<SocialboardEntry>());
		socialBoards.Add("dethrones", new List<SocialboardEntry>());
		socialBoards.Add("challenges", new List<SocialboardEntry>());
		socialBoards.Add("songoftheday", new List<SocialboardEntry>());
		socialBoards.Add("popularSongs", new List<SocialboardEntry>());
		socialBoards.Add ("popularSongsOtherGame", new List<SocialboardEntry> ());
		socialBoards.Add("popularMyFriends", new List<SocialboardEntry>());
		socialBoards.Add("songofthedayhistory", new List<SocialboardEntry>());
		socialBoards.Add ("samplesongs", new List<SocialboardEntry> ());
	}

	private void Start()
	{
		StartCoroutine(GetSocialboards());
	}

	/// <summary>
	/// Valid for 0 up to GetNumPopularSongs() - 1. An index at or past the count, or a call before
	/// the first parse, returns null.
	/// </summary>
	public Song GetPopularSong(int index)
	{
		if (popularSongsNoRepeats != null && index < popularSongsNoRepeats.Count)
		{
			return popularSongsNoRepeats[index];
		}
		return null;
	}

	public int GetNumPopularSongs()
	{
		if (popularSongsNoRepeats != null)
		{
			return popularSongsNoRepeats.Count;
		}
		return 0;
	}

	public int GetNumFriendPopularSongs()
	{
		List<SocialboardEntry> sbe = socialBoards["popularMyFriends"];
		if(sbe != null)
		{
			return sbe.Count;
		}
		return 0;
	}

	public int GetNumOtherGamePopularSongs()
	{
		List<SocialboardEntry> sbe = socialBoards["popularSongsOtherGame"];
		if(sbe != null)
		{
			return sbe.Count;
		}
		return 0;
	}

	/// <summary>
	/// Does nothing while a fetch is running (ready false). Example: last successful fetch at 100 s
	/// and the same mod code, a call at 125 s does nothing, while a call at 131 s starts a new
	/// fetch.
	/// </summary>
	public void ReFetchIfNeeded()
	{
		if (ready)
		{
			string currentModCode = ModeSelect.ReadModCode();
			if ((Time.realtimeSinceStartup - lastFetchTime) > 30f || currentModCode != lastFetchModeSource)
			{
				ready = false;
				StartCoroutine(GetSocialboards());
			}
		}
	}

	/// <summary>
	/// Clears and refills the boards from the server reply, swaps in fresh YouTube metadata, then
	/// builds popularSongsNoRepeats. numRowsMax caps how many rows per board become entries, while
	/// at most 49 rows per board are read at all.
	/// </summary>
	private IEnumerator ParseXMLSocialCO(string xmlString, int numRowsMax = 99)
	{
		// In the editor, and only when a local debug folder exists, the raw reply is written to a
		// file and logged.
		if (Application.isEditor && Directory.Exists("c:/crap"))
		{
			File.WriteAllText("c:/crap/socialcontent.xml", xmlString);
			Debug.Log("Parsing Social XML: " + xmlString);
		}
		XmlDocument xDoc = new XmlDocument();
		bool loadXmlOk = true;
		try
		{
			xDoc.LoadXml(xmlString);
		}
		catch (Exception e2)
		{
			Debug.Log("Error parsing login XMl:" + e2);
			loadXmlOk = false;
		}
		// When loading fails the boards are not cleared, so the popular list built further down
		// comes from the previous fetch's rows.
		if (loadXmlOk)
		{
			try
			{
				XmlNodeList nodeList = xDoc.GetElementsByTagName("socialboard");

				// Every board is emptied before any is refilled. A board that is absent from the
				// reply, or that is not reached because an exception stops the loop, stays empty.
				foreach (List<SocialboardEntry> se in socialBoards.Values)
				{
					se.Clear();
				}

				IEnumerator ienum = nodeList.GetEnumerator();
				while (ienum.MoveNext())
				{
					XmlNode node = (XmlNode)ienum.Current;

					bool modsData = false;
					bool challengeData = false;
					bool needToCheckYoutubeURLs = true;
					bool hasSongData = false;
					List<string> thisBoardDedupeFilter = new List<string>();

					// A board name not matched below is written into the popular board.
					string dataSourceKind = node.Attributes["name"].Value;
					List<SocialboardEntry> currentSocialBoard = null;
					switch(dataSourceKind)
					{
					case "popularMyMode":
						currentSocialBoard = socialBoards["popularMyMode"];
						modsData = true;
						needToCheckYoutubeURLs = false;
						break;
					case "dethrones":
						currentSocialBoard = socialBoards["dethrones"];
						break;
					case "challenges":
						currentSocialBoard = socialBoards["challenges"];
						challengeData = true;
						break;
					case "songoftheday":
						currentSocialBoard = socialBoards["songoftheday"];
						break;
					case "popularSongs":
						currentSocialBoard = socialBoards["popularSongs"];
						break;
					case "popularSongsShield":
						currentSocialBoard = socialBoards["popularSongsOtherGame"];
						break;
					case "friendsPopularSongs":
						currentSocialBoard = socialBoards["popularMyFriends"];
						hasSongData = true;
						break;
					case "songofthedayhistory":
						currentSocialBoard = socialBoards["songofthedayhistory"];
						break;
					default:
						currentSocialBoard = socialBoards["popular"];
						break;
					}

					if(needToCheckYoutubeURLs)
					{
						XmlNodeList dataList = node.ChildNodes;

						int numParsedThisBoard = 0;
						for (int xmlRecIdx = 0; xmlRecIdx < Mathf.Min(49, dataList.Count); ++xmlRecIdx)
						{
							var xmlNode = dataList[xmlRecIdx];
							SocialboardEntry se = new SocialboardEntry();
							// title, artist, length, linkURL, streamURL and imageURL are read
							// without a null check. A row missing one throws, and the catch
							// further down then abandons this board and every later one.
							se.title = SoundCloud.undoUnicodeEscapes(xmlNode.Attributes["title"].Value);
							se.artist = SoundCloud.undoUnicodeEscapes(xmlNode.Attributes["artist"].Value);
							se.realArtist = xmlNode.Attributes["realArtist"] == null ? "" : SoundCloud.undoUnicodeEscapes(xmlNode.Attributes["realArtist"].Value);
							se.realTitle = xmlNode.Attributes["realTitle"] == null ? "" : SoundCloud.undoUnicodeEscapes(xmlNode.Attributes["realTitle"].Value);
							// length is treated as milliseconds: "215000" gives DurationSeconds
							// 215. If parsing fails, TryParse leaves 0.
							uint.TryParse(xmlNode.Attributes["length"].Value, out se.duration);
							se.linkURL = xmlNode.Attributes["linkURL"].Value;
							se.streamURL = xmlNode.Attributes["streamURL"].Value;
							se.imageURL = xmlNode.Attributes["imageURL"].Value;

							// The mod id fields are read only when modename is present. Failed
							// numeric parses leave 0.
							XmlAttribute xmlModName = xmlNode.Attributes["modename"];
							if(xmlModName != null)
							{
								se.modName = xmlModName.Value;
								ulong.TryParse(xmlNode.Attributes["modeid"].Value, out se.modeid);
								ulong.TryParse(xmlNode.Attributes["creatorsteamid64"].Value, out se.modcreatorsteamid);
								ulong.TryParse(xmlNode.Attributes["workshopid"].Value, out se.workshopid);
							}
							if(modsData == true)
							{
								se.modName = ModeSelect.GetCurrentMode().dir.Name;
								if(ModeSelect.selectedModeScript.modderID != null)
								{
									se.modcreatorsteamid = (UInt64)ModeSelect.selectedModeScript.modderID;
								}
								if(ModeSelect.selectedModeScript.workshopID != null)
								{
									se.workshopid = (UInt64)ModeSelect.selectedModeScript.workshopID;
								}
								se.modSource = ModeSelect.ReadModCode();
							}

							XmlAttribute xmlRivalName = xmlNode.Attributes["rivalName"];
							if(xmlRivalName != null)
							{
								se.rivalName = xmlRivalName.Value;
								ulong.TryParse(xmlNode.Attributes["rivalSteamID"].Value, out se.rivalsteamid);
								// An unparsable date leaves DateTime.MinValue.
								DateTime.TryParse(xmlNode.Attributes["rivalDateTime"].Value, out se.rivaldatetime);
								XmlAttribute xmlRivalAlertType = xmlNode.Attributes["rivalAlertType"];
								if(xmlRivalAlertType != null)
								{
									int.TryParse(xmlRivalAlertType.Value, out se.rivalAlertType);
								}
								// Entries on the challenges board get alert type 2 whatever the
								// rivalAlertType attribute said.
								if (challengeData == true)
								{
									se.rivalAlertType = 2;
								}
								XmlAttribute xmlCommentsAttr = xmlNode.Attributes["rivalComment"];
								if(xmlCommentsAttr != null)
								{
									se.rivalcomment = xmlCommentsAttr.Value;
								}
							}

							bool xdbEligible = false;
							// Rows past numRowsMax are still counted below but never become
							// entries.
							if(numParsedThisBoard < numRowsMax)
							{
								Song song;
								// A row with a stream URL gets a Song built from its own
								// attributes. A row without one is looked up in the local database
								// by title, artist and length in seconds, and may end up with a
								// null song.
								if (! string.IsNullOrEmpty(se.streamURL))
								{
									song = new Song();
									song.durationMilliseconds = se.duration;
									song.DurationSeconds = (float)song.durationMilliseconds / 1000f;
									song.specialDuration = song.DurationSeconds;
									song.artist = new Artist ();
									song.artist.Name = se.artist;
									song.Link = se.linkURL;
									song.Name = se.title;
									song.pictureUrl = se.imageURL;
									song.specialPath = se.streamURL;
									// When realArtist is present, the real names are shown and the
									// thumbnail and watch links are built from the id left after
									// removing the "youtube:" prefix. The duration gets the same
									// values GetYoutubeSongsCO uses for its songs.
									if (! string.IsNullOrEmpty(se.realArtist))
									{
										song.doYoutubeFetching = false;
										song.artist.Name = se.realArtist;
										song.Name = se.realTitle;
										song.pictureUrl = "https://i3.ytimg.com/vi/" + se.streamURL.Replace ("youtube:", "") + "/hqdefault.jpg";
										song.Link = "https://www.youtube.com/watch?v=" + se.streamURL.Replace ("youtube:", "");
										song.DurationSeconds = -9999f;
										song.durationMilliseconds = 0;
									}
									// The prefix test ignores case, while the Replace calls above
									// match only the lowercase prefix.
									if (se.streamURL.ToLower().StartsWith("youtube:"))
									{
										song.Path = se.streamURL;
									}
									else
									{
										// Rows whose stream URL is not a YouTube one are marked
										// here and are kept off the board by both branches below.
										xdbEligible = true;
										song.Path = "sc:http://someurl";
									}
								}
								else
								{
									song = ASDatabase.instance.GetCachedSong_TrySearchnameIfNeeded (se.title, se.artist, (float)se.duration / 1000f);
								}
								se.song = song;
								if (hasSongData)
								{
									// On the friends board a row is kept only if it has a song,
									// its song name has not appeared yet on this board, and it
									// either has no special path or has a link. This is the same
									// test the popular list uses further down.
									if (se.song != null &&
										! thisBoardDedupeFilter.Contains (se.song.Name) &&
										(string.IsNullOrEmpty (se.song.specialPath) || ! string.IsNullOrEmpty (se.song.Link)) &&
										! xdbEligible)
									{
										currentSocialBoard.Add(se);
										thisBoardDedupeFilter.Add(se.song.Name);
									}
								}
								else if (! xdbEligible)
								{
									currentSocialBoard.Add(se);
								}
							}
							++numSocialRowsParsed;
							++numParsedThisBoard;
						}
					}
				}
			}
			catch (Exception e)
			{
				Debug.LogError("ParseXMLSocial:" + e);
			}

			// Runs once per board. Video ids missing from the cache are gathered and fetched in
			// one GetYoutubeSongsCO call, and each row whose id is then cached gets the cached
			// Song.
			string youtubePrefix = "youtube:";
			foreach (KeyValuePair<string, List<SocialboardEntry>> entryVar in socialBoards)
			{
				List<string> freshMetaVidNeeds = new List<string>();
				List<SocialboardEntry> currentBoard = socialBoards[entryVar.Key];
				// Index-aligned with currentBoard. Slots for rows without a YouTube path stay
				// null, and the final loop skips them.
				string[] currentYTIDs = new string[currentBoard.Count];
				for (int progressiveCheckIndex = 0; progressiveCheckIndex < currentBoard.Count; ++progressiveCheckIndex)
				{
					Song songinfoWithPossibleYoutubeVid = currentBoard[progressiveCheckIndex].song;
					if (songinfoWithPossibleYoutubeVid != null && ! string.IsNullOrEmpty(songinfoWithPossibleYoutubeVid.Path))
					{
						bool rowIs_yt = songinfoWithPossibleYoutubeVid.Path.ToLower().StartsWith(youtubePrefix);
						if (rowIs_yt)
						{
							string vidId = songinfoWithPossibleYoutubeVid.Path.Substring(youtubePrefix.Length);
							if (! freshYoutubeMetadataSongs.ContainsKey(vidId))
							{
								freshMetaVidNeeds.Add(vidId);
							}
							currentYTIDs[progressiveCheckIndex] = vidId;
						}
					}
				}
				if (freshMetaVidNeeds.Count > 0)
				{
					Debug.Log("getting update metadata for youtube songs. Query count:" + freshMetaVidNeeds.Count);
					// The coroutine cannot return a value, so its result is read from
					// retGetYoutubeSongsCO as soon as it finishes.
					yield return StartCoroutine(GetYoutubeSongsCO(freshMetaVidNeeds.ToArray()));
					Debug.Log("getting update metadata for youtube songs. Return count:" + retGetYoutubeSongsCO.Length);
					// A mismatch is expected whenever some ids got no metadata, for example when
					// only the first five were queried.
					if (freshMetaVidNeeds.Count != retGetYoutubeSongsCO.Length)
					{
						Debug.LogError("error getting fresh metadata from youtube. count mismatch.");
					}
				}
				for (int finalAppendIndex = 0; finalAppendIndex < currentBoard.Count; ++finalAppendIndex)
				{
					SocialboardEntry thisBoardEntryToPooperate = currentBoard[finalAppendIndex];
					if (! string.IsNullOrEmpty(currentYTIDs[finalAppendIndex]) && freshYoutubeMetadataSongs.ContainsKey(currentYTIDs[finalAppendIndex]))
					{
						thisBoardEntryToPooperate.song = freshYoutubeMetadataSongs[currentYTIDs[finalAppendIndex]];
						// SocialboardEntry is a struct, so the list indexer hands back a copy, and
						// the changed copy has to be stored back for the board to change.
						currentBoard[finalAppendIndex] = thisBoardEntryToPooperate;
					}
				}
			}
		}

		// Runs whether or not the XML loaded. Example: with numRowsMax 11, only the first 11
		// popular rows are scanned, and a second row with an already seen song name is dropped.
		List<SocialboardEntry> popularBoard = socialBoards["popularSongs"];
		int numPopToScan = Mathf.Min(numRowsMax, popularBoard.Count);
		List<string> seenpopularSongNames = new List<string>();
		popularSongsNoRepeats = new List<Song>();
		for(int iSearchPop = 0; iSearchPop < numPopToScan; ++iSearchPop)
		{
			Song potentialSong = popularBoard[iSearchPop].song;
			if (potentialSong != null)
			{
				if (! seenpopularSongNames.Contains(potentialSong.Name))
				{
					if (string.IsNullOrEmpty(potentialSong.specialPath) || ! string.IsNullOrEmpty(potentialSong.Link))
					{
						popularSongsNoRepeats.Add(potentialSong);
						seenpopularSongNames.Add(potentialSong.Name);
					}
				}
			}
		}
		// The same raw reply is also given to SteamUserFriends to update its user data.
		SteamUserFriends.TryGetUpdatedUserDataFromXML(xmlString);
		yield break;
	}

	/// <summary>
	/// Holds the result of the most recent GetYoutubeSongsCO call. Each call resets it at the
	/// start, so a caller must read it right after its own call completes.
	/// </summary>
	public Song[] retGetYoutubeSongsCO = new Song[0];

	/// <summary>
	/// Returns, in request order, the cached Songs for the requested ids. Ids with no metadata are
	/// left out, so the result is not index-aligned with the request.
	/// requestedYoutubeIDsRequesters, when given, must have the same length as requestedYoutubeIDs.
	/// </summary>
	public IEnumerator GetYoutubeSongsCO(string[] requestedYoutubeIDs, string[] requestedYoutubeIDsRequesters = null)
	{
		retGetYoutubeSongsCO = new Song[0];
		// With YouTube disabled the result is an empty array, and no cache lookup or request takes
		// place.
		if (! Start_GetActiveController.allowYoutube || (blockYoutubeAccessForTesting && Application.isEditor))
		{
			List<Song> lRet = new List<Song>();
			retGetYoutubeSongsCO = lRet.ToArray();
			yield break;
		}
		var searchIDs = new List<string>();
		var searchIDsRequesters = new List<string>();
		for (int i = 0; i < requestedYoutubeIDs.Length; ++i)
		{
			if (! freshYoutubeMetadataSongs.ContainsKey(requestedYoutubeIDs[i]))
			{
				searchIDs.Add(requestedYoutubeIDs[i]);
				// searchIDsRequesters grows together with searchIDs, so the same index i matches
				// them up in the query loop.
				if (requestedYoutubeIDsRequesters != null)
				{
					searchIDsRequesters.Add(requestedYoutubeIDsRequesters[i]);
				}
			}
		}

		if (searchIDs.Count > 0)
		{
			if (Application.isEditor) Debug.Log("<color=blue>fetching youtube metadata for songs</color>: " + searchIDs.Count);
			// Before any network request it waits until SteamUserFriends exists and has checked
			// login, and then, if logged in, until it is ready.
			while (SteamUserFriends.instance == null || ! SteamUserFriends.instance.hasCheckedIfLoggonOn)
			{
				yield return null;
			}
			while (SteamUserFriends.instance.isLoggedIn && !SteamUserFriends.instance.ready)
			{
				yield return null;
			}
			yield return null;
			// Normally only the first five uncached ids are queried. After a playlist click all of
			// them are, and the flag is cleared afterwards. Example: 12 uncached ids and no click
			// gives 5 requests.
			int numExtraChecks = (AS2.Globals.PlaylistClicked ? searchIDs.Count : 5);
			for (int i = 0; i < Mathf.Min(numExtraChecks, searchIDs.Count); ++i)
			{
				WWW wwwQuery = new WWW("https://www.youtube.com/oembed?url=https://www.youtube.com/watch?v=" + searchIDs[i]);
				yield return wwwQuery;
				if (String.IsNullOrEmpty(wwwQuery.error) && ! string.IsNullOrEmpty(wwwQuery.text))
				{
					// Editor-only dump of the oEmbed reply when the local debug folder exists.
					if (Application.isEditor && Directory.Exists("c:/crap"))
					{
						File.WriteAllText("c:/crap/ytoembed.json", wwwQuery.text);
					}
					try
					{
						var b = Newtonsoft.Json.Linq.JObject.Parse(wwwQuery.text);

						// Only the title, author_name and thumbnail_url fields of the oEmbed JSON
						// are used. A reply without a title caches nothing, so the id is asked for
						// again on a later call.
						if (b != null && b["title"] != null)
						{
							string specialPath = "youtube:" + searchIDs[i];
							Song s = new Song(specialPath, null);

							s.Path = specialPath;
							s.specialPath = specialPath;
							s.Name = b["title"].ToString();
							s.artist = new Artist();
							s.artist.Name = b["author_name"].ToString();
							s.pictureUrl = b["thumbnail_url"].ToString();
							s.Link = "https://www.youtube.com/watch?v=" + searchIDs[i];
							s.DurationSeconds = -9999f;
							s.durationMilliseconds = 0;
							if (requestedYoutubeIDsRequesters != null)
							{
								s.requesterName = searchIDsRequesters[i];
							}

							freshYoutubeMetadataSongs[searchIDs[i]] = s;
						}
					}
					catch(Exception jsonProblem)
					{
						// A malformed reply is logged and skipped, and the remaining ids are still
						// queried.
						Debug.LogError ("Error with json data fetched for yt video" + jsonProblem);
					}
				}
				wwwQuery.Dispose();
			}
			AS2.Globals.PlaylistClicked = false;
		}

		List<Song> lRetFinal = new List<Song>();
		for (int i = 0; i < requestedYoutubeIDs.Length; ++i)
		{
			if (freshYoutubeMetadataSongs.ContainsKey(requestedYoutubeIDs[i]))
			{
				lRetFinal.Add(freshYoutubeMetadataSongs[requestedYoutubeIDs[i]]);
			}
		}
		retGetYoutubeSongsCO = lRetFinal.ToArray();
		yield break;
	}

	/// <summary>
	/// Order: decide whether to send login data, read the mod code, post the form, parse the reply,
	/// then rebuild the sample songs board. This last step runs even when the request failed.
	/// </summary>
	private IEnumerator GetSocialboards()
	{
		numSocialRowsParsed = -1;
		bool continueWithoutAuthenticatedLogin = false;
		// Login data is left out when SteamUserFriends is absent, failed to get a session, or is
		// unavailable.
		if (SteamUserFriends.instance == null || SteamUserFriends.instance.failedGettingLoginSession || SteamUserFriends.instance.steamUnavailable)
		{
			continueWithoutAuthenticatedLogin = true;
			Debug.Log ("social: steamuserfriends has failed authentication attempt");
		}
		else
		{
			// Polling starts only after three end-of-frame waits. The 10 second limit is counted
			// from after them, and the loop also ends as soon as login is known to be absent.
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
			float waitStartTime = Time.realtimeSinceStartup;
			while (!continueWithoutAuthenticatedLogin && !SteamUserFriends.instance.ready)
			{
				yield return new WaitForEndOfFrame();
				if (SteamUserFriends.instance.hasCheckedIfLoggonOn && ! SteamUserFriends.instance.isLoggedIn)
				{
					continueWithoutAuthenticatedLogin = true;
					Debug.Log ("social: discovered steamuserfriend is not logged in");
				}
				if (Time.realtimeSinceStartup - waitStartTime > 10f)
				{
					continueWithoutAuthenticatedLogin = true;
					Debug.LogError ("social: timed out awaiting steamuserfriends authentication attempt");
				}
			}
		}

		string lModeCOde;
		try
		{
			// The chained assignment also records the code for ReFetchIfNeeded. If reading fails
			// or returns null, the mode is set to "mods/mono" and the read is tried once more.
			lModeCOde = lastFetchModeSource = ModeSelect.ReadModCode();
		}
		catch(Exception evv)
		{
			Debug.Log ("SocialContent mod source reading problem" + evv);
			lModeCOde = null;
		}
		if (lModeCOde == null)
		{
			ModeSelect.SetModeScript("mods/mono", true);
			try
			{
				lModeCOde = lastFetchModeSource = ModeSelect.ReadModCode();
			}
			catch(Exception evv)
			{
				Debug.Log ("SocialContent mod source reading problem2" + evv);
				lModeCOde = null;
			}
		}
		string url = AS2.Globals.BaseUrl + "/as/airgame_social12.php";
		WWWForm form = new WWWForm();
		bool okSoFarTryAddWWWFormFields = true;
		try
		{
			if (lModeCOde != null)
			{
				// The source field is sent only when a mod code could be read.
				form.AddField("source", lModeCOde, Encoding.UTF8);
			}
			if (continueWithoutAuthenticatedLogin)
			{
				Debug.Log ("social: getting social data without login");
			}
			else
			{
				Debug.Log ("social: getting social data with login");
				form.AddField("username", SteamUserFriends.instance.username, Encoding.UTF8);
				form.AddField("steamid", SteamUserFriends.instance.steamid.ToString(), Encoding.UTF8);
				form.AddField("session", SteamUserFriends.instance.sessionToken, Encoding.UTF8);
				form.AddField("steamticket", SteamUserFriends.instance.lastFetchedHexTicket, Encoding.UTF8);
				form.AddField("steamfriends", SteamUserFriends.instance.GetFriendsCSV(), Encoding.UTF8);
			}
		}
		catch(Exception eWwwFormProblem)
		{
			// If a form field throws, no request is sent, numSocialRowsParsed stays -1 and
			// lastFetchTime is not updated.
			Debug.LogWarning ("Error trying to fetch social: " + eWwwFormProblem);
			okSoFarTryAddWWWFormFields = false;
		}
		if (okSoFarTryAddWWWFormFields)
		{
			WWW www = new WWW(url, form);
			yield return www;
			if (www.error != null)
			{
				Debug.Log("WWW error: " + www.error);
				numSocialRowsParsed = 0;
			}
			else
			{
				// Row cap: 11 for low system or video memory or quality level 0, 22 for quality
				// level 1, otherwise 99.
				int numExpectedToParse = 99;
				if (Start_GetActiveController.lowSystemMem ||
					Start_GetActiveController.lowVideoMem ||
					QualitySettings.GetQualityLevel() == 0)
				{
					numExpectedToParse = 11;
				}
				else if (QualitySettings.GetQualityLevel() == 1)
				{
					numExpectedToParse = 22;
				}
				yield return StartCoroutine(ParseXMLSocialCO(www.text, numExpectedToParse));
				// On success ready is raised here, before the sample songs board is rebuilt below.
				ready = true;
				lastFetchTime = Time.realtimeSinceStartup;
			}
			www.Dispose();
		}

		try
		{
			// Cleared first, so if the folder is missing and GetFiles throws, the board stays
			// empty.
			socialBoards["samplesongs"].Clear();
			foreach(string path in Directory.GetFiles(Application.streamingAssetsPath + "/SampleSongs", "*.*", SearchOption.AllDirectories))
			{
				if (path.EndsWith(".mp3", StringComparison.CurrentCultureIgnoreCase) ||
					path.EndsWith(".ogg", StringComparison.CurrentCultureIgnoreCase))
				{
					// Songs not yet in the database are loaded from the file and added to it.
					// Files that cannot be read are skipped.
					Song s = ASDatabase.instance.GetCachedSong(path, true);
					if (s == null)
					{
						s = SongBrowser_FileSystem.GetSong(path, null, false);
						if (s != null)
						{
							ASDatabase.instance.AddSong(s);
						}
					}
					if (s != null)
					{
						SocialboardEntry se = new SocialboardEntry();
						se.song = s;
						se.artist = s.artist.Name;
						se.title = s.Name;
						// Stops the scan once 100 entries are on the board.
						if (socialBoards["samplesongs"].Count >= 100)
						{
							break;
						}
						socialBoards["samplesongs"].Add(se);
					}
				}
			}
		}
		catch(Exception eSongOtdProblem)
		{
			Debug.LogError ("problem populating samplesongs: " + eSongOtdProblem);
		}
		// SHUFFLE STAGE 1 rough randomization
		List<SocialboardEntry> smp = socialBoards["samplesongs"];
		// Fisher-Yates shuffle from the end. Example with three entries: n=2 swaps slot 2 with a
		// random slot from 0 to 2, then n=1 swaps slot 1 with slot 0 or 1.
		System.Random rng = new System.Random();
		int n = smp.Count;
		while(n > 1)
		{
			n--;
			int k = rng.Next(n + 1);
			SocialboardEntry value = smp[k];
			smp[k] = smp[n];
			smp[n] = value;
		}
		socialBoards["samplesongs"] = smp;
		// SHUFFLE STAGE 2 shove promising titles to the front.
		int timesSeenShuffleStage2 = PlayerPrefs.GetInt("TimesSeenSortedSampleSongsMCD", 0);
		// The PlayerPrefs counter goes up once per fetch, including refetches, so only the first
		// four fetches ever made on this machine reorder the list. Example: a stored 3 reorders
		// and saves 4, and the next fetch skips this step.
		if(timesSeenShuffleStage2 < 4)
		{
			List<SocialboardEntry> sourceShuffleStage2 = socialBoards["samplesongs"];
			List<SocialboardEntry> destShuffleStage2 = new List<SocialboardEntry>();
			// The order of these calls sets the front order. An entry matching several titles
			// stays at its first match, and everything else follows in shuffled order.
			AddWhereTitleMatchFound(sourceShuffleStage2, "Flashbulb", ref destShuffleStage2);
			AddWhereTitleMatchFound(sourceShuffleStage2, "I Want A Lot Now", ref destShuffleStage2);
			AddWhereTitleMatchFound(sourceShuffleStage2, "Rum and Whiskey", ref destShuffleStage2);
			AddWhereTitleMatchFound(sourceShuffleStage2, "364 Days", ref destShuffleStage2);
			AddWhereTitleMatchFound(sourceShuffleStage2, "Spectrum of the Sky", ref destShuffleStage2);
			AddWhereTitleMatchFound(sourceShuffleStage2, "Audioshield Theme", ref destShuffleStage2);
			AddWhereTitleMatchFound(sourceShuffleStage2, "Revelations", ref destShuffleStage2);
			AddWhereTitleMatchFound(sourceShuffleStage2, "Press Gang", ref destShuffleStage2);
			foreach(var songDiscoveredByFileInDir in sourceShuffleStage2)
			{
				if(! destShuffleStage2.Contains(songDiscoveredByFileInDir))
				{
					destShuffleStage2.Add(songDiscoveredByFileInDir);
				}
			}
			socialBoards["samplesongs"] = destShuffleStage2;
			PlayerPrefs.SetInt("TimesSeenSortedSampleSongsMCD", timesSeenShuffleStage2 + 1);
		}

		// Raised even after a failed request or form error, so ready does not mean the boards hold
		// fresh server data.
		ready = true;
	}

	/// <summary>
	/// Appends the source entries whose title contains needle, ignoring case, in source order and
	/// without duplicates. Contains compares these structs field by field, so two entries with
	/// identical fields count as the same entry.
	/// </summary>
	void AddWhereTitleMatchFound(List<SocialboardEntry> source, string needle, ref List<SocialboardEntry> dest)
	{
		string lowerNeedle = needle.ToLower ();
		foreach(var lSong in source)
		{
			if(lSong.title.ToLower().Contains(lowerNeedle))
			{
				if (! dest.Contains (lSong))
				{
					dest.Add(lSong);
				}
			}
		}
	}

	/// <summary>
	/// A value type: reading it from a list gives a copy, so changes must be written back into the
	/// list.
	/// </summary>
	public struct SocialboardEntry
	{
		public string title;
		public string realTitle;
		public string artist;
		public string realArtist;
		public uint duration;
		public string linkURL;
		public string streamURL;
		public string imageURL;
		public string modName;
		public ulong modeid;
		public ulong modcreatorsteamid;
		public ulong workshopid;
		public bool modInstalled;
		public string modSource;
		public string rivalName;
		public ulong rivalsteamid;
		public int rivalAlertType; // 2=challenged
		public DateTime rivaldatetime;
		public string rivalcomment;
		public bool bigImageTagFetchAlreadyTried;
		public Song song;
	}
}
