/*
 * Keeps a hidden IMGUI text field focused and binds it to one of three static strings, chosen by
 * which reference is set: the song search string when songPane is set, the leaderboard comment
 * when only leaderboardBoard is set, and the e-mail address when neither is. Gamepad messages
 * either rewrite that string or store the submitted text and request an action. Enter, a gamepad
 * submit or a "StartSongSearch" message raises a pending flag, and the next visible OnGUI call
 * acts on it by running a search, posting a ride comment or sending the e-mail. Update can
 * broadcast the current text to child labels through SetText, and it deactivates a configured
 * object after a send.
 */
using System;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    /// <summary>
    /// When true, Update sends the bound string every frame as a "SetText" message to this object
    /// and its children.
    /// </summary>
    public bool broadcastRelevantText;

    public SongSelector songSelector;

    public LeaderboardBoard leaderboardBoard;

    public GUISkin guiskin;

    public SongSelector_SongPane songPane;

    /// <summary>
    /// Position and size are in 1280x720 baseline units and are scaled to the AspectUtility screen
    /// in OnGUI; x is then overridden with an off-screen value.
    /// </summary>
    public float x = 10f;

    public float y = 10f;

    public float width = 200f;

    public float height = 20f;

    /// <summary>
    /// Font size is this fraction of the screen height, so 0.01 on a 1080-pixel screen gives
    /// (int)10.8 = 10.
    /// </summary>
    public float fontSizeScaler = 0.01f;

    public GameObject goToDisableAfterSending;

    public GameObject goToDisableWhileActive;

    public GameObject goToEnableAfterSending;

    /// <summary>
    /// Set in OnGUI after a send and consumed in Update, so goToDisableAfterSending is deactivated
    /// outside GUI event handling.
    /// </summary>
    private bool goDisablePending;

    /// <summary>
    /// Filled by OnGamepadTextEntered; on the next action the stored text replaces the bound string
    /// and the flag is cleared.
    /// </summary>
    private bool useGamepadEnteredText;

    private string gamepadEnteredText;

    private float baselineHeight = 720f;

    private float baselineWidth = 1280f;

    /// <summary>
    /// Static, so every instance shares it; the placeholder is replaced in OnEnable when a
    /// non-empty address is available.
    /// </summary>
    public static string emailAddress = "EMAIL ADDRESS";

    /// <summary>
    /// Pending request to act on the text; it stays set until an OnGUI call in which the field is
    /// visible.
    /// </summary>
    private bool doActionOnText;

    /// <summary>
    /// prevTextEntry and lastTimeTextChanged debounce the automatic local search, and
    /// prevSearchedSongString stops the same string from being searched twice in a row.
    /// </summary>
    private string prevTextEntry = string.Empty;

    private string prevSearchedSongString = string.Empty;

    private float lastTimeTextChanged;

    private bool isActive;

    /// <summary>
    /// Listeners are added here and removed in OnDisable, so only enabled instances receive
    /// messages; goToDisableWhileActive stays hidden for as long as this component is enabled.
    /// </summary>
    private void OnEnable()
    {
        Messenger<string>.AddListener("GamepadTextEntered", OnGamepadTextEntered);
        Messenger<string>.AddListener("GamepadTextChanged", OnGamepadTextChanged);
        Messenger.AddListener("StartSongSearch", OnStartSongSearch);
        if (!string.IsNullOrEmpty(SteamUserFriends.email_address))
        {
            emailAddress = SteamUserFriends.email_address;
        }
        if (goToDisableWhileActive != null)
        {
            goToDisableWhileActive.SetActive(false);
        }
    }

    private void OnDisable()
    {
        Messenger<string>.RemoveListener("GamepadTextEntered", OnGamepadTextEntered);
        Messenger<string>.RemoveListener("GamepadTextChanged", OnGamepadTextChanged);
        Messenger.RemoveListener("StartSongSearch", OnStartSongSearch);
        if (goToDisableWhileActive != null)
        {
            goToDisableWhileActive.SetActive(true);
        }
    }

    private void OnGamepadTextChanged(string str)
    {
        if (base.enabled && base.gameObject.activeInHierarchy)
        {
            // With a song pane set, the search string is written only while the hub is in the
            // songs state. Without one, the comment or e-mail address is written.
            bool inSongsState = songPane != null && HubManager.currentState == HubManager.HubState.songs;
            if (songPane != null)
            {
                if (inSongsState)
                {
                    SongSelector_SongPane.searchString = str;
                }
            }
            else if (leaderboardBoard != null)
            {
                LeaderboardBoard.commentTextInput = str;
            }
            else
            {
                emailAddress = str;
            }
        }
    }

    /// <summary>
    /// Uses the same gate as OnGamepadTextChanged but has no comment or e-mail branch; when the
    /// gate fails, the submitted text is ignored.
    /// </summary>
    private void OnGamepadTextEntered(string str)
    {
        if (base.enabled && base.gameObject.activeInHierarchy)
        {
            bool inSongsState = songPane != null && HubManager.currentState == HubManager.HubState.songs;
            if (songPane == null || inSongsState)
            {
                gamepadEnteredText = str;
                useGamepadEnteredText = true;
                EnterOrSendText();
            }
        }
    }

    private void OnStartSongSearch()
    {
        if (base.enabled && base.gameObject.activeInHierarchy)
        {
            EnterOrSendText();
        }
    }

    public void ClearEntryText2()
    {
    }

    /// <summary>
    /// Picks the string in the same priority order as OnGUI and Update: song pane first, then
    /// leaderboard board, then e-mail.
    /// </summary>
    public void ClearEntryText()
    {
        if (songPane != null)
        {
            SongSelector_SongPane.searchString = string.Empty;
        }
        else if (leaderboardBoard != null)
        {
            LeaderboardBoard.commentTextInput = string.Empty;
        }
        else
        {
            emailAddress = string.Empty;
        }
    }

    /// <summary>
    /// Only raises the flag; the search or send happens in a later OnGUI call, and only while the
    /// field is visible.
    /// </summary>
    public void EnterOrSendText()
    {
        doActionOnText = true;
    }

    private void OnGUI()
    {
        // Visibility rules: with a song pane the field is shown only while searching. Without one
        // it is hidden on the songs screen. An e-mail instance is also hidden while any
        // leaderboard tab is open, and every instance is hidden while the SoundCloud login window
        // shows.
        bool visible = true;
        if (songPane != null)
        {
            visible = SongSelector_SongPane.isSearching;
        }
        if (HubManager.currentState == HubManager.HubState.songs && songPane == null)
        {
            visible = false;
        }
        if (songPane == null && leaderboardBoard == null && (HubManager.currentState == HubManager.HubState.songs || Leaderboard.currentTab != Leaderboard.tab.none))
        {
            visible = false;
        }
        if (SoundCloud.ShowingLoginWindow)
        {
            visible = false;
        }
        if (visible)
        {
            string name = "TextInputBox";
            if (songPane != null)
            {
                name = "TextInputBoxSongSearch";
                // Any change records the time. Once the text has stayed the same for over 0.2 s,
                // is longer than 2 characters, local-only search is selected, it was not the last
                // string searched and it is not the placeholder, a search is queued. For example,
                // "abc" left alone from t=5.0 is searched on the first call after t=5.2.
                if (prevTextEntry != SongSelector_SongPane.searchString)
                {
                    lastTimeTextChanged = Time.realtimeSinceStartup;
                    prevTextEntry = SongSelector_SongPane.searchString;
                }
                else if (Time.realtimeSinceStartup - lastTimeTextChanged > 0.2f && SongSelector_SongPane.searchString.Length > 2 && !SearchPreferenceCheckbox.searchOnline && SearchPreferenceCheckbox.searchLocal && prevSearchedSongString != SongSelector_SongPane.searchString && SongSelector_SongPane.searchString != "SEARCH MUSIC")
                {
                    doActionOnText = true;
                }
            }
            else
            {
                name = (leaderboardBoard != null ? "TextInputBoxComment" : "TextInputBoxEmailAddress");
            }
            // The action runs on any GUI event while the flag is pending; otherwise it runs only
            // on a KeyDown of Return or keypad Enter.
            if (doActionOnText || (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)))
            {
                if (songPane != null)
                {
                    if (useGamepadEnteredText)
                    {
                        SongSelector_SongPane.searchString = gamepadEnteredText;
                    }
                    // An empty string skips the search, but the flags are still cleared and the
                    // disable is still scheduled below.
                    if (!string.IsNullOrEmpty(SongSelector_SongPane.searchString))
                    {
                        prevSearchedSongString = SongSelector_SongPane.searchString;
                        songPane.DoSearch(SongSelector_SongPane.searchString, true);
                    }
                }
                else if (leaderboardBoard != null)
                {
                    if (useGamepadEnteredText)
                    {
                        LeaderboardBoard.commentTextInput = gamepadEnteredText;
                    }
                    if (!string.IsNullOrEmpty(LeaderboardBoard.commentTextInput))
                    {
                        // The tab comes from the board object's lowercased name; a name matching
                        // none of the three cases keeps the global tab.
                        Leaderboard.tab tab = Leaderboard.tab.@global;
                        string text = leaderboardBoard.name.ToLower();
                        switch (text)
                        {
                            case "boardregion":
                                tab = Leaderboard.tab.region;
                                break;
                            case "boardfriends":
                                tab = Leaderboard.tab.friends;
                                break;
                            case "boardpublic":
                                tab = Leaderboard.tab.@global;
                                break;
                        }
                        LeaderboardData.instance.SetRideComment(LeaderboardBoard.commentTextInput, tab);
                    }
                }
                else
                {
                    if (useGamepadEnteredText)
                    {
                        emailAddress = gamepadEnteredText;
                    }
                    if (!string.IsNullOrEmpty(emailAddress))
                    {
                        SteamUserFriends.instance.UpdateUserEmailAddress(emailAddress, goToEnableAfterSending);
                    }
                }
                // Both flags are cleared even when nothing was sent, so a stored gamepad text is
                // used at most once.
                doActionOnText = false;
                useGamepadEnteredText = false;
                if (goToDisableAfterSending != null)
                {
                    goDisablePending = true;
                }
            }
            if (guiskin != null)
            {
                GUI.skin = guiskin;
                float screenWidth = AspectUtility.screenWidth;
                float screenHeight = AspectUtility.screenHeight;
                // GUI.skin is assigned only when a skin is set; otherwise the current skin and
                // font sizes are left as they are.
                guiskin.box.fontSize = (int)(fontSizeScaler * screenHeight);
                guiskin.textField.fontSize = (int)(fontSizeScaler * screenHeight);
            }
            // Baseline coordinates are scaled to the AspectUtility screen size and shifted by its
            // offsets; x=10 on a 1920-wide screen gives xOffset+15.
            float left = AspectUtility.xOffset + AspectUtility.screenWidth * (x / baselineWidth);
            float top = AspectUtility.yOffset + AspectUtility.screenHeight * (y / baselineHeight);
            float fieldWidth = AspectUtility.screenWidth * (width / baselineWidth);
            float fieldHeight = AspectUtility.screenHeight * (height / baselineHeight);
            // The name has to be set before TextField is called so that FocusControl below can
            // find this control.
            GUI.SetNextControlName(name);
            if (songPane != null)
            {
                // The field is moved far off-screen, so it is never seen but still takes keyboard
                // input while focused; search text is capped at 256 characters in YouTube-URL mode
                // and at 35 otherwise.
                left = 9999999f;
                if (SearchUI.searchMode == SearchUI.SearchMode.youtube_url)
                {
                    SongSelector_SongPane.searchString = GUI.TextField(new Rect(left, top, fieldWidth, fieldHeight), SongSelector_SongPane.searchString, 256);
                }
                else
                {
                    SongSelector_SongPane.searchString = GUI.TextField(new Rect(left, top, fieldWidth, fieldHeight), SongSelector_SongPane.searchString, 35);
                }
            }
            else if (leaderboardBoard != null)
            {
                left = 9999999f;
                LeaderboardBoard.commentTextInput = GUI.TextField(new Rect(left, top, fieldWidth, fieldHeight), LeaderboardBoard.commentTextInput, 140);
            }
            else
            {
                // Comments and e-mail addresses are capped at 140 characters.
                left = 99999f;
                emailAddress = GUI.TextField(new Rect(left, top, fieldWidth, fieldHeight), emailAddress, 140);
            }
            GUI.FocusControl(name);
            // isActive becomes true on the first visible call and is reset to false in the else
            // branch whenever the field is hidden.
            if (!isActive || songPane != null)
            {
                isActive = true;
                GUI.FocusControl(name);
            }
        }
        else
        {
            isActive = false;
        }
    }

    private void Update()
    {
        if (broadcastRelevantText)
        {
            string text = null;
            // Chooses the string with the same priority as OnGUI; nothing is sent only when the
            // chosen static string is null.
            text = ((songPane != null) ? SongSelector_SongPane.searchString : ((!(leaderboardBoard != null)) ? emailAddress : LeaderboardBoard.commentTextInput));
            if (text != null)
            {
                // DontRequireReceiver lets the broadcast go through without an error when no child
                // handles SetText.
                base.gameObject.BroadcastMessage("SetText", text, SendMessageOptions.DontRequireReceiver);
            }
        }
        // goDisablePending is set only when goToDisableAfterSending is non-null, so the
        // dereference here matches that check.
        if (goDisablePending)
        {
            goToDisableAfterSending.SetActive(false);
            goDisablePending = false;
        }
    }
}
