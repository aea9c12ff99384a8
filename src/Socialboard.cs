/*
 * Builds a gamepad-navigable menu of five social song boards from
 * SocialContent.instance.socialBoards, and reacts to browsing, selecting and playing their rows.
 * Start launches PopulateBoards, which waits for the social content, creates one container per
 * board, fills the featured board first and the rest one per frame, then shows the board named by
 * currentBoard. Each board's rows are stored in boardRows under the same key as its container and
 * scroll list, and a list item's index (or a play button's steamid field) is that row's position.
 * Update, OnListItemSelected and EntryButtonClicked use that position to find the entry in
 * boardRows[currentBoard]. Album art coroutines share the ASDatabase art cache and the
 * imageURLsAlreadyDownloading list. Rival rows whose Steam data isn't known yet wait in
 * sudReceivers until a HandOverSteamUserData message fills them in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class Socialboard : MonoBehaviour
{
    public GameObject prefab_ListItem;
    /// <summary>
    /// Real time since startup, in seconds, recorded when Start runs.
    /// </summary>
    public float startTime;
    /// <summary>
    /// Navigation target to the right of every list item, read from the leaderboard object in
    /// Start.
    /// </summary>
    UIGamepadCompass leaderboardCompass;
    /// <summary>
    /// Image URL of the first song-of-the-day row, recorded by PopulateBoard.
    /// </summary>
    String songOfTheDayImageURL;
    /// <summary>
    /// Link of the first song-of-the-day row. OpenSongOfTheDayURL opens it, and
    /// PlugAlbumArtIntoEntry compares a song's Link with it to detect the song of the day.
    /// </summary>
    String songOfTheDayURL;
    /// <summary>
    /// Board name to container object, created in PopulateBoards. ActivateCurrentBoard enables only
    /// the container whose key equals currentBoard.
    /// </summary>
    Dictionary<string, GameObject> boards;
    /// <summary>
    /// Board name to the rows shown on that board, in list order. A row's position equals its list
    /// item index, so entries changed later are written back at the same position.
    /// </summary>
    Dictionary<string, List<SocialContent.SocialboardEntry>> boardRows;
    public UISlider slider;
    public GameObject scrollListPrefab;
    public GameObject scrollListItemPrefab;
    public GameObject soundCloudIcon;
    public UIGamepadCompass[] tabs;
    public Leaderboard leaderboard;
    /// <summary>
    /// One scroll list per board name, created the first time PopulateBoard sees that name and
    /// cleared and refilled on later calls.
    /// </summary>
    Dictionary<String, UIScrollList> scrollLists;
    /// <summary>
    /// A list item waiting for a rival's Steam user data, with the alert type that ApplySUD needs
    /// to word its message.
    /// </summary>
    public struct SUDReceiver
    {
        public int rivalAlertType;
        public GameObject go;
        public String timestamp;
    }
    /// <summary>
    /// Picture URLs with a download in progress. A PlugAlbumArtIntoEntry coroutine that finds its
    /// URL here polls the cache instead of downloading it again. Created lazily.
    /// </summary>
    private List<String> imageURLsAlreadyDownloading;
    /// <summary>
    /// Set once the background has been chosen, either from song-of-the-day art or by the 4-second
    /// default, so whichever happens second does not override the first.
    /// </summary>
    bool hasSetSongOfTheDayBackgroundArtToBackgroundImage = false;
    /// <summary>
    /// Becomes true on the first row selection. After that, Update stops changing the background on
    /// hover.
    /// </summary>
    bool listItemHasBeenSelected = false;

    /// <summary>
    /// Key into boards, boardRows and scrollLists. The SetBoard_ methods change it.
    /// </summary>
    public string currentBoard = "featured";
    /// <summary>
    /// -1 means nothing has been hovered yet. Update only does work when the hovered index differs
    /// from this value.
    /// </summary>
    int currentlyHoveredRow = -1;

    /// <summary>
    /// The item added just before the current one in PopulateBoard, used to link up and down
    /// navigation. It is reset at the start of each board.
    /// </summary>
    UIGamepadCompass prevAddedListItemCompass;
    /// <summary>
    /// Rival Steam id to the items that need that rival's data. Several rows for the same rival
    /// share one list.
    /// </summary>
    private Dictionary<ulong, List<SUDReceiver>> sudReceivers;
    /// <summary>
    /// Turned on a short delay after all boards are populated. Update changes the background on
    /// hover only while it is true.
    /// </summary>
    private bool allowBackgroundImageChanging = false;

    /// <summary>
    /// Clears the leaderboard's song and asks SocialContent to refetch if needed, then starts
    /// PopulateBoards (which waits for content) and a 4-second fallback for the background image.
    /// </summary>
    void Start()
    {
        startTime = Time.realtimeSinceStartup;
        LeaderboardData.instance.setNoSong();

        var sc = SocialContent.instance;
        sc.ReFetchIfNeeded();

        StartCoroutine(PopulateBoards());
        leaderboardCompass = leaderboard.gameObject.GetComponent<UIGamepadCompass>();
        slider.gameObject.SetActive(false);

        StartCoroutine(SetDefaultBackgroundImageIfSongOfTheDayImageTakesTooLong());

    }

    /// <summary>
    /// After 4 seconds of game time (WaitForSeconds is scaled), broadcasts the default background
    /// if the song-of-the-day art hasn't arrived. It then sets the flag so art arriving later is
    /// not broadcast.
    /// </summary>
    IEnumerator SetDefaultBackgroundImageIfSongOfTheDayImageTakesTooLong() {
        yield return new WaitForSeconds(4);
        if (hasSetSongOfTheDayBackgroundArtToBackgroundImage == false) {
            Messenger.Broadcast("SetDefaultBackgroundScreenshot", MessengerMode.DONT_REQUIRE_LISTENER);
            hasSetSongOfTheDayBackgroundArtToBackgroundImage = true;
        }
    }

    /// <summary>
    /// Paired with the removal in OnDisable, so Steam user data is only applied to list items while
    /// this component is enabled.
    /// </summary>
    private void OnEnable()
    {
        Messenger<ulong, SteamUserFriends.SteamUserdata>.AddListener("HandOverSteamUserData", OnHandOverSteamUserData);
    }

    private void OnDisable()
    {
        Messenger<ulong, SteamUserFriends.SteamUserdata>.RemoveListener("HandOverSteamUserData", OnHandOverSteamUserData);
    }

    /// <summary>
    /// Does nothing until PopulateBoard has found a song-of-the-day row and recorded its link.
    /// </summary>
    public void OpenSongOfTheDayURL() {
        if (songOfTheDayURL != null) {
            SteamUserFriends.instance.BrowseTo(songOfTheDayURL, false);
        }
    }
    
    /// <summary>
    /// Enables only the container matching currentBoard and disables all the others. If
    /// PopulateBoards hasn't created the containers yet, nothing is enabled and the slider is left
    /// as it is.
    /// </summary>
    void ActivateCurrentBoard()
    {
        GameObject board = null;

        if (boards != null)
        {
            foreach (var kvp in boards)
            {
                var active = false;
                if (kvp.Key == currentBoard)
                {
                    active = true;
                    board = kvp.Value;
                }

                kvp.Value.SetActive(active);
            }
        }

        if (board != null)
        {
            // Slider only when the list is longer than 10 items, e.g. 11 items show it and 10 hide
            // it.
            if (board.GetComponentInChildren<UIScrollList>().Count > 10)
                slider.gameObject.SetActive(true);
            else
                slider.gameObject.SetActive(false);

        }

        var showSoundcloud = currentBoard == "featured";
        soundCloudIcon.SetActive(showSoundcloud);

        // Moves gamepad focus into the newly shown board.
        StartCoroutine(HoverFocusToCurrentBoardListItemAfterDelay());
    }

    /// <summary>
    /// Waits two frames, then focuses (and presses) the first item of the current board. If the
    /// board has no scroll list or no item 0, focus goes to tabs[1], the tab PopulateBoard assigns
    /// to the featured board.
    /// </summary>
    IEnumerator HoverFocusToCurrentBoardListItemAfterDelay()
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        bool itemWasAlreadyHoverFocused = false;
        if (scrollLists.ContainsKey(currentBoard))
        {
            var scrollList = scrollLists[currentBoard];

            bool setPressedToo = true;
            var item = scrollList.GetItem(0);
            if (item!=null) {
            UIGamepadManager.instance.HoverFocusTo(item.gameObject, setPressedToo);
            itemWasAlreadyHoverFocused = true;
            }
        }
        if (itemWasAlreadyHoverFocused==false) {
            UIGamepadManager.instance.HoverFocusTo(tabs[1].gameObject, false);
        }
    }

    /// <summary>
    /// Each SetBoard_ handler sets currentBoard to one of the keys created in PopulateBoards and
    /// then re-shows the boards. The feed and dethrones boards share tab index 2 in PopulateBoard.
    /// </summary>
    public void SetBoard_Feed()
    {
        currentBoard = "feed";
        ActivateCurrentBoard();
    }

    public void SetBoard_Featured()
    {
        currentBoard = "featured";
        ActivateCurrentBoard();
    }

    public void SetBoard_Popular()
    {
        currentBoard = "popular";
        ActivateCurrentBoard();
    }

    public void SetBoard_PopularMyMode()
    {
        currentBoard = "popularMyMode";
        ActivateCurrentBoard();
    }

    public void SetBoard_Dethrones()
    {
        currentBoard = "dethrones";
        ActivateCurrentBoard();
    }

    /// <summary>
    /// Handler for a row's play button. Its steamid field holds the row index, not a Steam id
    /// (PopulateBoard sets it). An installed mod with a song loads the play configuration; an
    /// installed mod without a song does nothing; a missing mod opens its Workshop page when
    /// workshopid is nonzero.
    /// </summary>
    public void EntryButtonClicked(IUIObject obj)
    {
        if (!(obj is UIButton))
            return;

        var rowID = (int)((UIButton)obj).steamid;

        var row = boardRows[currentBoard][rowID];

        Debug.Log("clicked row " + rowID + " on socialboard " + currentBoard);
        if (row.modInstalled)
        {
            Debug.Log("mod is installed");
            if (row.song != null)
            {
                LoadConfigurationForPlay(row);
            }
        }
        else
        {
            Debug.Log("mod not installed. workshopid is " + row.workshopid);
            if (row.workshopid != 0)
            {
                SteamWorkshop.instance.OpenWorkshopToContent(row.workshopid);
                // open mod workshop item
            }
        }
    }

    /// <summary>
    /// Returns null without changing anything while SongLoader is busy. Otherwise it makes the
    /// entry's song current and selects its mode script, then returns ModeSelect.liveCode.
    /// </summary>
    string LoadConfigurationForPlay(SocialContent.SocialboardEntry entry)
    {
        string modeScript = null;
        if (SongLoader.busy == false)
        {
            Song song = null;

            // Songs without a specialPath are looked up again on the file system by Path. Songs
            // with one are used as they are.
            if (string.IsNullOrEmpty(entry.song.specialPath))
            {
                song = SongBrowser_FileSystem.GetSong(entry.song.Path, null, false);
            }
            else
            {
                song = entry.song;
            }

            Music.Instance.SetCurrentSong(song, false);

            // Creator-owned mods are addressed as "creatorId/modName", e.g. creator 123 and mod
            // "Pro" give "123/Pro". Creator 0 uses the bare mod name.
            if (entry.modcreatorsteamid != 0)
                ModeSelect.SetModeScript(entry.modcreatorsteamid + "/" + entry.modName, true);
            else
                ModeSelect.SetModeScript(entry.modName, true);

            modeScript = ModeSelect.liveCode;
        }
        return modeScript;
    }

    // Use any pre-existing cached album art, or download newly found art.
    IEnumerator PlugAlbumArtIntoEntry(GameObject entry, Song s)
    {
        // The song of the day is recognised by its Link matching songOfTheDayURL, and gets the
        // larger-image retry ladder below.
        bool isSongOfTheDay = (s!=null && s.Link!=null && songOfTheDayURL == s.Link);

        if (imageURLsAlreadyDownloading == null) {
            imageURLsAlreadyDownloading = new List<string>();
        }

        Texture2D tex = null;
        string imageHash = null;

        if (s != null) {
        
        // Sources in priority order: the local database image hash, then the picture URL. With
        // neither (or a null song) tex stays null and nothing is applied.
        if (string.IsNullOrEmpty(s.localDatabaseImageHash)==false) {
            imageHash = s.localDatabaseImageHash;
            tex = ASDatabase.instance.GetCachedArt(imageHash, false);
        } else if (string.IsNullOrEmpty(s.pictureUrl)==false) {
            // The cache key stays the unmodified picture URL even when the download URL is
            // rewritten below, so every lookup and CacheArt call for this song uses the same key.
            imageHash = s.pictureUrl; //good enough.
            string pictureUrl = imageHash;
                tex = ASDatabase.instance.GetCachedArt(imageHash, true);
                if (tex == null)
                {
                    // Unless video or system memory is low, "-large" is swapped for "-t500x500",
                    // e.g. "x-large.jpg" becomes "x-t500x500.jpg". The in-progress list stores
                    // this rewritten URL.
                    if (!Start_GetActiveController.lowVideoMem && !Start_GetActiveController.lowSystemMem)
                    {
                        pictureUrl = pictureUrl.Replace("-large", "-t500x500");
                    }

                    // Check if this URL is already being downloaded - if so, just wait for it to finish and use cached version
                    bool urlAlreadyBeingDownloaded = false;
                    for (int i = 0; i < imageURLsAlreadyDownloading.Count; i++)
                    {
                        if (imageURLsAlreadyDownloading[i] == pictureUrl)
                        {
                            urlAlreadyBeingDownloaded = true;
                            break;
                        }
                    }

                    // Polls the cache every 0.2 s until the texture appears, 60 s of waits add up
                    // (300 polls), or the other coroutine removes the URL from the list. The final
                    // lookup catches a texture cached just as the loop exited.
                    if (urlAlreadyBeingDownloaded)
                    {
                        // Wait for the other download to complete and check cache repeatedly
                        float totalWaitTime = 0f;
                        float checkInterval = 0.2f;

                        while (tex == null && totalWaitTime < 60f && imageURLsAlreadyDownloading.Contains(pictureUrl))
                        {
                            tex = ASDatabase.instance.GetCachedArt(imageHash, true);
                            yield return new WaitForSeconds(checkInterval);
                            totalWaitTime += checkInterval;
                        }
                        if (tex == null)
                            tex = ASDatabase.instance.GetCachedArt(imageHash, true);
                    }
                    else
                    {
                        // This is a new URL, proceed with download
                        imageURLsAlreadyDownloading.Add(pictureUrl);
                        // The URL is registered before the first yield, so coroutines started
                        // later for the same URL see it and wait.
                        yield return new WaitForEndOfFrame();

                        String actuallyUsedURL = pictureUrl;

                        // The song of the day first asks for the "-original" variant. With low
                        // memory the URL still holds "-large", so this Replace changes nothing.
                        if (isSongOfTheDay)
                        {
                            actuallyUsedURL = pictureUrl.Replace("-t500x500", "-original");
                        }

                        bool doTryDownload = true;
                        int downloadAttempts = 0;

                        // Rows other than the song of the day get one attempt. The song of the day
                        // retries while it has no texture, e.g. for "x-large.jpg" with normal
                        // memory: "x-original.jpg", then "x-t500x500.jpg", then "x-large.jpg",
                        // then an error log.
                        while (doTryDownload)
                        {
                            doTryDownload = false;

                            var www = new WWW(actuallyUsedURL);
                            while (!www.isDone)
                            {
                                yield return new WaitForEndOfFrame();
                            }
                            // If another coroutine cached this key during the download, that
                            // texture is used and this download's texture is ignored.
                            tex = ASDatabase.instance.GetCachedArt(imageHash, true);
                            if (String.IsNullOrEmpty(www.error) && tex == null)
                            { // if another thread has downloaded it, ignore.  No error and no texture means a good download
                                bool failed = false;
                                try
                                {
                                    tex = www.texture;
                                    tex.wrapMode = TextureWrapMode.Repeat;
                                }
                                catch (Exception ex)
                                {
                                    Debug.LogWarning(ex.Message.ToString());
                                    failed = true;
                                }
                                if (failed == false)
                                {
                                    ASDatabase.instance.CacheArt(imageHash, tex, true);
                                }
                                else
                                {
                                    tex = null;
                                }
                            }
                            // Disposed after every attempt, whether or not it succeeded.
                            www.Dispose();

                            downloadAttempts = downloadAttempts + 1;
                            if (isSongOfTheDay && tex == null)
                            {
                                switch (downloadAttempts)
                                {
                                    case 1:
                                        actuallyUsedURL = pictureUrl;
                                        doTryDownload = true;
                                        break;
                                    case 2:
                                        actuallyUsedURL = pictureUrl.Replace("-t500x500", "-large");
                                        doTryDownload = true;
                                        break;
                                    default:
                                        Debug.LogError("Unable to get album art for song of the day");
                                        break;
                                }
                            }
                        }
                        // Removed only after all attempts, which ends the polling loop in any
                        // coroutine waiting on this URL.
                        imageURLsAlreadyDownloading.Remove(pictureUrl);
                    }
                }
            }
        }

        // The texture goes onto each direct child named "Avatar". Deeper descendants are not
        // searched.
        if (tex != null)
        {
            for (int i = 0; i < entry.transform.childCount; i++)
            {
                if (entry.transform.GetChild(i).gameObject.name == "Avatar")
                {
                    entry.transform.GetChild(i).gameObject.GetComponent<Renderer>().material.mainTexture = tex;
                }
            }
            // The song-of-the-day art becomes the background only if neither it nor the 4-second
            // default has already set one.
            if (isSongOfTheDay && hasSetSongOfTheDayBackgroundArtToBackgroundImage == false)
            {
                hasSetSongOfTheDayBackgroundArtToBackgroundImage = true;
                Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", tex);
            }

        }
    }

    /// <summary>
    /// The list button's Index is the row position in boardRows[currentBoard].
    /// </summary>
    public void SocialListItemClickedDelegate(IUIObject obj)
    {
        if (obj is UIListButton)
        {
            OnListItemSelected(((UIListButton)obj).Index);
        }
    }

    /// <summary>
    /// Sets the background from a web image and returns without broadcasting if the download fails.
    /// Unlike PlugAlbumArtIntoEntry, it always downloads the "-t500x500" variant and does not use
    /// imageURLsAlreadyDownloading. It caches under the original URL.
    /// </summary>
    IEnumerator SetBackgroundScreenshotToWebAlbumArt(string url)
    {
        string imageHash = url;
        Texture2D tex = ASDatabase.instance.GetCachedArt(imageHash, true);
        if (tex != null)
        {
            Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", tex, MessengerMode.DONT_REQUIRE_LISTENER);
            yield break;
        }

        url = url.Replace("-large", "-t500x500");
        var www = new WWW(url);
        while (!www.isDone)
        {
            yield return new WaitForEndOfFrame();
        }
        // Checked again after the download in case another coroutine cached the same key
        // meanwhile.
        tex = ASDatabase.instance.GetCachedArt(imageHash, true);
        if (tex != null)
        {
            Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", tex, MessengerMode.DONT_REQUIRE_LISTENER);
            www.Dispose();
            yield break;
        }
        if (String.IsNullOrEmpty(www.error) && tex == null)
        { // if another thread has downloaded it, ignore.  No error and no texture means a good download
            bool failed = false;
            try
            {
                tex = www.texture;
                tex.wrapMode = TextureWrapMode.Repeat;
            }
            catch (Exception ex)
            {
                Debug.LogWarning(ex.Message.ToString());
                failed = true;
            }
            if (failed == false)
            {
                ASDatabase.instance.CacheArt(imageHash, tex, true);
                Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", tex, MessengerMode.DONT_REQUIRE_LISTENER);
            }
            else
            {
                tex = null;
            }
        }
        www.Dispose();
        yield break;
    }

    /// <summary>
    /// Indexes past the end of the board's rows are ignored. A valid selection turns off
    /// hover-driven background changes, shows the entry's art, may load its mod configuration, and
    /// hands the song to LeaderboardData.
    /// </summary>
    private void OnListItemSelected(int index)
    {
        var rows = boardRows[currentBoard];
        if (rows == null || rows.Count <= index)
            return;

        listItemHasBeenSelected = true;
        var entry = rows[index];

        ulong? rivalSteamId = null;
        // A rival id of 0 means no rival and becomes null.
        if (entry.rivalsteamid != 0)
            rivalSteamId = entry.rivalsteamid;

        Texture2D preLoadedImage = null;

        // Clears the background first, so the previous row's art doesn't stay while this row's art
        // is looked up or fetched.
        Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", null, MessengerMode.DONT_REQUIRE_LISTENER);
        if (entry.song != null)
        {
            if (entry.song.localDatabaseImageHash != null)
                preLoadedImage = ASDatabase.instance.GetCachedArt(entry.song.localDatabaseImageHash, true);
            if (preLoadedImage == null && string.IsNullOrEmpty(entry.song.pictureUrl) == false)
            {
                preLoadedImage = ASDatabase.instance.GetCachedArt(entry.song.pictureUrl, true);
            }
            // The big-image fetch is tried once per entry, because the flag is stored back into
            // boardRows at the end of this method.
            if (preLoadedImage == null && entry.bigImageTagFetchAlreadyTried == false)
            {
                entry.bigImageTagFetchAlreadyTried = true;
                if (string.IsNullOrEmpty(entry.song.pictureUrl) == false)
                {
                    Debug.Log("error Looking for soundcloud image at " + entry.song.pictureUrl);
                    // Started by method name with the URL as its single argument.
                    StartCoroutine("SetBackgroundScreenshotToWebAlbumArt", entry.song.pictureUrl);
                }
                else if (entry.song.localDatabaseImageHash != null)
                {
                    // For local songs, the big album art is looked up by the image hash and the
                    // song's path. It is used directly when it is returned now.
                    String pathToSearchForBigAlbumArt = entry.song.Path;
                    preLoadedImage = ASDatabase.instance.GetBigAlbumArt(entry.song.localDatabaseImageHash, pathToSearchForBigAlbumArt, null);
                }
            }
            if (preLoadedImage != null)
                Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", preLoadedImage, MessengerMode.DONT_REQUIRE_LISTENER);
        }

        // The mode script defaults to the entry's modSource. It is replaced only when the mod is
        // installed, the song exists and LoadConfigurationForPlay returns a non-empty script (it
        // returns null while the loader is busy).
        string passingModScript = entry.modSource; // this will be overridden by the modscript the song is linked to. If a mod is installed.
        if (entry.modInstalled)
        {
            if (entry.song != null)
            {
                var tryPassModscript = LoadConfigurationForPlay(entry);
                if (string.IsNullOrEmpty(tryPassModscript) == false)
                    passingModScript = tryPassModscript;
            }
        }


        LeaderboardData.instance.setSong(entry.streamURL, entry.artist, entry.title, (int)entry.duration, entry.modName, passingModScript, 11, (uint)entry.modeid, entry.linkURL, rivalSteamId);
        // Writes the entry back so the changed bigImageTagFetchAlreadyTried flag persists.
        boardRows[currentBoard][index] = entry;
    }

    /// <summary>
    /// Fills one board's scroll list from SocialContent and stores the rows in boardRows. Each item
    /// gets gamepad links (up and down within the list, up to a tab, down to launch, right to the
    /// leaderboard), texts, a play button state and album art or rival data. The container is made
    /// active while this runs and then put back to its earlier state.
    /// </summary>
    private void PopulateBoard(GameObject go, string boardType)
    {

        prevAddedListItemCompass = null;

        var active = go.activeSelf;
        go.SetActive(true);

        if (scrollLists == null)
            scrollLists = new Dictionary<string, UIScrollList>();
        UIScrollList scrollList = null;
        // Created once per board type, parented to the board container and sharing the single
        // slider.
        if (!scrollLists.ContainsKey(boardType))
        {
            scrollList = GameObject.Instantiate(this.scrollListPrefab).GetComponent<UIScrollList>();
            scrollList.transform.parent = go.transform;
            scrollList.slider = slider;
            scrollLists.Add(boardType, scrollList);
        }
        else
            scrollList = scrollLists[boardType];

        scrollList.ClearList(true);

        var board = scrollList.gameObject.GetComponent<UIGamepadCompass>();

        // Only the feed case fills this new list. Every other case replaces it with
        // SocialContent's own list, so row changes written back below also change that shared
        // list.
        List<SocialContent.SocialboardEntry> rows = null;
        if (rows == null)
            rows = new List<SocialContent.SocialboardEntry>();
        rows.Clear();

        int tabIndex = -1;
        switch (boardType)
        {
            case "popular":
                // Tab indexes: featured 1, feed and dethrones 2, popular 3, popularMyMode 4.
                rows = SocialContent.instance.socialBoards["popular"];
                tabIndex = 3;
                break;
            case "popularMyMode":
                rows = SocialContent.instance.socialBoards["popularMyMode"];
                tabIndex = 4;
                break;
            case "featured":
                // The featured board shows the "songoftheday" rows, and the first row supplies the
                // song-of-the-day link and image URL.
                rows = SocialContent.instance.socialBoards["songoftheday"];
                tabIndex = 1;
                if (rows != null && rows.Count > 0)
                {
                    songOfTheDayURL = rows[0].linkURL;
                    songOfTheDayImageURL = rows[0].imageURL;
                }
                break;
            case "feed":
                tabIndex = 2;
                foreach (var item in SocialContent.instance.socialBoards["dethrones"])
                    rows.Add(item);
                foreach (var item in SocialContent.instance.socialBoards["challenges"])
                    rows.Add(item);

                // Dethrones and challenges are merged and sorted by rivaldatetime, largest first,
                // so a challenge newer than a dethrone appears above it.
                rows.Sort((sbe1, sbe2) => sbe2.rivaldatetime.CompareTo(sbe1.rivaldatetime)); //newest first.
                break;
            case "dethrones":
                rows = SocialContent.instance.socialBoards["dethrones"];
                tabIndex = 2;
                break;
        }

        tabs[tabIndex].nextUp = NavFrame.instance.GetTabCompass(1);
        var numLinesOriginal = rows.Count;
        bool hasAddedLastItem = false;

        // Each row gets a list button. Navigation is chained: each item links up to the item
        // before it and that item links down to it, so rows can be walked in order.
        for (int row = 0; row < numLinesOriginal; row++)
        {
            // True only on the final index. With a single row, the first item is also the last and
            // gets both the tab link and the launch link.
            if (row == numLinesOriginal - 1)
            { // if we are on the last item..
                hasAddedLastItem = true;
            }

            if (prefab_ListItem == null)
            {
                prefab_ListItem = (GameObject)Resources.Load("SocialboardEntry");
            }

            // scrollListItemPrefab must produce a UIListButton. Otherwise button is null and the
            // next line throws.
            var button = scrollList.CreateItem(this.scrollListItemPrefab) as UIListButton; // UIListButton uses the same functions as UIButton.
            var buttonGo = button.gameObject;


            button.AddValueChangedDelegate(SocialListItemClickedDelegate);
            
            var listItemCompass = buttonGo.GetComponent<UIGamepadCompass>();
            listItemCompass.parentCompass = board;
            board.AddChild(listItemCompass, -1);

            if (prevAddedListItemCompass != null)
            { // not the first item.  Link to the item above.

                prevAddedListItemCompass.nextDown = listItemCompass; // assign this item as the 'next down' for the previous item.

                listItemCompass.nextUp = prevAddedListItemCompass; // assign the previous item to be the next Up item for this item.
            }
            else // first item
            {
                // The first item links up to the tab after this board's tab, wrapping to 1, e.g.
                // with 5 tabs popularMyMode (4) gives 5, which wraps to tabs[1].
                var nextTopTabIndex = tabIndex + 1;
                if (nextTopTabIndex >= tabs.Length)
                {
                    nextTopTabIndex = 1;
                }
                listItemCompass.nextUp = tabs[nextTopTabIndex];// button above item is navigable by this tab
            }

            prevAddedListItemCompass = listItemCompass;


            if (hasAddedLastItem)
            {
                listItemCompass.nextDown = NavFrame.instance.GetLaunchCompass(); // compass that lets you navigate to launch song with a gamepad.
            }

            listItemCompass.nextRight = leaderboardCompass;
                // scrolllist item can navigate to the leaderboard that appears at the right of all socialboards.

            var rowActive = buttonGo.activeSelf;
            // Unity does not deliver SendMessage-style calls to inactive objects, so the item is
            // forced active while its texts are set and restored at the end of the iteration.
            button.gameObject.SetActive(true);
            // A non-empty rivalName selects the rival-alert layout. Otherwise the row is laid out
            // as a song preview.
            bool isRivalAlert = string.IsNullOrEmpty(rows[row].rivalName) == false;

            // Button that plays the modscript
            GameObject playButton = null;
            for (int i = 0; i < buttonGo.transform.childCount; i++)
            {
                var ch = buttonGo.transform.GetChild(i);
                if (ch.gameObject.name == "Heading_Featured_PlayButton")
                {
                    playButton = ch.gameObject;
                    break;
                }
            }
            if (playButton != null)
            {
                var uiButtonPlayButton = playButton.GetComponent<UIButton>();
                uiButtonPlayButton.AddValueChangedDelegate(EntryButtonClicked);
                // Stores the row position, not a Steam id, for EntryButtonClicked to read back.
                uiButtonPlayButton.steamid = (uint)row;

                bool modInstalled = false;
                string modScriptPath = null;
                bool defaultMode = false;

                // The mod script is expected at modsPath/creatorId/modName/modName.lua, e.g.
                // creator 42 and mod "Foo" give .../42/Foo/Foo.lua. Creator 0 is treated as a
                // default mode at modsPath/modName/modName.lua.
                if (rows[row].modcreatorsteamid != 0)
                {
                    modScriptPath = ModeSelect.GetModsPath() + "/" + rows[row].modcreatorsteamid + "/" + rows[row].modName;
                }
                else
                {
                    modScriptPath = ModeSelect.GetModsPath() + "/" + rows[row].modName;
                    defaultMode = true;
                }

                var modScriptName = modScriptPath + "/" + rows[row].modName + ".lua";

                // Installed means the script file exists.
                if (File.Exists(modScriptName))
                {
                    File.ReadAllText(modScriptName);
                    modInstalled = true;
                }

                var currentRow = rows[row];
                currentRow.modInstalled = modInstalled;
                // Written back so EntryButtonClicked and OnListItemSelected see the installed
                // flag.
                rows[row] = currentRow;
                bool wasSetToModNotInstalled = false;
                // Missing default mode: play button hidden. Missing creator mod: the button shows
                // the mod name and stays visible. Installed mod without a song: button hidden.
                if (modInstalled == false)
                {
                    if (defaultMode)
                    {
                        playButton.SetActive(false);
                    }
                    else
                    {
                        playButton.BroadcastMessage("SetText6", rows[row].modName, SendMessageOptions.DontRequireReceiver); // set the button text to be the modname, which clarifies to the user that they don't have the mod and offers them the ability to open a workshop page to get it.
                        wasSetToModNotInstalled = true;
                    }
                }
                else if (rows[row].song == null)
                {
                    playButton.SetActive(false);
                }

                // In every case except the missing creator mod, the mod name goes into SetText2
                // and the play button is hidden.
                if (wasSetToModNotInstalled == false)
                {
                    buttonGo.BroadcastMessage("SetText2", rows[row].modName, SendMessageOptions.DontRequireReceiver);
                    playButton.gameObject.SetActive(false);
                }
                else
                {
                    buttonGo.BroadcastMessage("SetText2", string.Empty, SendMessageOptions.DontRequireReceiver);
                }
            }

            // Rival rows show "title -- artist" and a message built from the rival's Steam data,
            // using cached data if present.
            if (isRivalAlert)
            {
                buttonGo.BroadcastMessage("SetText", rows[row].title + " -- " + rows[row].artist, SendMessageOptions.DontRequireReceiver);

                var sud = SteamUserFriends.instance.GetSteamUserdataFromSteamid(rows[row].rivalsteamid);
                if (sud != null)
                {
                    ApplySUD(buttonGo, (SteamUserFriends.SteamUserdata)sud, rows[row].rivalAlertType);
                }
                else
                { // request their data, and return to this function if we don't have it.
                    // Without cached data, the row first shows the stored rivalName and no avatar.
                    // It is then registered under the rival id so OnHandOverSteamUserData can
                    // complete it later.
                    SteamUserFriends.SteamUserdata sudBlank = new SteamUserFriends.SteamUserdata();
                    sudBlank.username = rows[row].rivalName;
                    sudBlank.avatar = null;
                    ApplySUD(buttonGo, sudBlank, rows[row].rivalAlertType);

                    if (sudReceivers == null)
                        sudReceivers = new Dictionary<ulong, List<SUDReceiver>>();
                    if (sudReceivers.ContainsKey(rows[row].rivalsteamid))
                    {
                        sudReceivers[rows[row].rivalsteamid].Add(new SUDReceiver() {go = buttonGo, rivalAlertType = rows[row].rivalAlertType});
                    }
                    else
                    {
                        var l = new List<SUDReceiver>();
                        var item = new SUDReceiver();
                        item.go = buttonGo;
                        item.rivalAlertType = rows[row].rivalAlertType;
                        l.Add(item);
                        sudReceivers[rows[row].rivalsteamid] = l;
                    }
                }
            }
            else
            { // song already exists, set up the board to preview the song.
                // Removes a leading artist name, then a leading dash and whitespace, e.g. artist
                // "DJ X", title "DJ X - Song" becomes "- Song" and then "Song". Titles not
                // starting with the artist are only trimmed.
                var artist = rows[row].artist;
                var songName = rows[row].title;
                // trim the artist name out of the song name, and if there is a "-" following the artist name, trim that too, AND trim whitespace after.
                // Specifically this is for trying to truncate the artist+songname that soundcloud links produce on the featured board.
                if (!string.IsNullOrEmpty(artist))
                {
                    if (songName.IndexOf(artist) == 0)
                    {
                        songName = songName.Substring(artist.Length);
                    }
                }
                songName = songName.Trim();
                if (songName.IndexOf('-') == 0)
                {
                    songName = songName.Substring(1);
                    songName = songName.Trim();
                }

                buttonGo.BroadcastMessage("SetText3", artist, SendMessageOptions.DontRequireReceiver);
                buttonGo.BroadcastMessage("SetText", songName, SendMessageOptions.DontRequireReceiver);
                // Each row loads its album art in its own coroutine, so the list appears before
                // the art arrives.
                StartCoroutine(PlugAlbumArtIntoEntry(buttonGo, rows[row].song));
            }

            button.gameObject.SetActive(rowActive);
        }
        go.SetActive(active);


        if (boardRows == null)
            boardRows = new Dictionary<string, List<SocialContent.SocialboardEntry>>();

        // Replaces any earlier rows for this board. The list item indexes built above match
        // positions in this list.
        boardRows[boardType] = rows;
    }

    /// <summary>
    /// Sets every direct child named "Avatar" to the user's avatar and builds the message from the
    /// alert type: 0 dethroned, 1 beat, 2 challenged. Any other value broadcasts an empty string.
    /// The object is activated while messages are sent, then restored.
    /// </summary>
    void ApplySUD(GameObject go, SteamUserFriends.SteamUserdata sud, int rivalAlertType = 0)
    {
        var active = go.activeSelf;
        go.SetActive(true);
        for (var i = 0; i < go.transform.childCount; i++)
        {
            var ch = go.transform.GetChild(i);
            if (ch.gameObject.name == "Avatar")
            {
                ch.gameObject.GetComponent<Renderer>().material.mainTexture = sud.avatar;
            }
        }

        var message = string.Empty;
        switch (rivalAlertType)
        {
            case 0:
                message = sud.username + " dethroned you!";
                break;
            case 1:
                message = sud.username + " beat you!";
                break;
            case 2:
                message = sud.username + " challenged you!";
                break;
        }
        go.BroadcastMessage("SetText3", message, SendMessageOptions.DontRequireReceiver);
        go.SetActive(active);
    }

    /// <summary>
    /// Applies the data to every item registered under this Steam id. Other ids are ignored.
    /// Receivers stay registered, so a later handover for the same id updates them again.
    /// </summary>
    private void OnHandOverSteamUserData(ulong steamid, SteamUserFriends.SteamUserdata sud)
    {
        if (sudReceivers == null) return;
        foreach (var kvp in sudReceivers)
        {
            if (kvp.Key == steamid && kvp.Value != null)
            {
                foreach (var receiver in kvp.Value)
                {
                    ApplySUD(receiver.go, sud, receiver.rivalAlertType);
                }
            }
        }
    }

    /// <summary>
    /// Waits each frame until SocialContent is ready or its parsed-row count is zero or more. Fewer
    /// than one parsed row leaves for another scene. Otherwise it creates the five board containers
    /// under this object at its local origin and populates them.
    /// </summary>
    IEnumerator PopulateBoards()
    {
        boards = new Dictionary<string, GameObject>();

        while (SocialContent.instance.ready == false && SocialContent.instance.numSocialRowsParsed < 0)
        {
            yield return new WaitForEndOfFrame();
        }

        if (SocialContent.instance.numSocialRowsParsed < 1)
        {
            // something went wrong, socialboard is empty.
            NavFrame.instance.ChangeSceneX("CharacterSelector_Jump");
            yield break;
        }

        boards["featured"] = new GameObject("board_featured");
        boards["popular"] = new GameObject("board_popular");
        boards["popularMyMode"] = new GameObject("board_popularMyMode");
        boards["feed"] = new GameObject("board_feed");
        boards["dethrones"] = new GameObject("board_dethrones");

        foreach (var kvp in boards)
        {
            kvp.Value.transform.parent = transform;
            kvp.Value.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
        }

        // predictively build the active board
        boards["featured"].SetActive(true);
        // The featured board is built at once, before any yield. The remaining boards are built
        // one per frame and left inactive.
        PopulateBoard(boards["featured"], "featured");
        // Same rule as ActivateCurrentBoard: the slider appears only for more than 10 items.
        if (boards["featured"].GetComponentInChildren<UIScrollList>().Count > 10)
            slider.gameObject.SetActive(true);
        else
            slider.gameObject.SetActive(false);

        // now go through and populate the other boards.
        foreach (var kvp in boards)
        {
            if (kvp.Key != "featured")
            {
                kvp.Value.SetActive(true);
                PopulateBoard(kvp.Value, kvp.Key);
                kvp.Value.SetActive(false);
            }
            yield return new WaitForEndOfFrame();
        }
        
        // Runs only after every board is populated, then enables hover background changes after a
        // further delay.
        ActivateCurrentBoard();
        StartCoroutine(AllowBackgroundImageChangingAfterDelay());
    }

    /// <summary>
    /// Waits three frames and then one second of game time before hover may change the background.
    /// </summary>
    IEnumerator AllowBackgroundImageChangingAfterDelay() {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        yield return new WaitForSeconds(1f);
        allowBackgroundImageChanging = true;
    }

    /// <summary>
    /// Changes the background when gamepad hover moves to a different list item, until a row is
    /// selected. The hovered index is recorded even while changes are disallowed, so a row hovered
    /// during the delay only triggers once hover moves to another row. That gate also guarantees
    /// boardRows is filled before it is read here.
    /// </summary>
    private void Update()
    {
        if (listItemHasBeenSelected == true)
            return;

        if (!(UIGamepadManager.instance.activeControl is UIListItem))
            return;

        var button = (UIListItem)UIGamepadManager.instance.activeControl;
        if (currentlyHoveredRow == button.Index)
            return;

        currentlyHoveredRow = button.Index;

        if (allowBackgroundImageChanging == false) {
            return;
        }

        List<SocialContent.SocialboardEntry>  rows = boardRows[currentBoard];

        // Out-of-range rows, rows without a song, and songs with a null pictureUrl clear the
        // background. Otherwise the web album art is fetched for the hovered row.
        if (rows.Count > currentlyHoveredRow)
        {
            var song = rows[currentlyHoveredRow].song;
            
            if (song != null)
            {
                if (song.pictureUrl != null)
                {
                    StartCoroutine(SetBackgroundScreenshotToWebAlbumArt(rows[currentlyHoveredRow].song.pictureUrl));
                }
                else
                {
                    Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", null, MessengerMode.DONT_REQUIRE_LISTENER);
                }
            }
            else
            {
                Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", null, MessengerMode.DONT_REQUIRE_LISTENER);
            }
        }
        else
        {
            Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", null, MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }
}
