/*
 * Drives one hub card, which shows a song, a game mode or a skin depending on myType, with a large
 * portrait, a row of quick buttons and a browse button. Start, and the SongChanged, ModeChanged
 * and SkinChanged messages, run SongStart, ModeStart or SkinStart. Each of these fills the
 * portrait, stores the item behind each shown quick button in quickSongs, quickModes or
 * quickSkins, and ends by calling SetupCompasses to chain gamepad navigation over the buttons that
 * are active. Buttons call back by method name into SelectedQuickButton1 to 8, which index those
 * lists, so list order must match button order. The static fields are shared by every HubCard, so
 * one card's song choice is visible to the others.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

public class HubCard : MonoBehaviour
{
    /// <summary>
    /// Gates banner-click previews in SelectedSong_BannerClicked, but only when the last song was
    /// not set discreetly.
    /// </summary>
    public static bool allowSongPreListen = true;
    /// <summary>
    /// Static, so the song-of-the-day branch of SongStart runs once per process across all HubCard
    /// instances; SongStart clears it only at the end of a complete pass.
    /// </summary>
    private static bool isFirstSongStart = true;
    /// <summary>
    /// The song last placed in the big portrait. OnModeChanged falls back to it when Music has no
    /// current song, and the YouTube button delegate opens its Link.
    /// </summary>
    public static Song portraitSong = null;
    /// <summary>
    /// Reassigned from the album art renderer near the start of every SongStart.
    /// </summary>
    public static Material portraitSongMaterial = null;
    public enum HubCardType
    {
        song,
        mode,
        skin,
    }
    /// <summary>
    /// Chooses which coroutine fills the card and what a quick button index refers to.
    /// </summary>
    public HubCardType myType;
    /// <summary>
    /// SongStart activates this panel and hides skinOrModeContent; ModeStart and SkinStart write
    /// into skinOrModeContent.
    /// </summary>
    public HubCardContent_Song songContent;
    public HubCardContent_SkinOrMode skinOrModeContent;
    public GUITextCoach heading;
    public GUITextCoach midHeading;
    /// <summary>
    /// Button n is wired by name to SelectedQuickButton(n+1), and handlers exist only for 1 to 8,
    /// so buttons past the eighth cannot be wired.
    /// </summary>
    public HubCard_QuickButton[] quickButtons;
    public GameObject browseButton;
    public Texture2D defaultAlbumArt;
    public Texture2D[] quickButtonTextureOverrides;

    public GameObject scrollListParent;
    public GameObject scrollListItemPrefab;

    /// <summary>
    /// Entry i belongs to quickButtons[i]; each list is rebuilt by its Start coroutine and filled
    /// in step with quickButtonIndex.
    /// </summary>
    List<Song> quickSongs;
    List<ModeSelect.Mode> quickModes;
    List<RingDesignManager.RingDesign> quickSkins;

    /// <summary>
    /// ModeStart deactivates all of these before filling the regular quick buttons.
    /// </summary>
    public HubCard_QuickButton[] quickButtonsExtra;

    /// <summary>
    /// Listeners live only while the card is enabled; OnDisable must remove the same delegates that
    /// are added here.
    /// </summary>
    void OnEnable()
    {
        Messenger.AddListener("ModeChanged", OnModeChanged);
        Messenger.AddListener("SkinChanged", OnSkinChanged);
        Messenger<Song>.AddListener("SongChanged", OnSongChanged);
        Messenger.AddListener("ResultsScreenJustClosed", OnResultsScreenJustClosed);
    }
    void OnDisable()
    {
        Messenger.RemoveListener("ModeChanged", OnModeChanged);
        Messenger.RemoveListener("SkinChanged", OnSkinChanged);
        Messenger<Song>.RemoveListener("SongChanged", OnSongChanged);
        Messenger.RemoveListener("ResultsScreenJustClosed", OnResultsScreenJustClosed);
    }

    /// <summary>
    /// The song argument is ignored; SongStart reads the current song from Music itself.
    /// </summary>
    void OnSongChanged(Song s)
    {
        if (myType == HubCardType.song)
        {
            StartCoroutine(SongStart());
        }
    }


    /// <summary>
    /// A mode change refreshes the mode card and, for the skin card, the skin display as well. The
    /// song card does not react here.
    /// </summary>
    void OnModeChanged()
    {
        Debug.Log("MODE CHANGED");
        if (myType == HubCardType.mode)
        {
            StartCoroutine(ModeStart());

            // Falls back to the last portrait song when nothing is current, so a mode change still
            // updates the leaderboard.
            Song s = Music.Instance.GetCurrentSong();
            if (s == null)
            {
                s = portraitSong;
            }
            Debug.Log("current song:" + s);
            if (s != null)
            {
                Debug.Log("current song name:" + s.Name);
                Debug.Log("current mod:" + ModeSelect.GetCurrentMode().dir.Name);

                Debug.Log("mod source:" + ModeSelect.liveCode);

                // The leaderboard entry carries the current mode folder name and live code, so it
                // is set again whenever only the mode changes.
                LeaderboardData.instance.setSong(s.Path, s.artist.Name, s.Name, (int)s.durationMilliseconds, ModeSelect.GetCurrentMode().dir.Name, ModeSelect.liveCode, 11, null, s.Link);
            }

        }
        if (myType == HubCardType.skin)
        {
            StartCoroutine(SkinStart());
        }
    }
    void OnSkinChanged()
    {
        if (myType == HubCardType.skin)
        {
            StartCoroutine(SkinStart());
        }
    }


    /// <summary>
    /// Fills the card once at startup; later refreshes come from the messages registered in
    /// OnEnable.
    /// </summary>
    void Start()
    {
        switch (myType)
        {
            case HubCardType.song:
                StartCoroutine(SongStart());
                break;
            case HubCardType.mode:
                StartCoroutine(ModeStart());
                break;
            case HubCardType.skin:
                StartCoroutine(SkinStart());
                break;
        }
    }

    /// <summary>
    /// index must be below the count of the list for myType, which has one entry per quick button
    /// activated by the last fill, in button order.
    /// </summary>
    public void SelectedQuickButton(int index)
    {

        switch (myType)
        {
            case HubCardType.song:
                {
                    StartCoroutine(SetCurrentSong_ThenRefreshDisplay(quickSongs[index]));
                    break;
                }
            case HubCardType.mode:
                {
                    ModeSelect.SetModeScript(quickModes[index]);
                    break;
                }
            case HubCardType.skin:
                {
                    // Normal skins resolve to "skins/<relativePath>". A skin dedicated to the
                    // selected mode resolves under that mode, for example mode path "m" and skin
                    // path "s" give "/mods/m/skins/s".
                    string folder = "skins/";
                    if (RingDesignManager.selectedSkinIsDedicated)
                    {
                        folder = "/mods/" + ModeSelect.selectedModeScript.relativePath + "/skins/";
                    }

                    RingDesignManager.SetSkinPath(folder + quickSkins[index].relativePath);
                    break;
                }
        }
    }

    /// <summary>
    /// Argument-free wrappers, because buttons invoke a method by name without parameters;
    /// SongStart, ModeStart and SkinStart build these names from the button index.
    /// </summary>
    public void SelectedQuickButton1()
    {
        SelectedQuickButton(0);
    }
    public void SelectedQuickButton2()
    {
        SelectedQuickButton(1);
    }
    public void SelectedQuickButton3()
    {
        SelectedQuickButton(2);
    }
    public void SelectedQuickButton4()
    {
        SelectedQuickButton(3);
    }
    public void SelectedQuickButton5()
    {
        SelectedQuickButton(4);
    }
    public void SelectedQuickButton6()
    {
        SelectedQuickButton(5);
    }
    public void SelectedQuickButton7()
    {
        SelectedQuickButton(6);
    }
    public void SelectedQuickButton8()
    {
        SelectedQuickButton(7);
    }


    /// <summary>
    /// Waits for SongSelected to finish so that SongStart then reads the newly chosen current song.
    /// </summary>
    IEnumerator SetCurrentSong_ThenRefreshDisplay(Song song)
    {

        yield return StartCoroutine(SongSelector_SongPane.SongSelected(song, false));
        StartCoroutine(SongStart());
    }

    /// <summary>
    /// The last compass is always the browse button, because SetupCompasses appends it last. With
    /// an empty list, Count - 1 is -1 and the indexer throws, so SetupCompasses must have run
    /// first.
    /// </summary>
    public void SetStartingHover()
    {
        UIGamepadCompass compass = compasses[compasses.Count - 1];
        compass.startHovered = true;
        Game.Instance.startingHover = compass.gameObject;
        UIGamepadManager.instance.HoverFocusTo(compass.gameObject, false);
    }

    /// <summary>
    /// Returning from results puts gamepad focus back on the song card's browse button.
    /// </summary>
    void OnResultsScreenJustClosed()
    {
        if (myType == HubCardType.song)
        {
            SetStartingHover();
        }
    }

    #region Gamepad Compasses
    /// <summary>
    /// Ordered top to bottom: the song portrait (song card only), then active quick buttons, then
    /// the browse button.
    /// </summary>
    List<UIGamepadCompass> compasses = new List<UIGamepadCompass>();
    /// <summary>
    /// Rebuilds a vertical chain each time a card is filled. For example, a song card with two
    /// active quick buttons gives [portrait, q0, q1, browse]: portrait has no nextUp, browse.nextUp
    /// is q1, and browse.nextDown leads to the launch compass.
    /// </summary>
    void SetupCompasses()
    {
        if (compasses == null)
        {
            compasses = new List<UIGamepadCompass>();
        }
        compasses.Clear();

        UIGamepadCompass compass;
        UIGamepadCompass previousCompass;
        UIGamepadCompass parentCompass;

        if (myType == HubCardType.song)
        {
            UIGamepadCompass c = songContent.GetComponentInChildren<UIGamepadCompass>();
            compasses.Add(c);
        }
        foreach (HubCard_QuickButton quickButton in quickButtons)
        {
            // Hidden buttons are skipped, so this must run after the fill coroutine has set each
            // button's active state.
            if (quickButton.gameObject.activeInHierarchy)
            {
                compasses.Add(quickButton.GetComponentInChildren<UIGamepadCompass>());
            }
        }

        compass = browseButton.GetComponentInChildren<UIGamepadCompass>();
        compasses.Add(compass);

        previousCompass = null;
        // The first UIGamepadCompass found on this object or its children becomes the parent of
        // every entry.
        parentCompass = gameObject.GetComponentInChildren<UIGamepadCompass>();
        for (int i = 0; i < compasses.Count; i++)
        {
            compasses[i].nextUp = previousCompass;
            // The last entry gets no nextDown in the loop; the browse compass is linked down to
            // the launch compass after it.
            if (i < (compasses.Count - 1))
            {
                compasses[i].nextDown = compasses[i + 1];
            }
            compasses[i].parentCompass = parentCompass;
            compasses[i].mirrorChanges = UIGamepadCompass.MirrorChanges.none;
            previousCompass = compasses[i];
        }

        compass.nextDown = NavFrame.instance.GetLaunchCompass();

        if (myType == HubCardType.song)
        {
            SetStartingHover();
        }
    }
    #endregion



    //to set the song content panel to the current song
    IEnumerator SongStart()
    {
        // Chooses the portrait song in order of precedence. On the first run it uses the newest
        // song of the day. Later runs use the current song. If neither branch records
        // portraitSongTitleArtist, the first recent song takes the portrait. The other recent
        // songs then fill the quick buttons.
        Song currentSong = Music.Instance.GetCurrentSong();
        songContent.gameObject.SetActive(true);
        skinOrModeContent.gameObject.SetActive(false);

        heading.SetTheText("CURRENT SONG");
        songContent.soundCloudButton.gameObject.SetActive(false);
        songContent.GetComponent<UIFrameCoach>().ChangeTopBannerSquareRatio(1.001f); //hack to force refresh at new screen resolution


        // Cleared first; each branch that records a portrait sets the leaderboard song again, so
        // it stays cleared only when no portrait is chosen.
        LeaderboardData.instance.setNoSong();

        // Browse opens the music browser by broadcasting from GoToMusicBrowser, which is wired by
        // name.
        UIButton btn2 = browseButton.GetComponentInChildren<UIButton>();

        btn2.scriptWithMethodToInvoke = this;
        btn2.methodToInvoke = "GoToMusicBrowser";

        // Both waits below measure from this one start time. The SocialContent limit of 20 seconds
        // therefore includes the radio wait, which is capped at 4 seconds, so the total wait is at
        // most about 20 seconds.
        float waitStartTime = Time.realtimeSinceStartup;

        quickSongs = new List<Song>();


        // music queue removed - fill with history
        portraitSongMaterial = songContent.albumArt.GetComponent<Renderer>().material;

        // Paths of YouTube songs begin with this prefix; the video ID is whatever follows it.
        string youtubeIdentifier = "youtube:";

        // Name plus artist name of the portrait song. It stays null until a portrait is chosen,
        // and it is later used to keep that song out of the quick buttons.
        string portraitSongTitleArtist = null;
        Song portraitSong_;

        //Song Of The Day Logic
        if (isFirstSongStart)
        {

            // wait for Radio to load or skip after waiting for 4 second (possible delay)
            while (Radio.radioSongs == null || Radio.radioSongs.Count < 1)
            {
                yield return new WaitForEndOfFrame();
                if (Time.realtimeSinceStartup - waitStartTime > 4.0f)
                    break;
            }

            // wait for SocialContent or skip waiting for 20 seconds
            while (!SocialContent.instance.ready)
            {
                yield return new WaitForEndOfFrame();
                if (Time.realtimeSinceStartup - waitStartTime > 20.0f)
                    break;
            }

            List<SocialContent.SocialboardEntry> sotdHistory = SocialContent.instance.socialBoards["songofthedayhistory"];
            if (sotdHistory.Count > 0)
            {

                // try update metadata of Youtube songs to avoid being outdated
                List<string> youtubeSongIDsToFetch = new List<string>();
                List<string> youtubeSongRequestersToFetch = new List<string>();
                // Only the two newest entries are checked. YouTube songs without fresh metadata
                // are batched into one request, with the ID at position i paired with the
                // requester at position i.
                for (int i = 0; i < Mathf.Min(2, sotdHistory.Count); i++)
                {
                    Song s = sotdHistory[i].song;

                    bool isASongPath = false;
                    if (s != null && !string.IsNullOrEmpty(s.Path))
                    {
                        isASongPath = s.Path.ToLower().StartsWith(youtubeIdentifier);
                    }

                    if (isASongPath)
                    {
                        // For example, "youtube:abc" gives "abc".
                        string path = s.Path.Substring(youtubeIdentifier.Length);

                        if (!SocialContent.freshYoutubeMetadataSongs.ContainsKey(path))
                        {
                            youtubeSongIDsToFetch.Add(path);
                            youtubeSongRequestersToFetch.Add(s.requesterName);
                        }
                    }
                }
                if (youtubeSongIDsToFetch.Count > 0)
                {
                    Debug.Log("HubCard_Song getting update metadata for youtube songs. Query count:" + youtubeSongIDsToFetch.Count);
                    yield return StartCoroutine(SocialContent.instance.GetYoutubeSongsCO(youtubeSongIDsToFetch.ToArray(), youtubeSongRequestersToFetch.ToArray()));
                    Debug.Log("HubCard_Song getting update metadata for youtube songs. Return count:" + SocialContent.instance.retGetYoutubeSongsCO.Length);
                    // A count mismatch is only logged; the pass continues with whatever metadata
                    // arrived.
                    if (youtubeSongIDsToFetch.Count != SocialContent.instance.retGetYoutubeSongsCO.Length)
                    {
                        Debug.Log("HubCard_Song error getting fresh metadata from youtube. count mismatch.");
                    }
                }

                // play most recent SotD
                heading.SetTheText("SONG OF THE DAY");

                // Entry 0 is treated as the newest song of the day and becomes the portrait.
                portraitSong_ = sotdHistory[0].song;
                // If the YouTube metadata is still missing after the fetch, nothing is shown or
                // recorded for this song, and the recent-songs loop below chooses the portrait
                // instead.
                if (portraitSong_ != null && !string.IsNullOrEmpty(portraitSong_.Link) && portraitSong_.Path.ToLower().Contains("youtube:"))
                {
                    string youtubeID = portraitSong_.Path.Substring(youtubeIdentifier.Length);
                    if (!SocialContent.freshYoutubeMetadataSongs.ContainsKey(youtubeID))
                    {
                        yield return StartCoroutine(SocialContent.instance.GetYoutubeSongsCO(new string[] { youtubeID }, new string[] { portraitSong_.requesterName }));
                    }
                    if (SocialContent.freshYoutubeMetadataSongs.ContainsKey(youtubeID))
                    {
                        // use freshly updated metadata 
                        portraitSong_ = SocialContent.freshYoutubeMetadataSongs[youtubeID];
                        songContent.youtubeButton.steamid = 0;
                        songContent.youtubeButton.gameObject.SetActive(true);
                        songContent.GetComponent<UIFrameCoach>().ChangeTopBannerSquareRatio(0.56f);

                        songContent.topText.SetTheText(portraitSong_.artist.Name);
                        songContent.bottomText.SetTheText(portraitSong_.Name);

                        SongSelector_SongPane.SetMaterialTextureFromURL_Async(portraitSong_.pictureUrl, songContent.albumArt.GetComponent<Renderer>().material, this, null);

                        bool shouldQueueSong = true;
                        // Makes the song of the day current and queues it, so Music and the
                        // portrait agree.
                        Music.Instance.SetCurrentSong(portraitSong_, shouldQueueSong);

                        portraitSongTitleArtist = portraitSong_.Name + portraitSong_.artist.Name;
                        portraitSong = portraitSong_;

                        LeaderboardData.instance.setSong(portraitSong_.Path, portraitSong_.artist.Name, portraitSong_.Name, (int)portraitSong_.durationMilliseconds, ModeSelect.GetCurrentMode().dir.Name, ModeSelect.liveCode, 11, null, portraitSong_.Link);
                    }
                }
                else if (portraitSong_ != null)
                {
                    // a song of the day that the library holds
                    songContent.topText.SetTheText(portraitSong_.artist.Name);
                    songContent.bottomText.SetTheText(portraitSong_.Name);
                    // A song of the day from the library goes through SongSelected, and the
                    // coroutine waits for it to finish before recording the portrait.
                    yield return StartCoroutine(SongSelector_SongPane.SongSelected(portraitSong_, false));
                    portraitSongTitleArtist = portraitSong_.Name + portraitSong_.artist.Name;
                    portraitSong = portraitSong_;
                    LeaderboardData.instance.setSong(portraitSong_.Path, portraitSong_.artist.Name, portraitSong_.Name, (int)portraitSong_.durationMilliseconds, ModeSelect.GetCurrentMode().dir.Name, ModeSelect.liveCode, 11, null, portraitSong_.Link);
                }

            }
        }
        else if (currentSong != null)
        {
            //show current song first. Radio will play later if it starts playing.

            portraitSong_ = currentSong;
            // Later runs show whatever Music already holds; the song of the day is not tried
            // again.
            heading.SetTheText("NOW PLAYING");

            songContent.topText.SetTheText(portraitSong_.artist.Name);
            songContent.bottomText.SetTheText(portraitSong_.Name);

            // for youtube songs, use freshly updated metadata 
            bool bailout_WasYoutube_ButNotfound = false;
            if (!string.IsNullOrEmpty(portraitSong_.Link) && portraitSong_.Path.ToLower().Contains("youtube:"))
            {
                string youtubeID = portraitSong_.Path.Substring(youtubeIdentifier.Length);
                if (!SocialContent.freshYoutubeMetadataSongs.ContainsKey(youtubeID))
                {
                    yield return StartCoroutine(SocialContent.instance.GetYoutubeSongsCO(new string[] { youtubeID }, new string[] { portraitSong_.requesterName }));
                }
                // When no fresh metadata arrives, the YouTube button and banner ratio are still
                // applied, but the portrait is not recorded, so a recent song takes it over below.
                if (SocialContent.freshYoutubeMetadataSongs.ContainsKey(youtubeID))
                {
                    // use freshly updated metadata 
                    portraitSong_ = SocialContent.freshYoutubeMetadataSongs[youtubeID];
                }
                else
                {
                    bailout_WasYoutube_ButNotfound = true;
                }
                songContent.soundCloudButton.gameObject.SetActive(false);
                songContent.youtubeButton.steamid = 0;
                songContent.youtubeButton.gameObject.SetActive(true);
                songContent.GetComponent<UIFrameCoach>().ChangeTopBannerSquareRatio(0.56f);

            }

            if (!bailout_WasYoutube_ButNotfound)
            {
                // A remote picture first shows defaultAlbumArt as a placeholder and then loads
                // asynchronously. Otherwise the art is looked up locally: big art, then cached
                // art, then defaultAlbumArt. Only local art is broadcast as the background
                // screenshot.
                if (!string.IsNullOrEmpty(portraitSong_.pictureUrl))
                {
                    songContent.albumArt.GetComponent<Renderer>().material.mainTexture = defaultAlbumArt;
                    SongSelector_SongPane.SetMaterialTextureFromURL_Async(portraitSong_.pictureUrl, songContent.albumArt.GetComponent<Renderer>().material, this, null);
                }
                else
                {
                    Texture2D albumArt = ASDatabase.instance.GetBigAlbumArt(portraitSong_.localDatabaseImageHash, portraitSong_.Path);
                    if (albumArt == null)
                    {
                        albumArt = ASDatabase.instance.GetCachedArt(portraitSong_.localDatabaseImageHash, false);
                    }
                    if (albumArt == null)
                    {
                        albumArt = defaultAlbumArt;
                    }
                    if (albumArt != null)
                    {
                        songContent.albumArt.GetComponent<Renderer>().material.mainTexture = albumArt;
                        Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", albumArt);
                    }
                }
                portraitSongTitleArtist = portraitSong_.Name + portraitSong_.artist.Name;
                portraitSong = portraitSong_;

                LeaderboardData.instance.setSong(portraitSong_.Path, portraitSong_.artist.Name, portraitSong_.Name, (int)portraitSong_.durationMilliseconds, ModeSelect.GetCurrentMode().dir.Name, ModeSelect.liveCode, 11, null, portraitSong_.Link);
            }

        }

        bool readySocial;
        if (SocialContent.instance.ready)
        {
            readySocial = SocialContent.instance.numSocialRowsParsed > 0;
        }
        else
        {
            readySocial = false;
        }

        midHeading.SetTheText("RECENT SONGS");

        //songs
        int quickButtonIndex = 0;

        // At most four recent songs come back, and null is handled by skipping the loop.
        Song[] songs = ASDatabase.instance.GetRecentSongs(4,true);

        if (songs != null)
        {
            foreach (Song song4 in songs)
            {


                // The first recent song becomes the portrait only if nothing was recorded above;
                // it then does not fill a quick button.
                if (portraitSongTitleArtist == null)
                {

                    if (!string.IsNullOrEmpty(song4.Link) && song4.Path.ToLower().StartsWith("youtube:"))
                    {
                        songContent.soundCloudButton.gameObject.SetActive(false);
                        songContent.youtubeButton.steamid = 0;
                        songContent.GetComponent<UIFrameCoach>().ChangeTopBannerSquareRatio(0.56f);
                    }
                    else
                    {
                        songContent.GetComponent<UIFrameCoach>().ChangeTopBannerSquareRatio(1.0f);
                    }

                    songContent.topText.SetTheText(song4.Name);
                    songContent.bottomText.SetTheText(song4.artist.Name);

                    Texture2D albumArt = ASDatabase.instance.GetBigAlbumArt(song4.localDatabaseImageHash, song4.Path);
                    if (albumArt == null)
                    {
                        albumArt = ASDatabase.instance.GetCachedArt(song4.localDatabaseImageHash, false);
                    }
                    if (albumArt != null)
                    {
                        songContent.albumArt.GetComponent<Renderer>().material.mainTexture = albumArt;
                        Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", albumArt);
                    }
                    yield return StartCoroutine(SongSelector_SongPane.SongSelected(song4, false));

                    portraitSongTitleArtist = song4.Name + song4.artist.Name;
                    portraitSong = song4;

                    LeaderboardData.instance.setSong(song4.Path, song4.artist.Name, song4.Name, (int)song4.durationMilliseconds, ModeSelect.GetCurrentMode().dir.Name, ModeSelect.liveCode, 11, null, song4.Link);
                }
                else if (song4.Name + song4.artist.Name != portraitSongTitleArtist)
                {
                    if (quickSongs == null)
                    {
                        quickSongs = new List<Song>();
                    }
                    quickSongs.Add(song4);
                    // Adding to quickSongs and incrementing quickButtonIndex together keeps
                    // quickSongs[i] behind button i, which calls SelectedQuickButton(i+1).
                    quickButtons[quickButtonIndex].gameObject.SetActive(true);
                    UIButton button = quickButtons[quickButtonIndex].GetComponentInChildren<UIButton>();
                    button.scriptWithMethodToInvoke = this;
                    button.methodToInvoke = "SelectedQuickButton" + (quickButtonIndex + 1).ToString();
                    quickButtons[quickButtonIndex].buttomText.SetTheText(song4.Name);
                    quickButtons[quickButtonIndex].topText.SetTheText(song4.artist.Name);

                    Texture2D albumArt = ASDatabase.instance.GetCachedArt(song4.localDatabaseImageHash, false);
                    if (albumArt != null)
                    {
                        quickButtons[quickButtonIndex].image.GetComponent<Renderer>().material.mainTexture = albumArt;
                    }

                    quickButtonIndex++;
                    if (quickButtonIndex >= quickButtons.Length)
                    {
                        break; //for loop
                    }
                }
            }
        } // end null check

        // Hides the unused buttons so SetupCompasses leaves them out of the navigation chain.
        for (; quickButtonIndex < quickButtons.Length; quickButtonIndex++)
        {
            quickButtons[quickButtonIndex].gameObject.SetActive(false);
        }

        //songs hacks on end of songs

        if (portraitSong != null && !string.IsNullOrEmpty(portraitSong.Link))
        {
            songContent.youtubeButton.SetValueChangedDelegate(SoundCloudButtonPortraitSongSelectedDelegate);
        }
        else
        {

            songContent.youtubeButton.gameObject.SetActive(false);
        }

        SetupCompasses();
        // Cleared only after a complete pass. If the coroutine is stopped earlier, for instance by
        // deactivating the object, the next run tries the song of the day again.
        isFirstSongStart = false;
        yield return null;
    }

    public void SoundCloudButtonPortraitSongSelectedDelegate(IUIObject obj)
    {
        // Reads the static portraitSong at click time, so it opens the Link of whichever song was
        // last placed in a portrait.
        if (portraitSong != null && !string.IsNullOrEmpty(portraitSong.Link))
        {
            SteamUserFriends.instance.BrowseTo(portraitSong.Link);
        }
    }

    public void SelectedSong_BannerClicked()
    {
        // A discreetly set song is loaded through SongSelected, with pre-listen switched on for
        // when loading ends, and nothing happens while the loader is busy.
        if (Music.LastSongWasSetDiscreetly)
        {
            if (!SongLoader.busy)
            {
                HubManager.AutoPreListenNextLoadedSong = true;
                StartCoroutine(SongSelector_SongPane.SongSelected(Music.Instance.GetCurrentSong(), false));
            }
        }
        else if (allowSongPreListen)
        {
            // Otherwise the banner toggles a preview: it stops playback, or starts the current
            // song when the loader is idle and a gameplay scene is not loaded.
            if (Music.Instance.currentState == Music.MusicStates.playing)
            {
                Music.Instance.Stop();
            }
            else if (!SongLoader.busy && Application.loadedLevelName != "GameplayTricky" && Application.loadedLevelName != Game.GetGameplaySceneName())
            {
                Music.Instance.Play2(Music.Instance.GetCurrentSong(), -1f);
            }
        }
    }

    /// <summary>
    /// Shows the current mode as the portrait. Quick buttons are filled first from recently played
    /// modes and then with random mods, without repeating a lower-cased folder name. Unlike the
    /// skin card, this may use every quick button.
    /// </summary>
    IEnumerator ModeStart()
    {
        ModeSelect.Mode myMode = ModeSelect.GetCurrentMode();

        string txt = ModeSelect.GetModeTipText(myMode);
        if (!string.IsNullOrEmpty(txt))
        {
            skinOrModeContent.descriptionText.SetTheText(txt);
        }
        else
        {
            skinOrModeContent.descriptionText.SetTheText(string.Empty);
        }
        skinOrModeContent.topText.texts[0].SetTheText("MODE:");
        skinOrModeContent.topText.texts[1].SetTheText(myMode.dir.Name);

       
        skinOrModeContent.image.GetComponent<Renderer>().material.mainTexture = ModeSelect.GetModeTexture2D(myMode);
        quickModes = null;
        ModeSelect.Mode[] modes = ModeSelect.GetModFolders();

        // Up to four relative paths ordered by play recency; they are compared below against
        // lower-cased mode paths.
        List<string> recentoModes = ASDatabase.instance.GetModeRelativePathsSortedByPlayRecency(4);

        int quickButtonIndex = 0;

        quickModes = new List<ModeSelect.Mode>();

        bool isSecondPage = false;

        if (quickButtonsExtra != null)
        {
            foreach (HubCard_QuickButton button in quickButtonsExtra)
            {
                button.gameObject.SetActive(false);
            }
        }

        List<string> foundTitles = new List<string>();

        foreach (string modeRelativePathsByPlayTime in recentoModes)
        {
            for (int i = 0; i < modes.Length; i++)
            {
                string datedTimeMode = modes[i].relativePath.ToLower();
                if (modeRelativePathsByPlayTime == datedTimeMode)
                {
                    // With isSecondPage false, a mode qualifies only when its folder name differs
                    // from the current mode's.
                    if ((isSecondPage || modes[i].dir.Name != myMode.dir.Name))
                    {
                        ModeSelect.Mode mode = modes[i];

                        if (quickButtonIndex < quickButtons.Length)
                        {
                            if (!foundTitles.Contains(mode.dir.Name.ToLower()))
                            {
                                HubCard_QuickButton quickBtn = quickButtons[quickButtonIndex];
                                quickBtn.gameObject.SetActive(true);
                                UIButton button = quickButtons[quickButtonIndex].GetComponentInChildren<UIButton>();
                                button.scriptWithMethodToInvoke = this;
                                button.methodToInvoke = "SelectedQuickButton" + (quickButtonIndex + 1).ToString();
                                quickBtn.topText.SetTheText(mode.dir.Name);
                                foundTitles.Add(mode.dir.Name.ToLower());
                                string txt2 = ModeSelect.GetModeMicroTipText(mode);
                                if (!string.IsNullOrEmpty(txt2))
                                {
                                    quickBtn.buttomText.SetTheText(txt2);
                                }
                                else
                                {
                                    quickBtn.buttomText.SetTheText(string.Empty);
                                }


                                quickBtn.image.GetComponent<Renderer>().material.mainTexture = ModeSelect.GetModeTexture2D(mode);
                                if (quickModes == null)
                                {
                                    quickModes = new List<ModeSelect.Mode>();
                                }
                                quickModes.Add(mode);
                                if (isSecondPage)
                                {
                                    // Places button i at y = 40.64 - 10.1*i, for example y = 20.44
                                    // for i = 2.
                                    quickBtn.transform.localPosition = new Vector3(quickBtn.transform.localPosition.x, 40.64f + quickButtonIndex * -10.1f, quickBtn.transform.localPosition.z);

                                }

                                quickButtonIndex++;
                            }
                        }
                    }
                }
            }
        }

        // Random draws fill the remaining buttons, skipping names already shown. The cap of 1000
        // ends the loop when there are too few distinct mods, leaving quickButtonIndex short of
        // the button count.
        for (int i = 0; quickButtonIndex < quickButtons.Length && i < 1000; i++)// try to get something random, but still avoid infinite loops
        {
            ModeSelect.Mode mode = ModeSelect.GetRandomMod();
            if (mode.dir != null)
            {
                if (!string.IsNullOrEmpty(mode.dir.Name))
                {
                    if (!foundTitles.Contains(mode.dir.Name.ToLower()))
                    {
                        HubCard_QuickButton quickBtn = quickButtons[quickButtonIndex];
                        quickBtn.gameObject.SetActive(true);
                        UIButton button = quickButtons[quickButtonIndex].GetComponentInChildren<UIButton>();
                        button.scriptWithMethodToInvoke = this;
                        button.methodToInvoke = "SelectedQuickButton" + (quickButtonIndex + 1).ToString();
                        quickBtn.topText.SetTheText(mode.dir.Name);
                        foundTitles.Add(mode.dir.Name.ToLower());
                        string txt2 = ModeSelect.GetModeMicroTipText(mode);
                        if (!string.IsNullOrEmpty(txt2))
                        {
                            quickBtn.buttomText.SetTheText(txt2);
                        }
                        else
                        {
                            quickBtn.buttomText.SetTheText(string.Empty);
                        }
                        quickBtn.image.GetComponent<Renderer>().material.mainTexture = ModeSelect.GetModeTexture2D(mode);
                        if (quickModes == null)
                        {
                            quickModes = new List<ModeSelect.Mode>();
                        }
                        quickModes.Add(mode);
                        if (isSecondPage)
                        {
                            quickBtn.transform.localPosition = new Vector3(quickBtn.transform.localPosition.x, 40.64f + quickButtonIndex * -10.1f, quickBtn.transform.localPosition.z);
                        }
                        quickButtonIndex++;
                    }
                }
            }
        }

        UIButton btn = browseButton.GetComponentInChildren<UIButton>();
        btn.scriptWithMethodToInvoke = this;
        btn.methodToInvoke = "GoToModeBrowser";

        SetupCompasses();
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Shows the selected skin as the portrait. Up to three quick buttons are filled, first from
    /// recent skins that match an installed skin folder, then from random skins with new names, and
    /// the rest are hidden.
    /// </summary>
    IEnumerator SkinStart()
    {
        RingDesignManager.RingDesign currentSelected = RingDesignManager.selectedSkin;


        quickSkins = null;

        Debug.Log("SKIN PORTAIT TEXTURE:::::::::::::::::::::::");

        string txt = RingDesignManager.GetTipText(currentSelected.relativePath);
        if (!string.IsNullOrEmpty(txt))
        {
            skinOrModeContent.descriptionText.SetTheText(txt);
        }
        else
        {
            skinOrModeContent.descriptionText.SetTheText(string.Empty);
        }
        skinOrModeContent.topText.texts[0].SetTheText("SKIN:");
        if (currentSelected.dir != null)
        {
            skinOrModeContent.topText.texts[1].SetTheText(currentSelected.dir.Name);
        }

        skinOrModeContent.image.GetComponent<Renderer>().material.mainTexture = RingDesignManager.GetSkinUITexture(currentSelected.relativePath);

        List<string> foundTitles = new List<string>();


        int quickButtonIndex = 0;
        // skinsUsed is parallel to possibleSkinPaths and stops one installed folder from filling
        // two buttons.
        string[] possibleSkinPaths = RingDesignManager.FindSkins();
        bool[] skinsUsed = new bool[possibleSkinPaths.Length];

        List<RingDesignManager.RingDesign> recents = RingDesignManager.GetRecents(6);
        bool isSecondPage = false;
        // The skin card uses at most three quick buttons regardless of how many exist.
        int maxButtons = 3;
        foreach (RingDesignManager.RingDesign recentSkin in recents)
        {
            for (int i = 0; i < possibleSkinPaths.Length; i++)
            {
                DirectoryInfo skinDir = new DirectoryInfo(RingDesignManager.skinsPath + "/" + possibleSkinPaths[i] + "/");

                // Matches a recent skin to an installed folder by comparing full paths in lower
                // case.
                if (!skinsUsed[i] && skinDir.FullName.ToLower() == recentSkin.dir.FullName.ToLower())
                {
                    // DirectoryInfo has no overloaded ==, so this is a reference comparison, and
                    // the current skin is skipped only when both hold the same object.
                    if (isSecondPage || (recentSkin.dir != currentSelected.dir))
                    {
                        if (quickButtonIndex < maxButtons)
                        {
                            skinsUsed[i] = true; // should not add same skin again
                            foundTitles.Add(recentSkin.dir.Name.ToLower());
                            HubCard_QuickButton quickBtn = quickButtons[quickButtonIndex];
                            quickBtn.gameObject.SetActive(true);
                            UIButton button = quickButtons[quickButtonIndex].GetComponentInChildren<UIButton>();
                            button.scriptWithMethodToInvoke = this;
                            button.methodToInvoke = "SelectedQuickButton" + (quickButtonIndex + 1).ToString();
                            quickBtn.topText.SetTheText(recentSkin.dir.Name);

                            txt = RingDesignManager.GetTipText(recentSkin.relativePath);
                            if (!string.IsNullOrEmpty(txt))
                            {
                                quickBtn.buttomText.SetTheText(txt);
                            }
                            else
                            {
                                quickBtn.buttomText.SetTheText(string.Empty);
                            }

                            quickBtn.image.GetComponent<Renderer>().material.mainTexture = RingDesignManager.GetSkinUITexture(recentSkin.relativePath);

                            if (quickSkins == null)
                            {
                                quickSkins = new List<RingDesignManager.RingDesign>();
                            }
                            quickSkins.Add(recentSkin);
                            if (isSecondPage)
                            {
                                quickBtn.transform.localPosition = new Vector3(quickBtn.transform.localPosition.x, 40.64f - 10.1f * quickButtonIndex, quickBtn.transform.localPosition.z);
                            }

                            quickButtonIndex++;
                        }
                    }
                }
            }
        }

        // Random skins are taken only while slots remain, and any whose lower-cased name was
        // already shown is skipped.
        List<RingDesignManager.RingDesign> randoms = RingDesignManager.GetRandoms(4);
        foreach (RingDesignManager.RingDesign random in randoms)
        {
            if (quickButtonIndex < maxButtons)
            {
                if (!foundTitles.Contains(random.dir.Name.ToLower()))
                {
                    foundTitles.Add(random.dir.Name.ToLower());
                    HubCard_QuickButton quickBtn = quickButtons[quickButtonIndex];
                    quickBtn.gameObject.SetActive(true);
                    UIButton button = quickButtons[quickButtonIndex].GetComponentInChildren<UIButton>();
                    button.scriptWithMethodToInvoke = this;
                    button.methodToInvoke = "SelectedQuickButton" + (quickButtonIndex + 1).ToString();
                    quickBtn.topText.SetTheText(random.dir.Name);

                    txt = RingDesignManager.GetTipText(random.relativePath);
                    if (!string.IsNullOrEmpty(txt))
                    {
                        quickBtn.buttomText.SetTheText(txt);
                    }
                    else
                    {
                        quickBtn.buttomText.SetTheText(string.Empty);
                    }
                    quickBtn.image.GetComponent<Renderer>().material.mainTexture = RingDesignManager.GetSkinUITexture(random.relativePath);

                    if (quickSkins == null)
                    {
                        quickSkins = new List<RingDesignManager.RingDesign>();
                    }
                    quickSkins.Add(random);
                    if (isSecondPage)
                    {
                        quickBtn.transform.localPosition = new Vector3(quickBtn.transform.localPosition.x, 40.64f - 10.1f * quickButtonIndex, quickBtn.transform.localPosition.z);
                    }
                    quickButtonIndex++;
                }
            }
        }

        // Hides the buttons beyond the last one filled, including everything past maxButtons.
        for (; quickButtonIndex < quickButtons.Length; quickButtonIndex++)
        {
            quickButtons[quickButtonIndex].gameObject.SetActive(false);
        }

        UIButton btn = browseButton.GetComponentInChildren<UIButton>();
        btn.scriptWithMethodToInvoke = this;
        btn.methodToInvoke = "GoToSkinBrowser";

        SetupCompasses();
        yield return new WaitForEndOfFrame();
    }




    /// <summary>
    /// Browse buttons are wired to these by method name; each only broadcasts a message.
    /// </summary>
    public void GoToModeBrowser()
    {
        Messenger.Broadcast("BrowseModesClicked");
    }
    public void GoToSkinBrowser()
    {
        Messenger.Broadcast("BrowseSkinsClicked");
    }
    public void GoToMusicBrowser()
    {
        Messenger.Broadcast("BrowseSongsClicked");
    }



    void ChangeScene(string newSceneName)
    {
        Application.LoadLevel(newSceneName);
    }
}
