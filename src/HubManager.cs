/*
 * Drives the menu hub as a small state machine. Button clicks, song, mode and skin changes, and
 * video prescans arrive as message-bus events and funnel into ChangeState, which hides every panel
 * and then shows only the one for the new state. The current state is static, so it survives scene
 * reloads and is read by coroutines such as the browse tip. Listeners are registered in OnEnable
 * and removed in OnDisable. OnEnable also starts fetching a server message shown as a text mesh,
 * and a static flag set before a scene load makes the next load open the song browser.
 */
using System;
using System.Collections;
using UnityEngine;
using Discord;
using UnityEngine.SceneManagement;
using AS2;

public class HubManager : MonoBehaviour
{
    /// <summary>
    /// The panels the hub can show. youtubeprescan has no case in ChangeState, so switching to it
    /// only hides everything.
    /// </summary>
    public enum HubState
    {
        hub,
        modes,
        skins,
        songs,
        youtubeprescan
    }
    public GameObject hubDisplayObjectsRoot;

    public ModeSelectorLoader modesLoader;

    public SkinSelectorLoader skinsLoader;

    public SongSelectorLoader songSelectorLoader;

    /// <summary>
    /// Static and shared by every instance. It starts as hub, the enum's first value, and Start
    /// resets it to hub. ChangeState compares against it to skip repeated switches.
    /// </summary>
    public static HubState currentState;

    public GameObject backgroundDialogBox_Skin;

    public GameObject backgroundDialogBox_Mode;

    public GameObject backButton;

    public HubCard songCard;

    /// <summary>
    /// OnLevelFinishedLoadingCO consumes this flag once and clears it, so it affects only the next
    /// scene load.
    /// </summary>
    public static bool changeHubToSongsSelectorOnLevelLoad;

    /// <summary>
    /// Counts Start calls this session, so the browse tip coroutine runs only from the second hub
    /// start on.
    /// </summary>
    private static int timesHubStarted;

    private static bool hasShownScannerPopupThisSession;

    /// <summary>
    /// Session copy of the TimesOpenedSongBrowser pref. While it is below 1 the pref is reread, and
    /// once it reaches 1 the pref is not read or written again this session.
    /// </summary>
    public static int timesOpenedSongBrowser;

    /// <summary>
    /// One-shot request. OnSongChanged starts the menu song preview when this and
    /// HubCard.allowSongPreListen are both true, then clears it.
    /// </summary>
    public static bool AutoPreListenNextLoadedSong;

    /// <summary>
    /// Created at runtime in Start, so it is kept out of serialization.
    /// </summary>
    [NonSerialized]
    public TextMesh AS2InfoVersionText;

    [NonSerialized]
    public TextMesh AS2InfoMOTDText;

    /// <summary>
    /// Each listener added here has a matching removal in OnDisable. Adding one without the other
    /// would leave a handler on the static bus after this object is disabled. The message fetch
    /// restarts every time the component is enabled.
    /// </summary>
    private void OnEnable()
    {
        Messenger.AddListener("BrowseSkinsClicked", OnBrowseSkinsClicked);
        Messenger.AddListener("BrowseModesClicked", OnBrowseModesClicked);
        Messenger.AddListener("BrowseSongsClicked", OnBrowseSongsClicked);
        Messenger.AddListener("InvalidateCachedSkinsDisplay", OnInvalidateCachedSkinsDisplay);
        Messenger.AddListener("InvalidateCachedModesDisplay", OnInvalidateCachedModesDisplay);
        Messenger.AddListener("ModeChanged", OnModeChanged);
        Messenger.AddListener("SkinChanged", OnSkinChanged);
        Messenger<Song>.AddListener("SongChanged", OnSongChanged);
        Messenger.AddListener("SettingsClosed", OnSettingsClosed);
        Messenger.AddListener("VideoPrescanAborted", OnVideoPrescanAborted);
        Messenger.AddListener("VideoPrescanStartedAS2", OnVideoPrescanStartedAS2);
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading;
        StartCoroutine(ShowServerMessageCO());
    }

    private void OnDisable()
    {
        Messenger.RemoveListener("BrowseSkinsClicked", OnBrowseSkinsClicked);
        Messenger.RemoveListener("BrowseModesClicked", OnBrowseModesClicked);
        Messenger.RemoveListener("BrowseSongsClicked", OnBrowseSongsClicked);
        Messenger.RemoveListener("InvalidateCachedSkinsDisplay", OnInvalidateCachedSkinsDisplay);
        Messenger.RemoveListener("InvalidateCachedModesDisplay", OnInvalidateCachedModesDisplay);
        Messenger.RemoveListener("ModeChanged", OnModeChanged);
        Messenger.RemoveListener("SkinChanged", OnSkinChanged);
        Messenger<Song>.RemoveListener("SongChanged", OnSongChanged);
        Messenger.RemoveListener("SettingsClosed", OnSettingsClosed);
        Messenger.RemoveListener("VideoPrescanAborted", OnVideoPrescanAborted);
        Messenger.RemoveListener("VideoPrescanStartedAS2", OnVideoPrescanStartedAS2);
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;
    }

    private void OnLevelFinishedLoading(Scene scene, LoadSceneMode mode)
    {
        StartCoroutine(OnLevelFinishedLoadingCO());
    }

    /// <summary>
    /// Defers to the next frame so objects in the newly loaded scene have run their startup before
    /// BrowseSongsClicked is broadcast.
    /// </summary>
    private IEnumerator OnLevelFinishedLoadingCO()
    {
        yield return null;
        if (HubManager.changeHubToSongsSelectorOnLevelLoad)
        {
            VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.songs;
            // DONT_REQUIRE_LISTENER lets the broadcast go through even when nothing is listening.
            Messenger.Broadcast("BrowseSongsClicked", MessengerMode.DONT_REQUIRE_LISTENER);
            HubManager.changeHubToSongsSelectorOnLevelLoad = false;
        }
    }

    /// <summary>
    /// Runs as a coroutine. It sets up the scene, then waits a frame before broadcasting
    /// HubManagerStarted, so other components' Start methods have already run.
    /// </summary>
    private IEnumerator Start()
    {
        // The backdrop is looked up by name, and any positive value of the Disable Background pref
        // turns it off.
        GameObject SS = GameObject.Find("SkyscreenTheGrid");

        if (PlayerPrefs.GetInt("Disable Background", 0) > 0)
        {
            SS.SetActive(false);
        }

        // The bottom bar is cached globally and looked up by name only the first time. Its local x
        // is kept, while y and z become 0.
        if (Globals.NavBottomBar == null)
        {
            Globals.NavBottomBar = GameObject.Find("BottomBar");
        }

        Globals.NavBottomBar.transform.localPosition = new Vector3(Globals.NavBottomBar.transform.localPosition.x, 0f);

        // The version text lives on this hub object itself as an added TextMesh, built from the
        // Version and DevBranch resources.
        AS2InfoVersionText = gameObject.AddComponent<TextMesh>();

        AS2InfoVersionText.text = "Audiosurf 2 Community Patch\nVer.: x64 - " + Globals.GetResource<string>("Version") + " - " + Globals.GetResource<string>("DevBranch") + "\npatchnotes.example";
        AS2InfoVersionText.name = "AS2infoVer";
        AS2InfoVersionText.transform.localPosition = new Vector3(-175f, 99f);
        AS2InfoVersionText.transform.localScale = new Vector3(0.25f, 0.25f, 1f);
        AS2InfoVersionText.fontSize = 50;
        AS2InfoVersionText.characterSize = 3f;
        AS2InfoVersionText.alignment = TextAlignment.Left;

        // Reset on each hub start because the static value may be left over from before the scene
        // load.
        HubManager.currentState = HubManager.HubState.hub;
        // The ride summary flag chooses between two presence updates. When it is set, the summary
        // prefab is spawned and the flag is cleared, so a later hub start won't show it again.
        if (!ScorecardFinal.shouldShowOnTopHUB)
        {
            DiscordController.showBrowsingHub();
        }
        if (ScorecardFinal.shouldShowOnTopHUB)
        {
            DiscordController.showFinalScore();
            _ = Instantiate(Resources.Load("RideSummary"));
            ScorecardFinal.shouldShowOnTopHUB = false;
        }
        // Skipped on the first start of the session. Stopping by name before starting keeps at
        // most one tip coroutine running.
        if (HubManager.timesHubStarted > 0)
        {
            base.StopCoroutine("ShowMusicBrowseTipIfWhenNeeded");
            base.StartCoroutine("ShowMusicBrowseTipIfWhenNeeded");
        }
        HubManager.timesHubStarted++;
        yield return null;
        Messenger.Broadcast("HubManagerStarted", MessengerMode.DONT_REQUIRE_LISTENER);
        yield return new WaitForEndOfFrame();
        yield break;
    }

    /// <summary>
    /// Fetches text from the server keyed by the short version string and shows it centered below
    /// the hub. A request error or an empty reply leaves the screen unchanged. The text mesh is
    /// created on the first success and reused after that, and rich text is on so that tags in the
    /// reply render.
    /// </summary>
    private IEnumerator ShowServerMessageCO()
    {
        WWW www = new WWW(Globals.BaseUrl + "/api/v1/motd?v=" + AS2.Globals.GetShortVersionString());
        yield return www;

        if (!String.IsNullOrEmpty(www.error) || String.IsNullOrEmpty(www.text))
        {
            yield break;
        }

        if (AS2InfoMOTDText == null)
        {
            // The GameObject is created with a TextMesh, so GetComponent finds it. It has no
            // parent, so its local position is in world space.
            AS2InfoMOTDText = new GameObject("ServerMessage", new Type[] { typeof(TextMesh) }).GetComponent<TextMesh>();
            AS2InfoMOTDText.richText = true;
            AS2InfoMOTDText.name = "ServerMessage";
            AS2InfoMOTDText.anchor = TextAnchor.MiddleCenter;
            AS2InfoMOTDText.transform.localPosition = new Vector3(0f, -75f, 0f);
            AS2InfoMOTDText.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
            AS2InfoMOTDText.fontSize = 30;
            AS2InfoMOTDText.characterSize = 3f;
            AS2InfoMOTDText.alignment = TextAlignment.Center;
        }

        AS2InfoMOTDText.text = www.text;
    }

    /// <summary>
    /// Hides panels by moving their roots to x = 999999, except the two dialog backgrounds and the
    /// back button, which are deactivated. The skin and mode lists are moved only if they have been
    /// built.
    /// </summary>
    private void HideAll()
    {
        Vector3 bottomOffscreen = new Vector3(999999f, 0f, 0f);
        if (skinsLoader.ringDesignManager != null && skinsLoader.ringDesignManager.scrollListRootGO != null)
        {
            skinsLoader.ringDesignManager.scrollListRootGO.transform.position = bottomOffscreen;
        }
        backgroundDialogBox_Skin.SetActive(false);
        if (modesLoader.modeSelect != null && modesLoader.modeSelect.scrollListRootGO != null)
        {
            modesLoader.modeSelect.scrollListRootGO.transform.position = bottomOffscreen;
        }
        backgroundDialogBox_Mode.SetActive(false);
        hubDisplayObjectsRoot.transform.position = bottomOffscreen;
        SongSelectorLoader.songBrowser.transform.position = bottomOffscreen;
        backButton.SetActive(false);
    }

    /// <summary>
    /// Switches to newState unless it is already current. forceRefresh reruns the switch anyway,
    /// which the invalidate handlers need after rebuilding a list. ChangingHubState goes out before
    /// anything changes. Any active YouTube prelisten screen is then cleaned up, everything is
    /// hidden, and only the new state's panel is moved back to the origin and given its starting
    /// hover.
    /// </summary>
    public void ChangeState(HubManager.HubState newState, bool forceRefresh = false)
    {
        if (newState == HubManager.currentState && !forceRefresh)
        {
            return;
        }
        Messenger<HubManager.HubState>.Broadcast("ChangingHubState", newState, MessengerMode.DONT_REQUIRE_LISTENER);
        GameObject yt = GameObject.Find("YoutubePrelistenScreenGO");
        if (yt != null)
        {
            CoherentYoutubeHandler cyt = yt.GetComponent<CoherentYoutubeHandler>();

            cyt.Cleanup();

            yt.SetActive(false);
            // Renaming keeps later lookups by this name from matching the retired screen.
            yt.name = "YoutubePrelistenScreenGO_Inactive";
        }
        HideAll();
        // Always false here, so skins, modes and songs show the back button, while hub leaves it
        // hidden by HideAll.
        bool hidingBackButton = false;
        switch (newState)
        {
            case HubManager.HubState.skins:
                DiscordController.showBrowsingSkins();
                // InitIfNeeded builds the list first, because the lines after it dereference the
                // list root.
                skinsLoader.InitIfNeeded();
                skinsLoader.ringDesignManager.scrollListRootGO.SetActive(true);
                skinsLoader.ringDesignManager.scrollListRootGO.transform.position = Vector3.zero;
                skinsLoader.ringDesignManager.SetStartingHover();
                backgroundDialogBox_Skin.SetActive(true);
                if (!hidingBackButton)
                {
                    backButton.SetActive(true);
                }
                break;
            case HubManager.HubState.modes:
                DiscordController.showBrowsingModes();
                modesLoader.InitIfNeeded();
                modesLoader.modeSelect.scrollListRootGO.SetActive(true);
                modesLoader.modeSelect.scrollListRootGO.transform.position = Vector3.zero;
                modesLoader.modeSelect.SetStartingHover();
                backgroundDialogBox_Mode.SetActive(true);
                if (!hidingBackButton)
                {
                    backButton.SetActive(true);
                }
                break;
            case HubManager.HubState.hub:
                DiscordController.showBrowsingHub();
                hubDisplayObjectsRoot.transform.position = Vector3.zero;
                songCard.SetStartingHover();
                break;
            case HubManager.HubState.songs:
                DiscordController.showBrowsingSongs();
                SongSelectorLoader.songBrowser.transform.position = Vector3.zero;
                SongSelectorLoader.SetStartingHover();
                // Increments the pref at most once per session, because the cached value is at
                // least 1 after the first open. For example, with a pref of 3, the first open
                // reads 3 and stores 4, and later opens leave it at 4.
                if (HubManager.timesOpenedSongBrowser < 1)
                {
                    HubManager.timesOpenedSongBrowser = PlayerPrefs.GetInt("TimesOpenedSongBrowser", 0);
                    HubManager.timesOpenedSongBrowser++;
                    PlayerPrefs.SetInt("TimesOpenedSongBrowser", HubManager.timesOpenedSongBrowser);
                }
                // This tip counter only rises from 0 to 1 and then stays there.
                int num = PlayerPrefs.GetInt("TimesSeenSongBrowserTip1", 0);
                if (num < 1)
                {
                    num++;
                    PlayerPrefs.SetInt("TimesSeenSongBrowserTip1", num);
                }
                if (!hidingBackButton)
                {
                    backButton.SetActive(true);
                }
                break;
        }
        // Set last so that ChangingHubState handlers still see the old state.
        HubManager.currentState = newState;
    }

    /// <summary>
    /// Waits two frames, then until any ride summary closes, then 1.5 seconds, then until settings
    /// close. It shows the how-to-browse tip only if the hub is still in its main state and neither
    /// the session counter nor the saved pref shows the browser was ever opened. The tip's own pref
    /// limits it to one showing while that pref is kept.
    /// </summary>
    private IEnumerator ShowMusicBrowseTipIfWhenNeeded()
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        while (RideSummaryManager.isOpen)
        {
            yield return new WaitForEndOfFrame();
        }
        yield return new WaitForSeconds(1.5f);
        while (Settings.dialogOpen)
        {
            yield return new WaitForEndOfFrame();
        }
        if (HubManager.currentState == HubManager.HubState.hub && HubManager.timesOpenedSongBrowser < 1)
        {
            // Rereads the pref so an opening recorded in an earlier session counts.
            HubManager.timesOpenedSongBrowser = PlayerPrefs.GetInt("TimesOpenedSongBrowser", 0);
            if (HubManager.timesOpenedSongBrowser < 1)
            {
                int timesTipShown = PlayerPrefs.GetInt("TimesSeenHowToBrowseSongsTip", 0);
                if (timesTipShown < 1)
                {
                    _ = Instantiate(Resources.Load("Hub_TipPopup_SongBrowser"));
                    PlayerPrefs.SetInt("TimesSeenHowToBrowseSongsTip", 1);
                }
            }
        }
        yield break;
    }

    /// <summary>
    /// Restores hover focus to the song card only when no gameplay scene is loaded.
    /// </summary>
    private void OnSettingsClosed()
    {
        if (Application.loadedLevelName != "GameplayTricky" && Application.loadedLevelName != Game.GetGameplaySceneName())
        {
            songCard.SetStartingHover();
        }
    }

    private void OnBrowseSkinsClicked()
    {
        ChangeState(HubManager.HubState.skins, false);
    }

    private void OnBrowseModesClicked()
    {
        ChangeState(HubManager.HubState.modes, false);
    }

    /// <summary>
    /// Closes any YouTube prelisten screen, then returns to the song browser. If a song is still
    /// loading, the hub state is left as it is.
    /// </summary>
    public void OnBackFromDifficultySelect()
    {
        GameObject yt = GameObject.Find("YoutubePrelistenScreenGO");
        if (yt != null)
        {
            CoherentYoutubeHandler cyt = yt.GetComponent<CoherentYoutubeHandler>();

            cyt.Cleanup();

            yt.SetActive(false);
            yt.name = "YoutubePrelistenScreenGO_Inactive";
        }
        if (!SongLoader.busy)
        {
            ChangeState(HubManager.HubState.songs, false);
            VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.songs;
        }
    }

    private void OnVideoPrescanStartedAS2()
    {
        ChangeState(HubManager.HubState.youtubeprescan, false);
    }

    private void OnVideoPrescanAborted()
    {
        // An aborted prescan takes the same path as backing out of difficulty select.
        OnBackFromDifficultySelect();
    }

    /// <summary>
    /// Changes only the VR shield state and leaves the hub panel state alone.
    /// </summary>
    public void OnBackFromEnvironmentSelect()
    {
        VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.shields;
    }

    public void OnBackFromShieldSelect()
    {
        VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.modesskins;
    }

    private void OnBrowseSongsClicked()
    {
        // Ignored while SongLoader is busy, so the browser is not opened mid-load.
        if (!SongLoader.busy)
        {
            ChangeState(HubManager.HubState.songs, false);
        }
    }

    private void ReturnToHubIfNotAlreadyThere()
    {
        if (HubManager.currentState != HubManager.HubState.hub)
        {
            ChangeState(HubManager.HubState.hub, false);
        }
    }

    /// <summary>
    /// Ignored while loadingDethroneChallengSettings is set, so loading those settings does not
    /// pull the hub back to its main state.
    /// </summary>
    private void OnSongChanged(Song s)
    {
        if (!HubCardSocial.loadingDethroneChallengSettings)
        {
            ReturnToHubIfNotAlreadyThere();
            if (HubCard.allowSongPreListen && HubManager.AutoPreListenNextLoadedSong)
            {
                // Restarting by name keeps a single preview coroutine running.
                base.StopCoroutine("StartMenuSongCO");
                base.StartCoroutine("StartMenuSongCO");
                HubManager.AutoPreListenNextLoadedSong = false;
            }
        }
    }

    /// <summary>
    /// Waits two frames, then polls each frame until SongLoader finishes or 11 real-time seconds
    /// pass. It plays the current song as menu music only if loading finished in time and no
    /// gameplay scene is loaded. Real time keeps time-scale changes from stretching the timeout,
    /// and playback exceptions are logged rather than rethrown.
    /// </summary>
    private IEnumerator StartMenuSongCO()
    {
        float startTime = Time.realtimeSinceStartup;
        float maxTime = 11f;
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        bool timedOut = false;
        while (SongLoader.busy && !timedOut)
        {
            // For example, if the wait starts at 100.0 s, a check at 111.2 s exceeds 11 and ends
            // the wait without playing.
            if (Time.realtimeSinceStartup - startTime > maxTime)
            {
                timedOut = true;
            }
            yield return new WaitForEndOfFrame();
        }
        if (!timedOut && !timedOut && Application.loadedLevelName != "GameplayTricky" && Application.loadedLevelName != Game.GetGameplaySceneName())
        {
            try
            {
                Music.Instance.Play2(Music.Instance.GetCurrentSong(), -1f);
            }
            catch (Exception ex)
            {
                Debug.LogError("Menu music exception error:" + ex.ToString());
            }
        }
        yield break;
    }

    private void OnModeChanged()
    {
        if (!HubCardSocial.loadingDethroneChallengSettings)
        {
            ReturnToHubIfNotAlreadyThere();
        }
    }

    private void OnSkinChanged()
    {
        ReturnToHubIfNotAlreadyThere();
    }

    public void BackClicked()
    {
        ReturnToHubIfNotAlreadyThere();
    }

    /// <summary>
    /// Destroys the cached skins list so that it is rebuilt, clearing both the instance and the
    /// static reference so neither points at the destroyed object. Deactivating hides the list
    /// immediately, since Destroy takes effect at frame end. If the skins panel is showing, it is
    /// rebuilt and re-shown with forceRefresh, because the state has not changed and ChangeState
    /// would otherwise return early.
    /// </summary>
    private void OnInvalidateCachedSkinsDisplay()
    {
        if (skinsLoader.ringDesignManager != null && skinsLoader.ringDesignManager.scrollListRootGO != null)
        {
            GameObject gameObject = skinsLoader.ringDesignManager.scrollListRootGO;
            gameObject.SetActive(false);
            UnityEngine.Object.Destroy(gameObject);
            skinsLoader.ringDesignManager.scrollListRootGO = null;
            RingDesignManager.static_scrollListGO_nonDedicatedSkins = null;
        }
        if (HubManager.currentState == HubManager.HubState.skins)
        {
            skinsLoader.InitIfNeeded();
            ChangeState(HubManager.HubState.skins, true);
        }
    }

    /// <summary>
    /// Mirrors the skins handler for the modes list and its static cache.
    /// </summary>
    private void OnInvalidateCachedModesDisplay()
    {
        if (modesLoader.modeSelect != null && modesLoader.modeSelect.scrollListRootGO != null)
        {
            GameObject gameObject = modesLoader.modeSelect.scrollListRootGO;
            gameObject.SetActive(false);
            UnityEngine.Object.Destroy(gameObject);
            modesLoader.modeSelect.scrollListRootGO = null;
            ModeSelect.static_scrollListGO = null;
        }
        if (HubManager.currentState == HubManager.HubState.modes)
        {
            modesLoader.InitIfNeeded();
            ChangeState(HubManager.HubState.modes, true);
        }
    }
}
