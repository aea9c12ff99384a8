/*
 * Caches three leaderboard views (global, friends, region) for the current song and keeps them in
 * step with a web service. leaderboardGet checks whether the request changed or the cache is older
 * than ten seconds, starts GetScoreboard if so, and returns a row count, or -1 while a fetch for
 * changed parameters is pending. leaderboardSet starts SetScoreboard, which posts a finished ride
 * and gets the boards back in the same reply. Both coroutines hand the reply to ParseXMLScores,
 * which refills the lists, then updates rivals and broadcasts an event. The busy flags and
 * lastFetchedScoreboardKey are shared, so a get waits for a pending set and replies for an
 * outdated key are dropped.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;
using AS2;

public class LeaderboardContents : MonoBehaviour {
	public static LeaderboardContents instance;
	/// <summary>
	/// Row cap passed to ParseXMLScores by SetScoreboard and used as GetScoreboard's default;
	/// leaderboardGet also caps the region count at one less, 10.
	/// </summary>
	const int highScoreRowNum = 11;
	/// <summary>
	/// Starts far in the past, so the first leaderboardGet sees more than ten seconds elapsed and
	/// always fetches.
	/// </summary>
	float currentScoreboardLoadedTime = -9999999;
	/// <summary>
	/// Key of the board the newest request asked for; coroutines compare their own namekey with it
	/// to tell whether their reply is still wanted.
	/// </summary>
	string lastFetchedScoreboardKey;
	/// <summary>
	/// Filled from the songid attribute of the scoreboards element; reset to -1 whenever
	/// leaderboardGet starts a fetch for changed parameters.
	/// </summary>
	int currentSongID = -1;
	/// <summary>
	/// Cached rows per tab, read by universe number (1, 5, other) and by tab in
	/// GetCurrentCachedLeaderboard; ParseXMLScores may swap these references for league lists, so
	/// an older reference held by a caller stops seeing updates.
	/// </summary>
	List<LeaderboardBoard.LeaderboardEntry> publicScores;
	List<LeaderboardBoard.LeaderboardEntry> friendScores;
	List<LeaderboardBoard.LeaderboardEntry> regionScores;
	public int numTimesParsedLeaderboards = 0;
	/// <summary>
	/// True while SetScoreboard is between its post and its parse; both coroutines wait on it for
	/// at most 15 seconds.
	/// </summary>
	bool busySettingScore;
	/// <summary>
	/// Set only when leaderboardGet starts a fetch for changed parameters, not for the ten-second
	/// refresh, so only such fetches make leaderboardGet return -1.
	/// </summary>
	bool busyGettingScore;
	/// <summary>
	/// Mode id of the last changed-parameter fetch; nullable so that no mode id is told apart from
	/// 0.
	/// </summary>
	uint? lastFetchedModeID;
	/// <summary>
	/// Used to prevent null comments from overwriting an existing comment during a server call.
	/// </summary>
	string lastCommentSentDuringGet;
    string lastFetchedModeSource;
    /// <summary>
    /// Last non-empty comment per tab, created lazily in leaderboardGet; resending an identical
    /// comment does not trigger a new fetch.
    /// </summary>
    Dictionary<Leaderboard.tab, string> prevComments;

    /// <summary>
    /// When true, SetScoreboard sends the stream URL in place of title and artist for YouTube
    /// rides.
    /// </summary>
    public static bool blockSendingYoutubeTitles = true;

	string sample = "<scoreboards>\r\n    <scoreboard name='public'>\r\n    <ride steamid='1278634789' score='200349' charid='1'></ride>\r\n    <ride steamid='1278634788' score='200348' charid='1'></ride>\r\n    <ride steamid='1278634787' score='200347' charid='1'></ride>\r\n    <ride steamid='1278634786' score='200346' charid='1'></ride>\r\n    <ride steamid='1278634785' score='200345' charid='1'></ride>\r\n    <ride steamid='1278634784' score='200344' charid='1'></ride>\r\n    <ride steamid='1278634689' score='200339' charid='1'></ride>\r\n    <ride steamid='1278634688' score='200338' charid='1'></ride>\r\n    <ride steamid='1278634687' score='200337' charid='1'></ride>\r\n    <ride steamid='1278634686' score='200336' charid='1'></ride>\r\n    <ride steamid='1278634685' score='200335' charid='1'></ride>\r\n    <ride steamid='1278634684' score='200334' charid='1'></ride>\r\n    </scoreboard>\r\n    <scoreboard name='friends'>\r\n    <ride steamid='1278634789' score='200349' charid='1'></ride>\r\n    <ride steamid='1278634788' score='200348' charid='1'></ride>\r\n    <ride steamid='1278634787' score='200347' charid='1'></ride>\r\n    <ride steamid='1278634786' score='200346' charid='1'></ride>\r\n    <ride steamid='1278634785' score='200345' charid='1'></ride>\r\n    <ride steamid='1278634784' score='200344' charid='1'></ride>\r\n    </scoreboard>\r\n    <scoreboard name='local'>\r\n    <ride steamid='1278634789' score='200349' charid='1'></ride>\r\n    <ride steamid='1278634788' score='200348' charid='1'></ride>\r\n    <ride steamid='1278634787' score='200347' charid='1'></ride>\r\n    <ride steamid='1278634786' score='200346' charid='1'></ride>\r\n    <ride steamid='1278634785' score='200345' charid='1'></ride>\r\n    <ride steamid='1278634784' score='200344' charid='1'></ride>\r\n    </scoreboard>\r\n    </scoreboards>";


	public void Awake(){
		// Keeps this object across scene loads so the cached boards and busy flags survive.
		DontDestroyOnLoad(transform.gameObject);
		publicScores = new List<LeaderboardBoard.LeaderboardEntry>();
		friendScores = new List<LeaderboardBoard.LeaderboardEntry>();
        regionScores = new List<LeaderboardBoard.LeaderboardEntry>();
    }

	public bool leaderboardRun(int _activePlayer){
		return true;
	}

	/// <summary>
	/// Song id parsed from the last reply, or -1 while none is loaded or a fetch for new parameters
	/// is pending.
	/// </summary>
	public int GetSongID(){
		return currentSongID;
	}

	/// <summary>
	/// Returns true at once, before the ride is posted; the outcome shows up later through the
	/// refreshed caches and the FetchedUpdatedLeaderboards broadcast.
	/// </summary>
	public bool leaderboardSet(string username,string currentSongTitle, string currentSongArtist, string namekey,int universe, int score, 
        int characterId, int duration, int density, byte[] shape, float[] scoreHistory,string linkURL,string streamURL,string imageURL){
		StartCoroutine(SetScoreboard(username, currentSongTitle, currentSongArtist,namekey, universe, score, 
            characterId, duration, density, shape, scoreHistory, linkURL, streamURL, imageURL));
		return true;
	}

	/// <summary>
	/// //Called by Lua.
	/// </summary>
	/// <param name="currentSongTitle">Current song title.</param>
	/// <param name="currentSongArtist">Current song artist.</param>
	/// <param name="namekey">Scoreboard namekey.</param>
	/// <param name="universe">Universe.</param>
	/// <param name="duration">Duration of song.</param>
	/// <param name="rating">Rating.</param>
	/// <param name="comment">Leadeboard comment message. Letting this be null will not change the current message.</param>
	public int leaderboardGet(string currentSongTitle, string currentSongArtist, string namekey, int universe, int duration,int rating, string modeSource=null,int numRows=11, string comment=null,uint? modeID=null,
		Leaderboard.tab commentType=Leaderboard.tab.global){
		// busy here means a GetScoreboard coroutine is started by this call.
		bool busy = false;
        bool mSourceListChanged = false;
        // A null modeSource never counts as a change, so omitting it keeps the previous source.
        if (modeSource!=null)
        {
            if (lastFetchedModeSource == null || modeSource != lastFetchedModeSource)
            {
                //Source list (used for finding Cove scores) changed.
                mSourceListChanged = true;
            }
        }
        bool woahdude = false;
        if(prevComments==null)
        {
            prevComments = new Dictionary<Leaderboard.tab, string>();
        }
        // Only a non-empty comment that differs from the last one stored for its tab sets woahdude
        // and forces a fetch; it is recorded before the fetch runs, so resending it later is
        // ignored even if that fetch failed.
        if (!string.IsNullOrEmpty(comment))
        {
            if(!prevComments.ContainsKey(commentType) || comment != prevComments[commentType])
            {
                woahdude = true;
                prevComments[commentType] = comment;
            }
        }
        // The XOR catches a mode id appearing or disappearing: last null and new 0 pass the first
        // test (0 against the default 0) but differ in HasValue, so a fetch still starts.
        if (woahdude || namekey != lastFetchedScoreboardKey || (modeID.HasValue && modeID.Value != lastFetchedModeID.GetValueOrDefault()) || (
            modeID.HasValue ^ lastFetchedModeID.HasValue)||mSourceListChanged)
        {
			//preps a fetch										  
			lastFetchedScoreboardKey = namekey;
			// Clearing the caches here makes readers see empty boards until the new reply is
			// parsed.
			publicScores.Clear ();
			friendScores.Clear ();
            regionScores.Clear();
			currentSongID = -1;
			lastCommentSentDuringGet = comment;
			busy = true;
			busyGettingScore = true;
			lastFetchedModeID = modeID;
			lastFetchedModeSource = modeSource;
		}
		// Independently of any change, a cache older than ten seconds is refreshed; for example,
		// loaded at 100 s and called at 110.5 s gives 10.5 > 10, so a fetch starts.
		if((Time.realtimeSinceStartup-currentScoreboardLoadedTime)>10f){
			busy = true;
		}
		if(busy){
            StartCoroutine(GetScoreboard(currentSongTitle, currentSongArtist, namekey, universe, duration, rating, modeSource,numRows, comment, modeID,commentType));
			// Stamped at start as well as on completion, so repeated calls during a slow request
			// start no further coroutines for ten seconds.
			currentScoreboardLoadedTime = Time.realtimeSinceStartup;
		}
        // -1 tells the caller the boards for the new parameters are not in yet.
        if (busyGettingScore)
        {
            return -1;
        }
        // Universe 1 is friends, 5 is region (at most 10 rows reported) and any other value is
        // global; leaderboardGetEntry uses the same mapping.
        switch (universe)
        {
            case 1:
                return friendScores.Count;
            case 5:
                return Mathf.Min(highScoreRowNum - 1, regionScores.Count);
            default:
                return publicScores.Count;
        }
    }

	public void ReportCheatRide(ulong cheaterSteamID, string currentSongTitle, string currentSongArtist, string namekey,  int duration, string modeSource, int numRows, uint? modeID)
	{
		StartCoroutine(ReportCheatRideCO(cheaterSteamID, currentSongTitle, currentSongArtist, namekey, duration, modeSource, numRows, modeID));
	}

	/// <summary>
	/// Posts the cheat report with the reporter's identity, session, ticket and friend list plus
	/// the song key; the reply is only logged and no cache changes.
	/// </summary>
	public IEnumerator ReportCheatRideCO(ulong cheaterSteamID, string currentSongTitle, string currentSongArtist, string namekey, int duration, string modeSource,int numRows, uint? modeID)
	{
		string steamTicket = SteamUserFriends.instance.GetLatestSteamSessionTickett();
		string url = Globals.BaseUrl+"/as/airgame_reportcheatride8.php";
		WWWForm form = new WWWForm();
		form.AddField ("username", SteamUserFriends.instance.username, System.Text.Encoding.UTF8);
		form.AddField ("steamid", SteamUserFriends.instance.steamid.ToString(), System.Text.Encoding.UTF8);
		form.AddField ("cheatersteamid", cheaterSteamID.ToString(), System.Text.Encoding.UTF8);
		form.AddField ("session", SteamUserFriends.instance.sessionToken, System.Text.Encoding.UTF8);
		// A null or empty ticket and a null friends list become empty fields rather than being
		// left out.
		form.AddField ("steamticket", !string.IsNullOrEmpty(steamTicket) ? steamTicket : string.Empty, System.Text.Encoding.UTF8);
		string friendsCSV = SteamUserFriends.instance.GetFriendsCSV();
		form.AddField ("steamfriends", friendsCSV != null ? friendsCSV : string.Empty, System.Text.Encoding.UTF8);
		if (currentSongTitle == null || currentSongArtist == null)
			Debug.Log("error sending cheat report...title or artist is null. title:" + currentSongTitle + " artist:" + currentSongArtist);
		form.AddField ("title", currentSongTitle != null ? currentSongTitle : string.Empty, System.Text.Encoding.UTF8);
		form.AddField ("artist", currentSongArtist != null ? currentSongArtist : string.Empty, System.Text.Encoding.UTF8);
		form.AddField ("duration", duration);
		form.AddField("source",modeSource, System.Text.Encoding.UTF8);

		WWW www = new WWW(url, form);
        Debug.Log("cheat report sent to server");
		yield return www;
        if (string.IsNullOrEmpty(www.error))
        {
            Debug.Log("Returned From sending cheat report:" + www.text);
        }
        else
        {
            Debug.LogError("Error sending cheat report: " + www.error);
        }
        www.Dispose();
	}
    /// <summary>
    /// Returns the live cache list, not a copy, so it reflects later Clear calls but not lists
    /// swapped in by ParseXMLScores; any other tab gives null.
    /// </summary>
    public List<LeaderboardBoard.LeaderboardEntry> GetCurrentCachedLeaderboard(Leaderboard.tab tab)
    {
        switch (tab)
        {
            case (Leaderboard.tab.global):
                return publicScores;
            case (Leaderboard.tab.region):
                return regionScores;
            case (Leaderboard.tab.friends):
                return friendScores;
        }
        return null;
    }
	/// <summary>
	/// i is a row within the board chosen by universe; an index at or past the row count gets a
	/// placeholder entry with score -2.
	/// </summary>
	public LeaderboardBoard.LeaderboardEntry leaderboardGetEntry(int i,int universe){
        switch (universe)
        {
            case 1:
                if (i < friendScores.Count)
                {
                    return friendScores[i];
                }
                break;
            case 5:
                if (i < regionScores.Count)
                {
                    return regionScores[i];
                }
                break;
            default:
                if (i < publicScores.Count)
                {
                    return publicScores[i];
                }
                break;
        }
        LeaderboardBoard.LeaderboardEntry ret = new LeaderboardBoard.LeaderboardEntry();
        ret.name = "Error - shouldn't happen";
        ret.score = -2;
        return ret;
	}

	IEnumerator SetScoreboard(string username, string currentSongTitle, string currentSongArtist, string namekey,int universe, int score, 
        int characterId, int duration, int density, byte[] shape, float[] scoreHistory,string linkURL,string streamURL,string imageURL)
	{
		// Mode source, name and ids are read when the coroutine starts, before any waiting, so a
		// mode switch during the wait does not change what is posted.
		string modeSourceCode = string.Copy(ModeSelect.liveCode);
		string modeName = ModeSelect.selectedModeScript.dir.Name;
		// Strips every non-alphanumeric character, so 'Mono Pro' becomes 'MonoPro', to build the
		// retry key together with the song identifier.
		System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9]");
		string modeNameCleaned = rgx.Replace(modeName, "");
		ulong? modderID = ModeSelect.selectedModeScript.modderID;
		ulong? workshopID = ModeSelect.selectedModeScript.workshopID;
		Debug.Log("SetScoreboard. modderID:" + modderID.ToString() + " workshopID:" + workshopID.ToString());
        float waitingStartTime = Time.realtimeSinceStartup;
        float timeoutTime = 15;
        // Waits for a previous set to finish, polling once per frame, but gives up after 15
        // seconds and posts anyway.
        while (Time.realtimeSinceStartup - waitingStartTime < timeoutTime && busySettingScore)
            yield return new WaitForEndOfFrame(); //give ourselves a break, and yes we might actually be stuck waiting for a bit.

        busySettingScore = true;
        string steamTicket = SteamUserFriends.instance.GetLatestSteamSessionTickett();

        string url = Globals.BaseUrl + "/as/airgame_rides20.php";
		// Case-insensitive prefix test: 'YouTube:abc' and 'youtube:abc' both count.
		bool isYoutube = streamURL != null && streamURL.ToLower().StartsWith("youtube:");
		WWWForm form = new WWWForm ();
		Debug.Log ("sending score. title:"+currentSongTitle +  " duration:"+duration + " artist:"+currentSongArtist);
		form.AddField ("version", Globals.GetShortVersionString(), System.Text.Encoding.UTF8);
		int numRetries = 0;
		Song currentSong = Music.Instance.GetCurrentSong ();
		// The retry count is looked up under the song-plus-mode key; a pair not seen before is
		// added with 0.
		if (Globals.SongRetries.ContainsKey (currentSong.GetIdentifier() + modeNameCleaned))
		{
			numRetries = Globals.SongRetries [currentSong.GetIdentifier() + modeNameCleaned];
		} else
			Globals.SongRetries.Add (currentSong.GetIdentifier() + modeNameCleaned, numRetries);
		form.AddField ("retries", numRetries.ToString(), System.Text.Encoding.UTF8);
		form.AddField ("username", SteamUserFriends.instance.username, System.Text.Encoding.UTF8);
		form.AddField ("steamid", SteamUserFriends.instance.steamid.ToString(), System.Text.Encoding.UTF8);
		form.AddField ("session", SteamUserFriends.instance.sessionToken, System.Text.Encoding.UTF8);
        form.AddField ("steamticket", !string.IsNullOrEmpty(steamTicket) ? steamTicket : string.Empty, System.Text.Encoding.UTF8);
		string friendsCSV = SteamUserFriends.instance.GetFriendsCSV();
		form.AddField ("steamfriends", friendsCSV != null ? friendsCSV : string.Empty, System.Text.Encoding.UTF8);
		if (currentSongTitle == null || currentSongArtist == null)
			Debug.Log("error sending scoreboard...title or artist is null. title:" + currentSongTitle + " artist:" + currentSongArtist);
        // With blocking on, the stream URL stands in for both title and artist and a fixed
        // duration is sent; GetScoreboard keys such songs the same way, sending a 'youtube:' title
        // as streamURL with that duration.
        if (isYoutube && blockSendingYoutubeTitles)
        {
            // Only these lines changed, trying to prevent streamer sniper bots from deducing artist and title of youtube videos for song database (we dont have that data anyway)
            form.AddField("title", streamURL != null ? streamURL : string.Empty, System.Text.Encoding.UTF8);
            form.AddField("artist", streamURL != null ? streamURL : string.Empty, System.Text.Encoding.UTF8);
            form.AddField("duration", 66666);
        }
        else
        {
            form.AddField("title", currentSongTitle != null ? currentSongTitle : string.Empty, System.Text.Encoding.UTF8);
            form.AddField("artist", currentSongArtist != null ? currentSongArtist : string.Empty, System.Text.Encoding.UTF8);
            form.AddField("duration", duration);
        }
        form.AddField ("density", density);
		form.AddField ("score", score);
		form.AddField ("character", characterId);
		form.AddField ("location", 1);
		form.AddField ("community", 0);
		form.AddField ("shape", System.Convert.ToBase64String(shape));
		// Each float becomes 4 raw bytes, so 3 history values give 12 bytes and a 16-character
		// Base64 string; ParseXMLScores reverses this.
		byte[] shType = new byte[scoreHistory.Length * 4];
		System.Buffer.BlockCopy(scoreHistory, 0, shType, 0, shType.Length);
		string shType64 = System.Convert.ToBase64String (shType);
		form.AddField ("scorehistory", shType64);
		form.AddField ("source",modeSourceCode, System.Text.Encoding.UTF8);

		// YouTube rides send empty link and image URLs whatever blockSendingYoutubeTitles is set
		// to.
		if (isYoutube) {
            form.AddField("linkURL", string.Empty, System.Text.Encoding.UTF8);
            form.AddField("imageURL", string.Empty, System.Text.Encoding.UTF8);
        } else {
			form.AddField ("linkURL", linkURL != null ? linkURL : string.Empty, System.Text.Encoding.UTF8);
			form.AddField ("imageURL", imageURL != null ? imageURL : string.Empty, System.Text.Encoding.UTF8);
        }
        form.AddField ("streamURL", streamURL != null ? streamURL : string.Empty, System.Text.Encoding.UTF8);
		form.AddField ("modName",modeName, System.Text.Encoding.UTF8);
		form.AddField ("modderID",modderID.HasValue ? modderID.ToString() : string.Empty, System.Text.Encoding.UTF8);
		form.AddField ("workshopID",workshopID.HasValue ? workshopID.ToString() : string.Empty, System.Text.Encoding.UTF8);
        
		WWW www = new WWW(url, form);
		
		yield return www;
		
        // The reply to a score post carries the updated boards, so it is parsed like a fetch; on a
        // network error ParseXMLScores gets null and the caches end up empty.
        if (string.IsNullOrEmpty(www.error))
        {
            Debug.Log("Returned From Setting SCORE:");
            Debug.Log(www.text);
            ParseXMLScores(www.text,highScoreRowNum, modeSourceCode,currentSongTitle,currentSongArtist);
        }
        else
        {
            ParseXMLScores(null, highScoreRowNum, modeSourceCode, currentSongTitle, currentSongArtist);
        }
        lastFetchedScoreboardKey = namekey ;//needed for instant setting of scores to work
        // Resetting the load time keeps leaderboardGet from refetching for ten seconds after the
        // post.
        currentScoreboardLoadedTime = Time.realtimeSinceStartup;
        busySettingScore = false;
        www.Dispose();

        // Retries for this song and mode are reset after every post, whether or not it succeeded.
        Globals.SongRetries[currentSong.GetIdentifier() + modeNameCleaned]=0;
        Globals.LeaderboardIsBusy = false;
    }

    /// <summary>
    /// Refills the caches from a scoreboards reply: each scoreboard element picks a target list by
    /// name, and each ride child becomes an entry built from its attributes and child elements.
    /// </summary>
    void ParseXMLScores(string xmlString,int numRowsMax, string modSource, string title, string artist)
    {
        // The lists are cleared before the try, so a null or unparsable reply leaves all three
        // empty and the broadcast still reports them.
        publicScores.Clear();
        friendScores.Clear();
        regionScores.Clear();

        //for league:
        List<LeaderboardBoard.LeaderboardEntry> cRegionScores = new List<LeaderboardBoard.LeaderboardEntry>();
        // League boards fill these separate lists first, so they can replace the normal lists
        // afterward only when they have rows.
        List<LeaderboardBoard.LeaderboardEntry> cPublicScores = new List<LeaderboardBoard.LeaderboardEntry>();
        List<LeaderboardBoard.LeaderboardEntry> cFriendScores = new List<LeaderboardBoard.LeaderboardEntry>();

        if (Application.isEditor)
        {
            Debug.Log("Parsing XML: " + xmlString);
        }
        XmlDocument doc = new XmlDocument ();
		// With no resolver, external DTDs or entities named in the reply are not fetched.
		doc.XmlResolver = null;
		try {
			doc.LoadXml(xmlString); 
			foreach(XmlNode n in doc.GetElementsByTagName("scoreboards")){
				// The scoreboards element must carry songid; a missing attribute throws and the
				// catch stops all parsing.
				if(!int.TryParse(n.Attributes["songid"].Value,out currentSongID)){
					Debug.Log("error failed to parse songid from song");
				}
			}
			foreach(XmlNode l in doc.GetElementsByTagName("scoreboard")){
				List<LeaderboardBoard.LeaderboardEntry> entryList = null;
				// Any name other than the five listed, including 'public', falls into the global
				// list.
				switch(l.Attributes["name"].Value){
				case "friends":
					entryList = friendScores;
					break;
                    case "region":
                        entryList = regionScores;
                        break;
                    case "leagueregion":
                        entryList = cRegionScores;
                        break;
                    case "leaguepublic":
                        entryList = cPublicScores;
                        break;
                    case "leaguefriends":
                        entryList = cFriendScores;
                        break;
                    default:
					entryList = publicScores;
					break;
				}
				// i counts every ride node, so rows past numRowsMax are still parsed and their
				// textures built, then dropped; 12 rides with a cap of 11 keep the first 11.
				int i=0;
                XmlNodeList childNodes = l.ChildNodes;
                foreach (XmlNode sNode in childNodes){
					LeaderboardBoard.LeaderboardEntry entry = new LeaderboardBoard.LeaderboardEntry();
					// Defaults kept when the ride has no username element.
					entry.name = "guest";
					entry.stat1 = 0;
					entry.stat2 = 0;
					// Each ride needs steamid, userid, score and charid attributes; a missing one
					// throws and ends parsing of this and later boards, while a value that fails
					// to parse leaves its field at 0.
					ulong.TryParse(sNode.Attributes["steamid"].Value,out entry.steamid);
					int.TryParse(sNode.Attributes["userid"].Value,out entry.xuid);
					int.TryParse(sNode.Attributes["score"].Value,out entry.score);
					int.TryParse(sNode.Attributes["charid"].Value,out entry.characterId);
					string shape = null;
					foreach(XmlNode a in sNode.ChildNodes){
						switch(a.Name){
						case "username":
							entry.name = a.InnerText;
							break;
						case "modename":
							entry.modename = a.InnerText;
							break;
						case "scorehistory":
							// Decodes the 4-bytes-per-float layout written by SetScoreboard; 12
							// bytes give 3 floats.
							byte[] scTypeLoaded = System.Convert.FromBase64String (a.InnerText);
							float[] scoreTypeLoaded = new float[scTypeLoaded.Length / 4];
							System.Buffer.BlockCopy(scTypeLoaded, 0, scoreTypeLoaded, 0, scTypeLoaded.Length);
							entry.scoreHistory = scoreTypeLoaded;
							break;
						case "shape":
							shape = a.InnerText;
							break;
						case "comment":
							entry.comment = a.InnerText;
							break;
						}
					}
					// Built after all children are read, since shape and scoreHistory may come in
					// either order.
					entry.shape2D = ScorecardFinal.BuildRunShapeTexture (shape, entry.scoreHistory);
					

					if(i<numRowsMax)
						entryList.Add (entry);
					i++;
				}
			}

            // A non-empty league board replaces the whole normal board by reference; an empty one
            // leaves it in place.
            if (cPublicScores.Count > 0)
            {
                publicScores = cPublicScores;
            }

            if (cFriendScores.Count > 0)
            {
                friendScores = cFriendScores;
            }

            if (cRegionScores.Count > 0)
            {
                regionScores = cRegionScores;
            }

            // Rivals receive the lists in public, friends, region order, while the broadcast below
            // uses public, region, friends.
            LiveScoreboardRivals.instance.SetScoreboardData(publicScores, friendScores, regionScores, lastFetchedScoreboardKey, modSource);

            // The same reply may carry an updated session and user data, which the Steam helpers
            // pick out.
            SteamUserFriends.instance.TryGetUpdatedSessionFromXML(xmlString);
            SteamUserFriends.TryGetUpdatedUserDataFromXML(xmlString);
        }
		catch (Exception ex)
		{
			Debug.Log ("error parsing scores from xml:" + ex.ToString ());
			if(!Game.localScorePriority)
			{
				Debug.Log("the XML:" + xmlString);
			}
		}
		// Counts every parse attempt, successful or not.
		numTimesParsedLeaderboards++;
        Messenger<List<LeaderboardBoard.LeaderboardEntry>, List<LeaderboardBoard.LeaderboardEntry>, List<LeaderboardBoard.LeaderboardEntry>>.Broadcast("FetchedUpdatedLeaderboards", publicScores, regionScores, friendScores, MessengerMode.DONT_REQUIRE_LISTENER);
	}

    
	/// <summary>
	/// Gets the scoreboard data from the server, and sets variables in the leaderboard object with the parsed data from the form.
	/// </summary>
	/// <returns>The scoreboard.</returns>
	/// <param name="songTitle">Song title.</param>
	/// <param name="songArtist">Song artist.</param>
	/// <param name="namekey">Namekey.</param>
	/// <param name="universe">Universe.</param>
	/// <param name="duration">Duration.</param>
	/// <param name="density">Density.</param>
	/// <param name="comment">Comment. If not null, will be submitted to server for updating.</param>
	IEnumerator GetScoreboard(string currentSongTitle, string currentSongArtist, string namekey,int universe, 
		int duration, int density, string mSource = null, int numRowsMax = highScoreRowNum, string comment = null,uint? modeid=null,
		Leaderboard.tab commentType = Leaderboard.tab.global)
	{
        // Board colours are fetched only while Globals lacks the key; a failed fetch stores
        // nothing, so the next call tries again.
        if (!Globals.ContainsKey("boardColor"))
        {
            WWWForm clrFetchForm = new WWWForm();
            WWW clrFetchWWW = new WWW(Globals.BaseUrl + "/as/boardcolor.php", clrFetchForm);
            while (!clrFetchWWW.isDone)
            {
                yield return null;
            }
            if (string.IsNullOrEmpty(clrFetchWWW.error) && !string.IsNullOrEmpty(clrFetchWWW.text))
            {
                //fetches board colors, only the first time.
                try
                {
                    Globals.AddOrUpdateResource("boardColor", JObject.Parse(clrFetchWWW.text));
                }
                catch (Exception ex)
                {
                    Debug.LogError("Error parsing colors: " + ex);
                }
            }
            else
            {
                Debug.LogError("Error getting colors: " + clrFetchWWW.error);
            }
            clrFetchWWW.Dispose();
        }

        // An explicit mSource wins; without it the live mode code is sent only when no mode id is
        // given, and with a mode id alone no source field is posted.
        string modeSourceCode = null;
		if (mSource!=null)
			modeSourceCode = string.Copy(mSource);
		else if (!modeid.HasValue)
			modeSourceCode = string.Copy(ModeSelect.liveCode);

        float waitingStartTime = Time.realtimeSinceStartup;
        float timeoutTime = 15; //Crash risk: Due to lack of this timeout, if one set/get attempt fails, we will get stuck in the loop.
        while (Time.realtimeSinceStartup - waitingStartTime < timeoutTime && busySettingScore)
            yield return new WaitForEndOfFrame(); //give ourselves a break, and yes we might actually be stuck waiting for a bit.

        // A newer leaderboardGet may have changed the key while this coroutine waited; then this
        // request is skipped entirely.
        if (namekey == lastFetchedScoreboardKey)
        {
            //Download the scores
            string url = Globals.BaseUrl + "/as/airgame_rides20.php";
            WWWForm form = new WWWForm();
            form.AddField("version", Globals.GetShortVersionString(), System.Text.Encoding.UTF8);

            bool coolFetchScores = true;

            try
            {
                form.AddField("title", currentSongTitle != null ? currentSongTitle : string.Empty, System.Text.Encoding.UTF8);
                form.AddField("artist", currentSongArtist != null ? currentSongArtist : string.Empty, System.Text.Encoding.UTF8);
                Debug.Log("Fetching scores for title:" + currentSongTitle);
                // A title starting with 'youtube:' is sent again as streamURL with the same fixed
                // duration that SetScoreboard uses for such rides.
                if (currentSongTitle != null && currentSongTitle.ToLower().StartsWith("youtube:"))
                {
                    form.AddField("streamURL", currentSongTitle, System.Text.Encoding.UTF8);
                    form.AddField("duration", 66666);
                }
                else
                {
                    form.AddField("duration", duration);
                }
                form.AddField("density", density);
                if (modeSourceCode != null)
                {
                    form.AddField("source", modeSourceCode, System.Text.Encoding.UTF8);
                }
                if (modeid.HasValue)
                {
                    form.AddField("modeid", (int)modeid.Value);
                }
                // The comment goes in a field chosen by tab: friends, region, or global for any
                // other tab.
                if (!string.IsNullOrEmpty(comment))
                {
                    switch (commentType)
                    {
                        case Leaderboard.tab.friends:
                            form.AddField("comment_friends", comment);
                            break;
                        case Leaderboard.tab.region:
                            form.AddField("comment_regional", comment);
                            break;
                        default:
                            form.AddField("comment", comment);
                            break;
                    }

                }
                form.AddField("username", SteamUserFriends.instance.username, System.Text.Encoding.UTF8);
                form.AddField("steamid", SteamUserFriends.instance.steamid.ToString(), System.Text.Encoding.UTF8);
                form.AddField("session", SteamUserFriends.instance.sessionToken, System.Text.Encoding.UTF8);
                // This reads lastFetchedHexTicket, whereas SetScoreboard and the cheat report ask
                // GetLatestSteamSessionTickett for a ticket.
                form.AddField("steamticket", SteamUserFriends.instance.lastFetchedHexTicket, System.Text.Encoding.UTF8);
                string friendsCSV = SteamUserFriends.instance.GetFriendsCSV();
                form.AddField("steamfriends", friendsCSV != null ? friendsCSV : string.Empty, System.Text.Encoding.UTF8);
                if (currentSongTitle == null || currentSongArtist == null)
                    Debug.Log("error sending scoreboard...title or artist is null. title:" + currentSongTitle + " artist:" + currentSongArtist);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Error trying to fetch score: " + ex);
                coolFetchScores = false;
            }




            // If building the form threw, no request is sent, but the busy flags below are still
            // cleared.
            if (coolFetchScores)
            {
                WWW www = new WWW(url, form);
                yield return www;
                // A network error clears the caches through a null parse even if the key has since
                // changed.
                if (!string.IsNullOrEmpty(www.error))
                {
                    Debug.LogWarning("WWW error: " + www.error);
                    ParseXMLScores(null, numRowsMax, modeSourceCode, currentSongTitle, currentSongArtist);
                    currentScoreboardLoadedTime = Time.realtimeSinceStartup;
                }
                else if (namekey == lastFetchedScoreboardKey)
                {//since this operation was not instant, we confirm that we still need the returned scores.
                    ParseXMLScores(www.text, numRowsMax, modeSourceCode, currentSongTitle, currentSongArtist);
                    currentScoreboardLoadedTime = Time.realtimeSinceStartup;
                }
                www.Dispose();
            }
            
		}
        else
        {
            Debug.Log("Not fetching from server." + namekey + ","+lastFetchedScoreboardKey);
        }
        // Only the coroutine for the current key clears the flag, so a superseded one cannot end
        // the -1 state of a newer fetch.
        if (namekey == lastFetchedScoreboardKey)
            busyGettingScore = false;
        // The global busy flag is cleared by every get, including superseded ones.
        Globals.LeaderboardIsBusy = false;
    }
}
