/*
 * Handlers that UI buttons invoke: each is public and parameterless, so a button can name it as
 * its method to invoke. Each one opens a web page through SteamUserFriends, loads a scene, hands
 * an action to Game, GameSocket or UIGlobals, or broadcasts a message. The script keeps no state
 * of its own apart from theList. The title-screen play handlers set Game.Instance's player count
 * and mode before loading a character selector, so those values are in place when the next scene
 * starts. Several handler names lead to the same scene, so buttons on different screens can share
 * a destination.
 */
using UnityEngine;

public class ButtonScripts : MonoBehaviour
  {
    // pulled from the prefab and then used on the UIScrollList instance in the scene
    public UIScrollList theList;


    /// <summary>
    /// The five Open handlers differ only in the address they pass to BrowseTo, each with false as
    /// the second argument. The two workshop-listing variants further down add a required tag of
    /// skin or mod to the query.
    /// </summary>
    public void OpenHowToMakeSkins ()
      {
        SteamUserFriends.instance.BrowseTo ("http://forum.example/index.php/topic,12775.0.html", false);
      }

    public void OpenHowToMakeMods ()
      {
        SteamUserFriends.instance.BrowseTo ("http://forum.example/index.php/topic,12774.0.html", false);
      }

    public void OpenWorkshop ()
      {
        SteamUserFriends.instance.BrowseTo ("http://steamcommunity.com/workshop/browse/?appid=YOUR_STEAM_APP_ID", false);
      }

    public void OpenWorkshopSkins ()
      {
        SteamUserFriends.instance.BrowseTo ("http://steamcommunity.com/workshop/browse?searchtext=&childpublishedfileid=0&section=items&appid=YOUR_STEAM_APP_ID&browsesort=trend&requiredtags%5B%5D=skin", false);
      }

    public void OpenWorkshopMods ()
      {
        SteamUserFriends.instance.BrowseTo ("http://steamcommunity.com/workshop/browse?searchtext=&childpublishedfileid=0&section=items&appid=YOUR_STEAM_APP_ID&browsesort=trend&requiredtags%5B%5D=mod", false);
      }

    /// <summary>
    /// The whole reset is left to Game; nothing here touches scene or menu state.
    /// </summary>
    public void ResetTutorial ()
      {
        Game.Instance.ResetTutorialFully ();
      }

    /// <summary>
    /// Only broadcasts TriedToLaunchMultiplayerWithNoFollowers; no launch happens, and any listener
    /// decides how the player is told.
    /// </summary>
    public void LaunchMultiGameplayFromLobby_FailNoFollowers ()
      {
        Messenger.Broadcast ("TriedToLaunchMultiplayerWithNoFollowers");
      }


    /// <summary>
    /// Passing true to OnLaunching marks a group launch; LaunchSoloGameplayFromLobby makes the same
    /// call with false.
    /// </summary>
    public void LaunchMultiGameplayFromLobby ()
      {
        GameSocket.Instance.OnLaunching (true);
      }

    public void LaunchSoloGameplayFromLobby ()
      {
        GameSocket.Instance.OnLaunching (false);
      }

    /// <summary>
    /// Goes straight to gameplay, exactly as ToGameplay does.
    /// </summary>
    public void ToMinimapJumpsScreen ()
      {
        ToGameplay ();
      }

    public void ToDesignSelector ()
      {
        // FromTitle_Unlocks loads this same Unlocks scene.
        Application.LoadLevel ("Unlocks");
      }

    /// <summary>
    /// The gameplay scene name is looked up from Game each time the button fires, rather than being
    /// fixed here.
    /// </summary>
    public void ToGameplay ()
      {
        Application.LoadLevel (Game.GetGameplaySceneName ());
      }

    public void ToSongSelector ()
      {
        Application.LoadLevel ("SongAndScoresBrowser_overlay");
      }

    /// <summary>
    /// Loads the same scene as ToSongSelector.
    /// </summary>
    public void ToSongSelectorFromPreSongBrowser ()
      {
        Application.LoadLevel ("SongAndScoresBrowser_overlay");
      }

    public void ToPreSongSelector ()
      {
        Application.LoadLevel ("PreSongBrowser");
      }

    public void ToCharacterSelector ()
      {
        Application.LoadLevel ("CharacterSelector_Jump");
      }

    /// <summary>
    /// Forwards to ToHelpAndOptions, so both names lead to the HelpOptions scene.
    /// </summary>
    public void ToHelpOptions ()
      {
        ToHelpAndOptions ();
      }
    public void ToHelpAndOptions ()
      {
        Application.LoadLevel ("HelpOptions");
      }

    public void FromTitle_Unlocks ()
      {
        Application.LoadLevel ("Unlocks");
      }

    public void ToController ()
      {
        Application.LoadLevel ("Controller");
      }

    public void ToHelp ()
      {
        Application.LoadLevel ("Help");
      }

    public void ToOptions ()
      {
        Application.LoadLevel ("Options");
      }

    public void ToTitle ()
      {
        Application.LoadLevel ("TitleScreen");
      }

    /// <summary>
    /// Only writes a log line, so pressing a greyed button changes nothing else.
    /// </summary>
    public void GreyedButton ()
      {
        Debug.Log ("Greyed Button Pressed");
      }


    /// <summary>
    /// UIGlobals chooses where plain back goes. The ToTab variants below pass a fixed index from 0
    /// to 16, one parameterless method per index, so each can be named as a button's method to
    /// invoke.
    /// </summary>
    public void Back_OnSongSelector ()
      {
        UIGlobals.Instance.BackOnSongSelector ();
      }

    public void Back_OnSongSelector_ToTab0 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (0);
      }

    public void Back_OnSongSelector_ToTab1 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (1);
      }

    public void Back_OnSongSelector_ToTab2 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (2);
      }

    public void Back_OnSongSelector_ToTab3 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (3);
      }
    public void Back_OnSongSelector_ToTab4 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (4);
      }
    public void Back_OnSongSelector_ToTab5 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (5);
      }
    public void Back_OnSongSelector_ToTab6 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (6);
      }
    public void Back_OnSongSelector_ToTab7 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (7);
      }
    public void Back_OnSongSelector_ToTab8 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (8);
      }
    public void Back_OnSongSelector_ToTab9 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (9);
      }
    public void Back_OnSongSelector_ToTab10 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (10);
      }
    public void Back_OnSongSelector_ToTab11 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (11);
      }
    public void Back_OnSongSelector_ToTab12 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (12);
      }
    public void Back_OnSongSelector_ToTab13 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (13);
      }
    public void Back_OnSongSelector_ToTab14 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (14);
      }
    public void Back_OnSongSelector_ToTab15 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (15);
      }
    public void Back_OnSongSelector_ToTab16 ()
      {
        UIGlobals.Instance.BackOnSongSelectorToTab (16);
      }

    public void FireButton1 ()
      {
        Debug.Log ("FIRE BUTTON1");
      }

    public void FireButton2 ()
      {
        Debug.Log ("FIRE BUTTON2");
      }

    public void FireButton3 ()
      {
        Debug.Log ("FIRE BUTTON3");
      }

    /// <summary>
    /// The refresh is done by UIGlobals; theList is not used here.
    /// </summary>
    public void FireListButton ()
      {
        UIGlobals.Instance.UpdateScrollList ();
      }

    public void AddListItem ()
      {
        theList.RemoveItem (2, true);

      }


    /// <summary>
    /// Player count and Tricky mode are set on Game before the scene load, so both are already set
    /// when CharacterSelector_Jump starts.
    /// </summary>
    public void FromTitle_Play ()
      {
        Game.Instance.playerCount = 1;
        Game.Instance.SetMode (Game.Modes.Tricky);
        Application.LoadLevel ("CharacterSelector_Jump");
      }


    /// <summary>
    /// Follows the same pattern as FromTitle_Play, but sets Puzzle mode and loads the puzzle
    /// character selector.
    /// </summary>
    public void FromTitle_PlayPuzzle ()
      {
        Game.Instance.playerCount = 1;
        Game.Instance.SetMode (Game.Modes.Puzzle);
        Application.LoadLevel ("CharacterSelector_Puzzle");
      }

    public void FromTitle_Visualizer ()
      {
      }


    public void FromTitle_Achievements ()
      {
        // do nothing here, can navigate to them if connected to steam
      }

    public void FromTitle_Leaderboards ()
      {
        Debug.Log ("todo leaderboards");
      }

    public void FromTitle_UnlockFullGame ()
      {
        Debug.Log ("todo unlockfullgame");
      }

    /// <summary>
    /// ExitGame and ReturnToArcade both quit the application; Application.Quit has no effect inside
    /// the editor.
    /// </summary>
    public void ExitGame ()
      {
        Application.Quit ();
      }

    public void ReturnToArcade ()
      {
        Application.Quit ();
      }

    /// <summary>
    /// These title-screen entries load the same scenes as ToOptions and ToHelp.
    /// </summary>
    public void FromTitle_Options ()
      {
        Application.LoadLevel ("Options");
      }

    public void FromTitle_Help ()
      {
        Application.LoadLevel ("Help");
      }

    public void SelectVisualizer_0 ()
      {
        //TRICKY: these are used to setup the callbacks for grid children
      }

    public void SelectVisualizer_1 ()
      {
        //TRICKY: these are used to setup the callbacks for grid children
      }

    public void SelectVisualizer_2 ()
      {
        //TRICKY: these are used to setup the callbacks for grid children
      }

    public void SelectVisualizer_3 ()
      {
        //TRICKY: these are used to setup the callbacks for grid children
      }

    /// <summary>
    /// Leads to the Unlocks scene through ToDesignSelector.
    /// </summary>
    void ToScreenAfterCharacterSelection ()
      {
        ToDesignSelector ();
      }
  }
