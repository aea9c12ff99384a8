/*
 * Sets up the local player's Steam session and keeps Steam-side state for the rest of the game: on
 * start it waits for the Steam manager, reads the user, friends and stats, logs in to the game
 * server with a Steam auth ticket, and decides between demo, free and full versions. Profile data
 * for any Steam id is fetched from the Steam community XML feed, cached and handed out through the
 * Messenger event "HandOverSteamUserData". The player's region is resolved only after both the
 * player's own profile and the server's user XML have arrived, then posted back to the server. It
 * also wraps the Steam overlay, the gamepad text input and an offscreen Steam HTML browser, and is
 * reached through the lazily found static instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.ComponentModel;

using UnityEngine;
using AS2;
using Steamworks;
using System.Runtime.InteropServices;

public class SteamUserFriends : MonoBehaviour
{
	#region define

	public enum GameVersions { demo, free, full }
	/// <summary>
	/// Static so every scene reads the same edition. Start replaces it with full or free from
	/// ownership, then may lower free to demo once Steam stats arrive; OnGameplayStart turns demo
	/// into free when the ride limit is reached.
	/// </summary>
	public static GameVersions GameVersion = GameVersions.free;
	
	
	public bool isLoggedIn = false;
	public string username = String.Empty;	
	public string sessionToken = String.Empty;
	/// <summary>
	/// Holds the hex string produced by the most recent GetLatestSteamSessionTickett call,
	/// whichever caller made it.
	/// </summary>
	public string lastFetchedHexTicket;
	public ulong steamid;
	/// <summary>
	/// Filled only on the logged-in path of Start, and only with ids whose relationship is a full
	/// friend; GetFriendsCSV returns an empty string while it is null.
	/// </summary>
	public ulong[] friendids;
	/// <summary>
	/// Set to true only at the end of Start's logged-in path; GetUpdatedStats and GetWebPage wait
	/// on it.
	/// </summary>
	public bool ready = false;
	public bool verifiedOnAudiosurfWebServer = false; 
	
	public bool hasCheckedIfLoggonOn = false;
	public bool failedGettingLoginSession = false;
	public bool steamUnavailable = false;
	
	/// <summary>
	/// Number of rides a demo player may start. With 4 allowed and 3 started, GetDemoSongsRemaining
	/// returns 1; the fourth start turns the demo into free.
	/// </summary>
	private int demoSongsAllowed = 4;

	/// <summary>
	/// The larger of the PlayerPrefs count and the Steam stat count, so clearing only one of the
	/// two stores does not lower it.
	/// </summary>
	private int ridesStarted;
	private int steam_rides_started;
	private int playerprefs_rides_started;
	/// <summary>
	/// Static and set only by OnUserStatsReceived for this app id; CalculateDemoSongsPlayed reads
	/// the Steam stat only once it is true.
	/// </summary>
	private static bool hasReceivedUserStats;

	/// <summary>
	/// The callback objects are kept in fields so their registrations stay alive as long as this
	/// component.
	/// </summary>
	protected Steamworks.Callback<UserStatsReceived_t> m_UserStatsReceived;
	protected Steamworks.Callback<GameOverlayActivated_t> m_GameOverlayActivated;
	protected Steamworks.Callback<GamepadTextInputDismissed_t> m_GamepadTextInputDismissed;
	protected Steamworks.Callback<HTML_StartRequest_t> m_BrowserStartRequest;
	protected Steamworks.Callback<HTML_NeedsPaint_t> m_BrowserNeedsPaint;
	private CallResult<HTML_BrowserReady_t> m_OnCreateBrowser;
	
	/// <summary>
	/// True while Steam's gamepad text entry is showing: set from CaptureGamepadTextInput's result
	/// and cleared when the dismissed callback arrives.
	/// </summary>
	public static bool busyUsingSteamDaisywheel = false;
	
	//user profile extra
	public enum SteamAccountStanding {full,limited,unknown}
	/// <summary>
	/// Profile values parsed from the Steam community XML; any field can be null or unknown when
	/// its element is missing or the avatar download fails.
	/// </summary>
	public struct SteamUserdata
	{
		public string username;
		public Texture2D avatar;
		public SteamAccountStanding accountStanding;
		public string location;
	}
	/// <summary>
	/// One of the two conditions for resolving the region. Whichever of this flag and userSteamData
	/// is set second starts SetUserRegionIfNeeded, so the order in which the server reply and the
	/// profile fetch finish does not matter.
	/// </summary>
	private static bool _hasPotentiallyReceievedRegionIDAndEmailFromAudiosurfServer = false;
	public static bool hasPotentiallyReceievedRegionIDAndEmailFromAudiosurfServer {
		set { 
			_hasPotentiallyReceievedRegionIDAndEmailFromAudiosurfServer = value; 
			if (_hasPotentiallyReceievedRegionIDAndEmailFromAudiosurfServer)
			{
				if (_userSteamData != null)
				{
					// Goes through the static instance because this setter is static;
					// SetUserRegionIfNeeded needs a live component to start its coroutine.
					instance.SetUserRegionIfNeeded();
				}
			}
		}
	}
	
	/// <summary>
	/// Four bytes in blue, green, red, alpha order, the same per-pixel layout as the BGRA buffers
	/// the Steam HTML surface paints.
	/// </summary>
	private struct BGRA
	{
		public byte b;
		public byte g;
		public byte r;
		public byte a;
		public BGRA(byte bB,byte gG,byte rR,byte aA)
		{
			b=bB;
			g=gG;
			r=rR;
			a=aA;
		}
	}
	
	/// <summary>
	/// Values below 1 count as no region, which is what SetUserRegionIfNeededCO checks before it
	/// tries to derive one.
	/// </summary>
	public static int regionID = 0;
	public static string email_address;
	
	private static SteamUserdata? _userSteamData;
	public static SteamUserdata userSteamData {
		set{
			_userSteamData = value;
			// After an assignment the nullable always holds a value, so this effectively waits
			// only on the server flag.
			if (_userSteamData!=null && _hasPotentiallyReceievedRegionIDAndEmailFromAudiosurfServer)
			{
				instance.SetUserRegionIfNeeded();
			}
		}
	}
	
	/// <summary>
	/// Reads every user element of the server reply and copies its regionid and email attributes
	/// into the static fields; if there are several, the last one wins.
	/// </summary>
	public static void TryGetUpdatedUserDataFromXML(string xmlString)
	{
		// Null or empty input returns before the flag is set, so no region lookup is started.
		if (string.IsNullOrEmpty(xmlString))
		{
			return;
		}
		
		try {
			XmlDocument xmlDoc = new XmlDocument();
			// Without a resolver the parser does not fetch external DTDs or entities referenced by
			// the reply.
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(xmlString);
			XmlNode rootNode = xmlDoc.FirstChild;	
			IEnumerator nodesUser = xmlDoc.GetElementsByTagName("user").GetEnumerator();
			
			while (nodesUser.MoveNext())
			{
				XmlNode nodeUser = (XmlNode)nodesUser.Current;
				// A regionid that does not parse leaves regionID at 0, which
				// SetUserRegionIfNeededCO treats as unset. A missing regionid or email attribute
				// throws a NullReferenceException that the catch below logs, and the flag is then
				// not set for that element.
				int.TryParse(nodeUser.Attributes["regionid"].Value, out regionID);
				email_address = nodeUser.Attributes["email"].Value;
				// Setting the property, not the backing field, so that the setter can start the
				// region lookup when the profile is already known.
				hasPotentiallyReceievedRegionIDAndEmailFromAudiosurfServer = true;
			}						
		}
		catch (Exception e) {
			Debug.Log("Error parsing XMl user information:" + e);		
		}
	}


    #endregion

    #region steam achievements

    [System.NonSerialized]
    public string
        as2CommunityApiKey = String.Empty;

    [System.NonSerialized]
    public string
        as2CommunityUserId = String.Empty;

    /// <summary>
    /// Matches a free-text Steam profile location to a region id, returning 0 when nothing matches.
    /// US locations are matched by state code, other places by a country name found anywhere in the
    /// text.
    /// </summary>
    private int GetLocationIDFromLocationString(string locString)
    {
        if (string.IsNullOrEmpty(locString))
        {
            return 0;
        }

        // Loads the region table on first use, since this may run before Start has called
        // LoadRegions.
        if (regions == null)
        {
            LoadRegions();
        }

        locString = locString.ToLower();
        if (locString.Contains("united states"))
        {
            //select random region inside the united states if we can't find a match
            List<int> comma_seperate_ids = new List<int>();
            foreach (KeyValuePair<int, Region> kvp in regions)
            {
                if (kvp.Value.countryCode == "US")
                {
                    // The lowered location is split on commas and spaces and the state code must
                    // equal a whole token. For "Austin, TX, United States" the tokens include
                    // "tx", so a region with state code "TX" returns its index.
                    if (Array.IndexOf(locString.Split(',', ' '), kvp.Value.stateCode.ToLower()) >= 0)
                    {
                        return kvp.Value.index;
                    }
                    else
                    {
                        comma_seperate_ids.Add(kvp.Value.index);
                    }
                }
            }

            // With no state match a random US region is chosen; the integer Random.Range excludes
            // its upper bound and Min keeps the index inside the list.
            int listindex = UnityEngine.Random.Range(0, comma_seperate_ids.Count);
            listindex = UnityEngine.Mathf.Min(listindex, comma_seperate_ids.Count - 1);
            return comma_seperate_ids[listindex];
        }

        foreach (KeyValuePair<int, Region> kvp in regions)
        {
            // Substring test on the lowered country name, so the first region whose name appears
            // anywhere in the text wins, in dictionary enumeration order.
            if (locString.Contains(kvp.Value.name.ToLower()))
            {
                return kvp.Value.index;
            }
        }

        return 0;
    }

    /// <summary>
    /// Fallback when the profile location gives no region: maps the Steam UI language to a fixed
    /// region id by English or native language name, returning 0 for anything else.
    /// </summary>
    private int GetLocationIDFromLanguage(string language)
    {
		Debug.Log("steam language:" + language);
		string lower_language = language.ToLower();
        if (lower_language.Contains("german") || lower_language.Contains("deutsch"))
        {
            return 2;
        }
        if (lower_language.Contains("russian") || lower_language.Contains("русский"))
        {
            return 4;
        }
        if (lower_language.Contains("french") || lower_language.Contains("français"))
        {
            return 6;
        }
        if (lower_language.Contains("swedish") || lower_language.Contains("svnska"))
        {
            return 7;
        }
        if (lower_language.Contains("dutch") || lower_language.Contains("nederlands"))
        {
            return 8;
        }
        if (lower_language.Contains("japanese") || lower_language.Contains("日本人"))
        {
            return 9;
        }
        if (lower_language.Contains("spanish") || lower_language.Contains("español"))
        {
            return 124;
        }
        if (lower_language.Contains("korean") || lower_language.Contains("한국의"))
        {
            return 175;
        }
        return 0;
    }

    /// <summary>
    /// Asks the geo-IP service for XML and, when the country matches, stores a region index in
    /// regionID. For the US the RegionCode element narrows the match to one state.
    /// </summary>
    private IEnumerator SetLocationIDFromGeoService()
    {
        string site = "https://freegeoip.net/xml/";
        WWW geoPage = new WWW(site);
        // Polled once per frame until the request finishes rather than blocking the main thread.
        yield return new WaitForEndOfFrame();
        while (!geoPage.isDone)
        {
            yield return new WaitForEndOfFrame();
        }
        if (string.IsNullOrEmpty(geoPage.error) && !string.IsNullOrEmpty(geoPage.text))
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(geoPage.text);
                XmlNode rootNode = xmlDoc.FirstChild;
                XmlNodeList ipNodes = xmlDoc.GetElementsByTagName("CountryCode");
                if (ipNodes.Count > 0)
                {
                    string country_code = ipNodes[0].InnerText;
                    string state_code = string.Empty;
                    if (country_code == "US")
                    {
                        XmlNodeList stateNodes = xmlDoc.GetElementsByTagName("RegionCode");
                        if (stateNodes.Count > 0)
                        {
                            state_code = stateNodes[0].InnerText;
                        }
                    }

                    foreach (KeyValuePair<int, Region> kvp in SteamUserFriends.regions)
                    {
                        if (kvp.Value.countryCode == country_code)
                        {
                            // With no state code every region of the country matches, so the last
                            // one enumerated is kept.
                            if (string.IsNullOrEmpty(state_code) || kvp.Value.stateCode == state_code)
                            {
                                regionID = kvp.Value.index;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("Error parsing XMl geodata:" + e);
            }
        }


        geoPage.Dispose();
    }

    private void SetUserRegionIfNeeded()
    {
        StartCoroutine(SetUserRegionIfNeededCO());
    }

    /// <summary>
    /// Runs only once the server reply has arrived, and only changes anything when the server gave
    /// no region (regionID below 1) and the player's profile is known.
    /// </summary>
    private IEnumerator SetUserRegionIfNeededCO()
    {
        if (!_hasPotentiallyReceievedRegionIDAndEmailFromAudiosurfServer)
        {
            yield break;
        }

        //set geo if we need to		
        if (_userSteamData != null && regionID < 1)
        {
            string location = _userSteamData.Value.location;

            // Tries the profile location first, then the Steam UI language, then a fixed default,
            // so regionID always ends at 1 or more before it is sent.
            regionID = GetLocationIDFromLocationString(location);
            if (regionID < 1)
            {
                regionID = GetLocationIDFromLanguage(SteamUtils.GetSteamUILanguage());
            }
            if (regionID < 1)
            { //all else failed assume concerned citizen of 64
                regionID = 400;
            }
            // Posts the chosen region back to the server so this lookup is not needed on later
            // logins.
            UpdateUserRegion(regionID);
        }

        yield break;
    }

    private void Awake() { }

    /// <summary>
    /// Listens for gameplay starts only while the component is enabled; OnDisable removes the same
    /// handler so it is not called on a disabled or destroyed object.
    /// </summary>
    private void OnEnable()
    {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
    }

    private void OnDisable()
    {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
    }

    /// <summary>
    /// Reloads both ride counters; the Steam stat is read only when stats have arrived, otherwise
    /// it counts as 0.
    /// </summary>
    private void CalculateDemoSongsPlayed()
    {
        playerprefs_rides_started = PlayerPrefs.GetInt("specialpurpose", 0);
        steam_rides_started = 0;
        if (hasReceivedUserStats)
        {
            SteamUserStats.GetStat("stat_rides_started", out steam_rides_started);
        }

        // just to be safe get highest value
        ridesStarted = Mathf.Max(playerprefs_rides_started, steam_rides_started);
    }

    /// <summary>
    /// Counts one ride in both stores and pushes the Steam stat to the server with StoreStats. The
    /// in-memory counters start from the values loaded by CalculateDemoSongsPlayed, so both are
    /// reloaded before being incremented when that ran.
    /// </summary>
    private void OnGameplayStart()
    {
        //store count in playerprefs 
        playerprefs_rides_started++;
        PlayerPrefs.SetInt("specialpurpose", playerprefs_rides_started);
        //store count in steasudworks
        steam_rides_started++;
        SteamUserStats.SetStat("stat_rides_started", steam_rides_started);
        SteamUserStats.StoreStats();

        ridesStarted = Mathf.Max(playerprefs_rides_started, steam_rides_started);
        // Once the demo limit is reached the edition drops to free for the rest of the session;
        // free and full are never changed here.
        if (GameVersion == GameVersions.demo && ridesStarted >= demoSongsAllowed)
        {
            GameVersion = SteamUserFriends.GameVersions.free;
        }
    }

    /// <summary>
    /// Can go negative when more rides than allowed have been counted.
    /// </summary>
    public int GetDemoSongsRemaining()
    {
        return demoSongsAllowed - ridesStarted;
    }

    /// <summary>
    /// Startup coroutine. It waits until the Steam manager has attempted init, loads regions, reads
    /// login state, ids and name, registers callbacks and requests stats, and sets the edition.
    /// Offline it stops there. Online it also builds the friend list, logs in to the game server
    /// and, for non-owners, decides demo or free.
    /// </summary>
    private IEnumerator Start()
    {
        // Polls each frame because SteamManagerAS2 sets this flag when it finishes, on its own
        // schedule.
        while (!SteamManagerAS2.hasFinishedAttemptingInit)
        {
            yield return new WaitForEndOfFrame();
        }

        if (!SteamManagerAS2.Initialized)
        {
            Debug.Log("error SteamInterface startup failed!");
            Application.LoadLevel("alphadump");
            yield return new WaitForSeconds(5f);
        }

        LoadRegions();

        isLoggedIn = SteamUser.BLoggedOn();
        if (!isLoggedIn)
        {
            Debug.LogError("Steam user not logged in. Offline mode assumed");
        }
        hasCheckedIfLoggonOn = true;

        steamid = SteamUser.GetSteamID().m_SteamID;

        // The result is ignored here: on a first call the cache is empty, so this starts the
        // profile fetch, whose completion sets userSteamData for this user.
        SteamUserdata? thisUserdata = GetSteamUserdataFromSteamid(steamid);

        username = String.Copy(SteamFriends.GetPersonaName());


        # region register callbacks
        // Callbacks are registered before RequestCurrentStats so the stats reply is not missed.
        m_UserStatsReceived = Steamworks.Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
        m_GameOverlayActivated = Steamworks.Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);
        m_GamepadTextInputDismissed = Steamworks.Callback<GamepadTextInputDismissed_t>.Create(OnGamepadTextInputDismissed);
        m_OnCreateBrowser = CallResult<HTML_BrowserReady_t>.Create(OnCreateBrowser);
        m_BrowserStartRequest = Steamworks.Callback<HTML_StartRequest_t>.Create(OnBrowserStartRequest);
        m_BrowserNeedsPaint = Steamworks.Callback<HTML_NeedsPaint_t>.Create(OnBrowserNeedsPaint);
        #endregion


        SteamUserStats.RequestCurrentStats();


        SteamAPI.RestartAppIfNecessary(SteamManagerAS2.appid);


        bool isFullVersion = SteamManagerAS2.fullGameOwned;
        if (isFullVersion)
        {
            GameVersion = SteamUserFriends.GameVersions.full;
        }
        else
        {
            GameVersion = SteamUserFriends.GameVersions.free;
        }

        // Without a Steam login no ticket or friend ids can be used, so ready stays false on this
        // path.
        if (!isLoggedIn)
        {
            //we cannot use steamids, endless attempting to verifyp
            yield break;
        }

        int friendCount = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagAll);
        List<ulong> friendids_list = new List<ulong>();

        for (int i = 0; i < friendCount; i++)
        {
            CSteamID friendSteamId = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagAll);
            EFriendRelationship friendRelationship = SteamFriends.GetFriendRelationship(friendSteamId);

            // Only full friends go into friendids; blocked, pending and other relationships from
            // the all-flags list are skipped.
            if (friendRelationship == EFriendRelationship.k_EFriendRelationshipFriend)
            {
                friendids_list.Add(friendSteamId.m_SteamID);
                string avatarTextureId = SteamFriends.GetFriendPersonaName(friendSteamId);
            }
        }

        friendids = friendids_list.ToArray();

        string latest_xml_steamticket = GetLatestSteamSessionTickett();

        Debug.Log("attemting login with verified steam id");
        // Waits for the whole login request, so sessionToken and failedGettingLoginSession are set
        // before the edition check below.
        yield return StartCoroutine(AttemptLoginWithVerifiedSteamID_CO(latest_xml_steamticket, steamid));
        Debug.Log("done attemting login with verified steam id");

        // Non-owners wait at most 3 real seconds for stats. If they have not arrived, the edition
        // set above (free) is left as is.
        if (!isFullVersion)
        {
            //get stat with three seconds wait time
            float waitStartTime = Time.realtimeSinceStartup;
            while (!hasReceivedUserStats)
            {
                yield return new WaitForEndOfFrame();
                if (Time.realtimeSinceStartup - waitStartTime > 3f)
                {
                    break;
                }
            }

            if (hasReceivedUserStats)
            {
                CalculateDemoSongsPlayed();
                if (ridesStarted >= demoSongsAllowed)
                {
                    GameVersion = SteamUserFriends.GameVersions.free;
                }
                else
                {
                    GameVersion = SteamUserFriends.GameVersions.demo;
                }
            }
        }

        ready = true;
    }

    public void GetUpdatedStats()
    {
        if (ready)
        {
            SteamUserStats.RequestCurrentStats();
        }
    }

    /// <summary>
    /// Steam may report stats for other game ids, so only this app's reply marks stats as received.
    /// </summary>
    private void OnUserStatsReceived(UserStatsReceived_t pCallback)
    {
        if (pCallback.m_nGameID == (ulong)SteamManagerAS2.appid)
        {
            hasReceivedUserStats = true;
        }
    }

    #region user profile

    /// <summary>
    /// Cache of fetched profiles keyed by Steam id, created on the first fetch; entries are never
    /// removed here.
    /// </summary>
    private Dictionary<ulong, SteamUserdata> userDatas;

    public static bool blockSteamAvatarImageDownloads = false;

    /// <summary>
    /// Returns a cached profile at once, otherwise returns null and starts a fetch whose result
    /// arrives later through "HandOverSteamUserData".
    /// </summary>
    public SteamUserdata? GetSteamUserdataFromSteamid(ulong steamid)
    {
		if (userDatas!=null && userDatas.ContainsKey(steamid))
		{
			return userDatas[steamid];
		}
		else
		{
			StartCoroutine(GetSteamUserdataFromSteamidCO(steamid));
			return null;
		}		
    }
	
    /// <summary>
    /// Number of profile fetches in flight, used to keep at most six web requests running at once.
    /// </summary>
    private int queuedUserWebFetches = 0;
    /// <summary>
    /// URLs currently being fetched, so a second request for the same id waits for the first
    /// instead of downloading again.
    /// </summary>
    private List<string> downloadingURLs = null;
	
    private IEnumerator GetSteamUserdataFromSteamidCO(ulong sid)
    {
        if (userDatas == null)
        {
            userDatas = new Dictionary<ulong, SteamUserdata>();
        }

        // Waiting a frame lets the caller of GetSteamUserdataFromSteamid return and subscribe
        // before a cached result is broadcast.
        yield return new WaitForEndOfFrame();

        //return result immediately if we have it on file
        bool has_user_data_on_file = userDatas.ContainsKey(sid);
        if (has_user_data_on_file)
        {
            Messenger<ulong, SteamUserdata>.Broadcast("HandOverSteamUserData", sid, userDatas[sid], MessengerMode.DONT_REQUIRE_LISTENER);
            yield break;
        }

        yield return new WaitForEndOfFrame();

        if (downloadingURLs == null)
        {
            downloadingURLs = new List<string>();
        }

        string url = "https://steamcommunity.com/profiles/" + sid + "/?xml=1";

        if (downloadingURLs.Contains(url))
        {
            // Duplicate request: checks once a second until the other fetch stores the profile or
            // gives up. If it failed, nothing is broadcast.
            while (!userDatas.ContainsKey(sid) && downloadingURLs.Contains(url))
            {
                yield return new WaitForSeconds(1f);
            }
            if (!userDatas.ContainsKey(sid))
            {
                yield break;
            }
            Messenger<ulong, SteamUserdata>.Broadcast("HandOverSteamUserData", sid, userDatas[sid], MessengerMode.DONT_REQUIRE_LISTENER);
            yield break;
        }
        downloadingURLs.Add(url);

        // All coroutines run on the main thread, so this check and the increment below cannot
        // interleave, and the limit holds at six requests.
        while (queuedUserWebFetches > 5)
        {
            yield return new WaitForEndOfFrame();
        }
        queuedUserWebFetches++;

        //FETCH XML FROM STEAM COMMUNITY
        WWW www = new WWW(url);

        yield return new WaitForEndOfFrame();

        while (!www.isDone)
        {
            yield return new WaitForEndOfFrame();
        }

        if (string.IsNullOrEmpty(www.error) && !string.IsNullOrEmpty(www.text))
        {

            //check for error response
            string arrowsll = www.text;
            string lowerCaseString = arrowsll.ToLower();

            bool isErrorHTML = false;
            // Steam can answer a profile URL with an HTML error page instead of XML, so such
            // replies are dropped before parsing.
            if (lowerCaseString.Contains("<!doctype html") || lowerCaseString.Contains("steam community :: error") || lowerCaseString.Contains("content=\"text/html"))
            {
                isErrorHTML = true;
            }

            if (!isErrorHTML)
            {
                bool isDoneParsingXML = false;
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                //Sending XML loading to BackgroundWorker prevents hogging the main thread, which can cause hangs in areas with flakey internet connections.
                BackgroundWorker LoadXMLBackground = new BackgroundWorker();
                // The worker only parses; it sets doc to null on a parse error, and every read of
                // the document happens back on the main thread after isDoneParsingXML is set.
                LoadXMLBackground.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    //READ XML HERE!
                    try
                    {
                        doc.LoadXml(arrowsll);
                    }
                    catch (Exception)
                    {
                        doc = null;
                    }
                };
                LoadXMLBackground.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    isDoneParsingXML = true;
                };
                LoadXMLBackground.RunWorkerAsync();
                while (!isDoneParsingXML)
                {
                    yield return new WaitForEndOfFrame();
                }

                if (doc != null)
                {
                    XmlNodeList steamNameNodes = doc.GetElementsByTagName("steamID");
                    string username = null;
                    if ((steamNameNodes != null) && (steamNameNodes.Count > 0))
                    {
                        username = steamNameNodes[0].InnerText;
                    }


                    XmlNodeList limitedAccountNodes = doc.GetElementsByTagName("isLimitedAccount");
                    SteamAccountStanding sas = SteamAccountStanding.unknown;
                    if ((limitedAccountNodes != null) && (limitedAccountNodes.Count > 0))
                    {
                        int tempLimited = 0;
                        // A missing or non-numeric value parses as 0 and gives full; any positive
                        // number gives limited.
                        int.TryParse(limitedAccountNodes[0].InnerText, out tempLimited);
                        sas = ((tempLimited > 0) ? SteamAccountStanding.limited : SteamAccountStanding.full);
                    }

                    XmlNodeList locationNodes = doc.GetElementsByTagName("location");
                    string publicCommunityLocation = null;
                    if ((locationNodes != null) && (locationNodes.Count > 0))
                    {
                        publicCommunityLocation = locationNodes[0].InnerText;
                    }

                    Texture2D avatarTexture = null;
                    XmlNodeList avatars = doc.GetElementsByTagName("avatarMedium");
                    // The avatar is downloaded only when the profile names one and downloads are
                    // not blocked; on error the profile keeps a null avatar.
                    if (avatars != null && avatars.Count > 0 && !blockSteamAvatarImageDownloads)
                    {
                        string avatarUrl = avatars[0].InnerText;
                        //FETCH AVATAR IMAGE FROM STEAM COMMUNITY
                        WWW www_avatar = new WWW(avatarUrl);
                        yield return new WaitForEndOfFrame();

                        while (!www_avatar.isDone)
                        {
                            yield return new WaitForEndOfFrame();
                        }

                        if (string.IsNullOrEmpty(www_avatar.error) && www_avatar.texture != null)
                        {
                            avatarTexture = www_avatar.texture;
                        }

                        www_avatar.Dispose();
                    }


                    SteamUserdata userData = new SteamUserdata();
                    userData.username = username;
                    userData.avatar = avatarTexture;
                    userData.accountStanding = sas;
                    userData.location = publicCommunityLocation;

                    userDatas[sid] = userData;

                    // Assigning the player's own profile goes through the userSteamData setter,
                    // which may start the region lookup.
                    if (sid == steamid)
                    {
                        userSteamData = userData;
                    }

                    Messenger<ulong, SteamUserdata>.Broadcast("HandOverSteamUserData", sid, userData, MessengerMode.DONT_REQUIRE_LISTENER);
                }

            }
        }

        // Always reached after the request, so the in-flight count and the URL list are released
        // even when the reply was an error page or unparsable; waiting duplicates then give up.
        www.Dispose();
        queuedUserWebFetches--;
        downloadingURLs.Remove(url);
    }

    #endregion

    #region steam browser
    private bool awaitingBrowser = true;
    public static Texture2D steamBrowserTex;



    private Steamworks.HHTMLBrowser myEmbeddedSteamBrowser;

    /// <summary>
    /// Allows every navigation the embedded browser asks to start.
    /// </summary>
    private void OnBrowserStartRequest(HTML_StartRequest_t value)
    {
        SteamHTMLSurface.AllowStartRequest(value.unBrowserHandle, true);
    }
    /// <summary>
    /// Copies each painted BGRA frame from Steam's native buffer into a Unity texture that others
    /// read through steamBrowserTex.
    /// </summary>
    private void OnBrowserNeedsPaint(HTML_NeedsPaint_t value)
    {

        Debug.Log("page Width:" + value.unWide + " Page.Height:" + value.unTall);
        Debug.Log("page pixels:" + value.pBGRA);

        // Four bytes per pixel: an 800 by 600 page needs 800 × 600 × 4 = 1,920,000 bytes.
        int size = (int)(value.unWide * value.unTall) * 4;

        byte[] rgbValues = new byte[size];

        Marshal.Copy(value.pBGRA, rgbValues, 0, size);

        // The texture is rebuilt only when the page size changes, and the old one is destroyed so
        // its GPU memory is released.
        if (steamBrowserTex == null || (steamBrowserTex.width != value.unWide || steamBrowserTex.height != value.unTall))
        {
            if (steamBrowserTex != null)
            {
                UnityEngine.Object.Destroy(steamBrowserTex);
            }
            steamBrowserTex = new Texture2D((int)value.unWide, (int)value.unTall, TextureFormat.BGRA32, false);
        }

        steamBrowserTex.LoadRawTextureData(rgbValues);

        steamBrowserTex.Apply();
    }
    private void OnCreateBrowser(HTML_BrowserReady_t value, bool bIOFailure)
    {
        // Called through m_OnCreateBrowser once CreateBrowser completes; clearing awaitingBrowser
        // releases the wait in GetWebPage.
        myEmbeddedSteamBrowser = value.unBrowserHandle;
        awaitingBrowser = false;
    }
    /// <summary>
    /// Waits for login, creates a Steam HTML browser, sizes it and loads the URL, then removes the
    /// browser and shuts the surface down after 5 seconds. Frames painted during that time land in
    /// steamBrowserTex.
    /// </summary>
    public IEnumerator GetWebPage(string url, uint width, uint height)
    {
        while (!ready)
        {
            yield return new WaitForEndOfFrame();
        }
        SteamHTMLSurface.Init();

        awaitingBrowser = true;
        SteamAPICall_t myBrowserRequest = SteamHTMLSurface.CreateBrowser("", null);
        // Binds the asynchronous create call to OnCreateBrowser, which stores the handle used
        // below.
        m_OnCreateBrowser.Set(myBrowserRequest);
        while (awaitingBrowser)
        {
            yield return new WaitForEndOfFrame();
        }
        SteamHTMLSurface.SetSize(myEmbeddedSteamBrowser, width, height);
        SteamHTMLSurface.LoadURL(myEmbeddedSteamBrowser, url, null);

        yield return new WaitForSeconds(5f);
        SteamHTMLSurface.RemoveBrowser(myEmbeddedSteamBrowser);
        SteamHTMLSurface.Shutdown();
    }
    private float prevBrowseToTime = 0f;
    /// <summary>
    /// Ignores calls within 1.5 seconds of the last accepted one, so repeated clicks open one page.
    /// </summary>
    public void BrowseTo(string url, bool forceOpenInOverlay = false)
    {
        if (Time.realtimeSinceStartup - prevBrowseToTime > 1.5f)
        {
            prevBrowseToTime = Time.realtimeSinceStartup;
            Debug.Log("BROWSE TO:" + url);
            if (forceOpenInOverlay)
            {
                SteamFriends.ActivateGameOverlayToWebPage(url, EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
            }
            else
            {
                // SoundCloud links, and every link in the editor, open in the system browser; the
                // rest open in the Steam overlay.
                if (url.StartsWith("https://soundcloud.com") || url.StartsWith("http://soundcloud.com") || UnityEngine.Application.isEditor)
                {
                    Application.OpenURL(url);
                }
                else
                {
                    SteamFriends.ActivateGameOverlayToWebPage(url, EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
                }
            }
        }
    }
    #endregion
    #region steam session

    /// <summary>
    /// Requests a Steam auth session ticket and returns it as uppercase hex with no separators;
    /// bytes 0x0A, 0xFF become "0A-FF" from BitConverter and then "0AFF".
    /// </summary>
    public string GetLatestSteamSessionTickett()
    {
        byte[] cryptedTicket = new byte[1024];
        uint cryptedTicketLength;

        // Steam writes into the 1024-byte buffer and reports the real length, and only that prefix
        // is copied out below.
        HAuthTicket hAuthTicket = SteamUser.GetAuthSessionTicket(cryptedTicket, cryptedTicket.Length, out cryptedTicketLength);

        var ticketWithFriendsBytes = new byte[cryptedTicketLength];
        for (int i = 0; i < cryptedTicketLength; i++)
        {
            ticketWithFriendsBytes[i] = cryptedTicket[i];
        }

        string hexString = BitConverter.ToString(ticketWithFriendsBytes);
        hexString = hexString.Replace("-", string.Empty);

        cryptedTicket = null;

        lastFetchedHexTicket = hexString;

        return hexString;
    }

    /// <summary>
    /// Joins friend ids with commas and no trailing comma: ids 11, 22, 33 give "11,22,33".
    /// </summary>
    public string GetFriendsCSV()
    {
        string friendsCSV = String.Empty;
        if (friendids != null)
        {
            for (int i = 0; i < friendids.Length; i++)
            {
                if (i > 0)
                {
                    friendsCSV += ",";
                }
                friendsCSV += (friendids[i]).ToString();
            }
        }
        return friendsCSV;
    }

    /// <summary>
    /// Reads the login reply: each session element supplies the token and marks the server login
    /// verified, and user elements may supply community key and id. The failure flag depends only
    /// on whether a token is held afterwards, so a failed parse with an earlier token still counts
    /// as logged in.
    /// </summary>
    public void TryGetUpdatedSessionFromXML(string xmlString)
    {
        if (!string.IsNullOrEmpty(xmlString))
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xmlString);
                XmlNode rootNode = xmlDoc.FirstChild;
                IEnumerator nodes = xmlDoc.GetElementsByTagName("session").GetEnumerator();
                IEnumerator nodesUser = xmlDoc.GetElementsByTagName("user").GetEnumerator();

                while (nodes.MoveNext())
                {
                    XmlNode node = (XmlNode)nodes.Current;
                    sessionToken = node.Attributes["token"].Value;
                    verifiedOnAudiosurfWebServer = true;
                }

                while (nodesUser.MoveNext())
                {
                    XmlNode nodeUser = (XmlNode)nodesUser.Current;
                    // These attributes are optional, so each is checked before reading, unlike the
                    // token attribute above.
                    if (nodeUser.Attributes["as2communityapikey"] != null)
                    {
                        as2CommunityApiKey = nodeUser.Attributes["as2communityapikey"].Value;
                    }
                    if (nodeUser.Attributes["as2userid"] != null)
                    {
                        as2CommunityUserId = nodeUser.Attributes["as2userid"].Value;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("Error parsing login XMl:" + e);
                Debug.Log("Original XML: " + xmlString);
            }
        }

        if (string.IsNullOrEmpty(sessionToken))
        {
            failedGettingLoginSession = true;
        }
        else
        {
            failedGettingLoginSession = false;
        }
    }

    /// <summary>
    /// Posts the player's name, current session token, Steam id, hex ticket and friend list to the
    /// server's Steam login endpoint, and passes a successful reply to TryGetUpdatedSessionFromXML.
    /// </summary>
    private IEnumerator AttemptLoginWithVerifiedSteamID_CO(string hexTicket, ulong steamid)
    {
        float attemptLoginStartTime = Time.realtimeSinceStartup;

        WWWForm myForm = new WWWForm();
        myForm.AddField("version", Globals.GetShortVersionString());
        myForm.AddField("username", username, Encoding.UTF8);
        myForm.AddField("session", sessionToken, Encoding.UTF8);
        myForm.AddField("steamid", steamid.ToString(), Encoding.UTF8);
        myForm.AddField("steamticket", hexTicket, Encoding.UTF8);
        myForm.AddField("steamfriends", GetFriendsCSV(), Encoding.UTF8);

        string baseurl = Globals.BaseUrl;
        string url = baseurl + "/as/airgame_steamAuthenticate4.php"; //**NEW BETTER URL
        WWW www = new WWW(url, myForm);

        // Yielding the request suspends the coroutine until the download completes.
        yield return www;

        if (string.IsNullOrEmpty(www.error))
        {
            TryGetUpdatedSessionFromXML(www.text);
        }
        else
        {
            Debug.LogError("ERROR: AttemptLoginWithVerifiedSteamID_CO www error:" + www.error);
        }

        if (Application.isEditor)
        {
            Debug.Log("Steam login returned XML:" + www.text);
        }

        www.Dispose();

        float attemptLoginTime = Time.realtimeSinceStartup - attemptLoginStartTime;
        Debug.Log("took " + attemptLoginTime + " seconds to login with verified steamid");
    }
    #endregion

    #region steam overlay

    /// <summary>
    /// Tells listeners through "SteamOverlay" when the overlay opens or closes. On close it also
    /// checks for new workshop subscriptions, which may have been added from the overlay.
    /// </summary>
    private void OnGameOverlayActivated(GameOverlayActivated_t value)
    {
        if (SteamManagerAS2.Initialized)
        {
            if (Convert.ToBoolean(value.m_bActive) == true)
            {
                Debug.Log("Steam Overlay activated");
                Messenger<bool>.Broadcast("SteamOverlay", true, MessengerMode.DONT_REQUIRE_LISTENER);
            }
            else
            {
                Debug.Log("Steam Overlay de-activated");
                Messenger<bool>.Broadcast("SteamOverlay", false, MessengerMode.DONT_REQUIRE_LISTENER);
                SteamWorkshop.instance.CheckForNewSubscriptions();
            }
        }

    }

    /// <summary>
    /// Clears the busy flag first, then broadcasts the entered text, or an empty string when the
    /// player cancelled.
    /// </summary>
    private void OnGamepadTextInputDismissed(GamepadTextInputDismissed_t value)
    {
        busyUsingSteamDaisywheel = false;
        string result = null;
        if ((bool)value.m_bSubmitted)
        {
            uint gtLength = SteamUtils.GetEnteredGamepadTextLength();
            // The extra one leaves room for the terminating character Steam writes.
            SteamUtils.GetEnteredGamepadTextInput(out result, (gtLength + 1));
        }
        if (result == null) { result = string.Empty; }
        Messenger<string>.Broadcast("GamepadTextEntered", result);
    }

    /// <summary>
    /// Shows Steam's gamepad text entry and returns whether it opened; the text arrives later in
    /// OnGamepadTextInputDismissed.
    /// </summary>
    public bool CaptureGamepadTextInput(string description, uint maxCharCount, bool isPassword = false, bool multiLine = false)
    {
        string existingText = string.Empty;
        busyUsingSteamDaisywheel = SteamUtils.ShowGamepadTextInput((isPassword ? EGamepadTextInputMode.k_EGamepadTextInputModePassword : EGamepadTextInputMode.k_EGamepadTextInputModeNormal),
                                                                   (multiLine ? EGamepadTextInputLineMode.k_EGamepadTextInputLineModeMultipleLines : EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine),
                                                                   description, maxCharCount, existingText);
        return busyUsingSteamDaisywheel;
    }
    #endregion

    public void UpdateUserRegion(int regionID)
    {
        StartCoroutine(UpdateUserRegionCO(regionID));
    }

    /// <summary>
    /// Sends the given region with a fresh ticket and the current session to the account update
    /// endpoint. The parameter, not the static field, is sent, and the reply is only logged.
    /// </summary>
    private IEnumerator UpdateUserRegionCO(int regionID)
    {
        string tickett = instance.GetLatestSteamSessionTickett();

        string url = Globals.BaseUrl + "/as/airgame_updateaccount8.php";
        WWWForm form = new WWWForm();

        form.AddField("username", instance.username, Encoding.UTF8);
        form.AddField("regionid", (int)regionID);
        form.AddField("steamid", instance.steamid.ToString(), Encoding.UTF8);
        form.AddField("session", instance.sessionToken, Encoding.UTF8);
        form.AddField("steamticket", tickett, Encoding.UTF8);

        WWW www = new WWW(url, form);
        yield return www;
        Debug.Log("Returned From updating email address emailaddress");
        Debug.Log(www.text);
        www.Dispose();
    }

    public void UpdateUserEmailAddress(string emailAddress, GameObject goToActivateOnSuccess)
    {
        SteamAchievements.instance.Report_HasEnteredDethronedEmailAlertAddress();

        StartCoroutine(UpdateUserEmailAddressCO(emailAddress, goToActivateOnSuccess));
    }

    /// <summary>
    /// Shows the busy animation around the request and treats any reply without a transport error
    /// as success, then shows the given object for 2 seconds.
    /// </summary>
    private IEnumerator UpdateUserEmailAddressCO(string emailAddress, GameObject goToActivateOnSuccess)
    {
        Messenger<int>.Broadcast("ShowBusyAnimation", 6);

        string tickett = instance.GetLatestSteamSessionTickett();

        string url = Globals.BaseUrl + "/as/airgame_updateaccount8.php";
        WWWForm form = new WWWForm();

        form.AddField("username", instance.username, Encoding.UTF8);
        form.AddField("email", emailAddress, Encoding.UTF8);
        form.AddField("steamid", instance.steamid.ToString(), Encoding.UTF8);
        form.AddField("session", instance.sessionToken, Encoding.UTF8);
        form.AddField("steamticket", tickett, Encoding.UTF8);

        WWW www = new WWW(url, form);
        yield return www;
        Debug.Log("Returned From updating email address emailaddress");
        Debug.Log(www.text);
        bool updateSucceeded = string.IsNullOrEmpty(www.error);
        www.Dispose();

        Messenger<int>.Broadcast("HideBusyAnimation", 6);
        // On failure the busy animation is already hidden and the success object is never shown.
        if (!updateSucceeded)
        {
            yield break;
        }
        goToActivateOnSuccess.SetActive(true);
        yield return new WaitForSeconds(2f);
        goToActivateOnSuccess.SetActive(false);
    }

    public struct Region
    {
        public string countryCode;
        public string stateCode;
        public string name;
        public int index;

        public Region(string cc, string sc, string namein, int id)
        {
            countryCode = cc;
            stateCode = sc;
            name = namein;
            index = id;
        }
    }

    /// <summary>
    /// Region table keyed by region id, filled by LoadRegions and read by both location lookups.
    /// </summary>
    public static Dictionary<int, Region> regions;

    /// <summary>
    /// Rebuilds the region table from regions.xml in streaming assets. The state code attribute is
    /// optional and left null when absent; countryCode, countryName and id are read without a
    /// check, so a region element missing one of them throws. An id that does not parse becomes 0,
    /// and a repeated id overwrites the earlier entry.
    /// </summary>
    public void LoadRegions()
    {
        string filepath = Path.Combine(Application.streamingAssetsPath, "regions.xml");
        string xmltext = File.ReadAllText(filepath);
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(xmltext);

        regions = new Dictionary<int, Region>();

        XmlNodeList regionnodes = xmlDoc.GetElementsByTagName("region");
        if ((regionnodes != null) && (regionnodes.Count > 0))
        {
            IEnumerator enum_regionnodes = regionnodes.GetEnumerator();
            while (enum_regionnodes.MoveNext())
            {
                XmlNode curr_node = (XmlNode)enum_regionnodes.Current;

                string countryCode = curr_node.Attributes["countryCode"].Value;
                string stateCode = null;
                XmlNode state_node = curr_node.Attributes["stateCode"];
                if (state_node != null)
                {
                    stateCode = state_node.Value;
                }
                string countryName = curr_node.Attributes["countryName"].Value;
                int regionId = 0;
                int.TryParse(curr_node.Attributes["id"].Value, out regionId);
                regions[regionId] = new Region(countryCode, stateCode, countryName, regionId);
            }
        }
    }

    private static SteamUserFriends s_Instance;

    /// <summary>
    /// Finds the component in the scene on first use and caches it; returns null when none exists,
    /// with a warning only in the editor.
    /// </summary>
    public static SteamUserFriends instance
    {
        get
        {
            if (s_Instance == null)
            {
                s_Instance = GameObject.FindObjectOfType(typeof(SteamUserFriends)) as SteamUserFriends;
                if ((s_Instance == null) && (Application.isEditor))
                {
                    Debug.LogWarning("Could not locate a SteamUserFriends object. You should have exactly one SteamUserFriends in the scene.");
                }
            }

            return s_Instance;
        }
    }

    /// <summary>
    /// Same lookup as instance without the warning, so callers can test for the component quietly.
    /// </summary>
    public static bool Exists()
    {
        if (s_Instance == null) { s_Instance = GameObject.FindObjectOfType(typeof(SteamUserFriends)) as SteamUserFriends; }
        if (s_Instance != null)
        {
            return true;
        }

        return false;
    }
    #endregion
    public static string vrKeyboardText = String.Empty;

}
