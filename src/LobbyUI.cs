/*
 * Controls the lobby overlay. Start hides the buttons, the minimap and the trick help, then saves
 * the multiplayer button's real handler and swaps in a "no followers" handler. Update polls the
 * follower list and restores or re-swaps that handler as the count changes. On the GameplayStart
 * message the solo button is shown; with the skip setting on, the solo button's handler is run at
 * once instead. Play hides everything and broadcasts AdvancingPastLobby. The static loading and
 * inLobby flags let other code see the lobby state.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Collections;
using AS2;

public class LobbyUI : MonoBehaviour
{
    public GameObject multiplayerButton;
    public GameObject soloButton;
    public GameObject multiplayerGreenlight;
    public SpriteText followersText;
	public GameObject help_TrickButtons;
    public GameObject minimap;
    public GameObject backgroundCurtain;

    public GameObject HowToPlay;
    public GameObject HowToPlay_SteamBrowser;

    public GameObject[] deactivateOnGameplay;

    private bool gameplayStarted = false;
    private bool hideMultiplayer = false;
    private bool bypassLobby = false;
    private bool hideLobby = false;

	/// <summary>
	/// Holds the multiplayer button's original handler name while the placeholder handler is
	/// swapped in.
	/// </summary>
	private string multiplayerMethodToInvoke;
    private string multiplayerNotAvailableMethodToInvoke = "LaunchMultiGameplayFromLobby_FailNoFollowers";
    private int prevFollowerCount = 0;

    public static bool inLobby = true;
    public static bool loading = true;

    void Start()
    {
        loading = true;

        // Stays true from here on in this class, so OnGameplayStart never reveals the multiplayer
        // button or the follower text.
        hideMultiplayer = true;
        if (Globals.NavBottomBar == null)
        {
            Globals.NavBottomBar = GameObject.Find("BottomBar");
        }
        // Moves the bottom bar to y -10 and keeps its x; the two-argument Vector3 also sets z to
        // 0.
        Globals.NavBottomBar.transform.localPosition = new Vector3(Globals.NavBottomBar.transform.localPosition.x, -10);

        if (PlayerPrefs.GetInt("Skip Loading Screen", 0) > 0)
        {
            bypassLobby = true;
            hideLobby = true;
        }
        else
        {
            bypassLobby = false;
            hideLobby = false;
        }
		HowToPlay_SteamBrowser.SetActive(true);
        if (multiplayerGreenlight != null)
		{
            multiplayerGreenlight.SetActiveRecursively(false);
		}
        if (soloButton != null)
        {
            soloButton.SetActiveRecursively(false);
        }
        if (multiplayerButton != null)
        {
            multiplayerButton.SetActiveRecursively(false);
        }
        if (followersText != null)
        {
            followersText.gameObject.SetActiveRecursively(false);
        }

        if (multiplayerButton != null)
        {
            UIButton button = multiplayerButton.GetComponent<UIButton>();
            if (button != null)
            {
                // Saved before the swap so Update can put the real handler back once another
                // player appears.
                multiplayerMethodToInvoke = button.methodToInvoke;
                button.methodToInvoke = multiplayerNotAvailableMethodToInvoke;
            }
        }

        if (help_TrickButtons != null)
        {
            help_TrickButtons.SetActive(false);
        }
        if (minimap != null)
        {
            minimap.SetActive(false);
        }

        if (PlayerPrefs.GetInt("FastLoad", 0) > 0)
        {
            loading = false;
        }
        else
        {
            // Without FastLoad, loading stays true for at least two seconds after the first frame
            // ends.
            StartCoroutine(WaitForLobbyToLoad());
        }
    }

    private IEnumerator WaitForLobbyToLoad()
    {
        yield return new WaitForEndOfFrame();
        
        float lobbyLoadStartTime = Time.realtimeSinceStartup;
        float lobbyLoadDurationMin = 2f;
        while (Time.realtimeSinceStartup - lobbyLoadStartTime < lobbyLoadDurationMin)
        {
            yield return new WaitForEndOfFrame();
        }
        loading = false;
    }

    void OnEnable()
    {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger.AddListener("LobbyClose", OnLobbyClose);
        Messenger.AddListener("TriedToLaunchMultiplayerWithNoFollowers", OnTriedToLaunchMultiplayerWithNoFollowers);
        Messenger.AddListener("VideoPlay", OnVideoPlay);
    }

    void OnDisable()
    {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger.RemoveListener("LobbyClose", OnLobbyClose);
        Messenger.RemoveListener("TriedToLaunchMultiplayerWithNoFollowers", OnTriedToLaunchMultiplayerWithNoFollowers);
        Messenger.RemoveListener("VideoPlay", OnVideoPlay);
    }

    private void OnTriedToLaunchMultiplayerWithNoFollowers()
    {
        iTween.PunchScale(followersText.gameObject, iTween.Hash(
            "ignoretimescale", true, "x", 0.2f, "y", 0.2f, "z", 0, "time", 0.6f));
    }

    private void OnGameplayStart()
    {
        System.GC.Collect();
        gameplayStarted = true;
        if (!bypassLobby)
        {
            if (soloButton != null)
            {
                soloButton.SetActiveRecursively(true);
            }
        }
        if (!hideMultiplayer)
        {
            if (multiplayerButton != null) {
                multiplayerButton.SetActiveRecursively(true);
            }
            if (followersText != null) {
                followersText.gameObject.SetActiveRecursively(true);
            }
        }

        // With the skip setting on, the solo button's handler is run by name as if it had been
        // pressed.
        if (bypassLobby)
        {
            UIButton b = soloButton.GetComponent<UIButton>();
            if (b != null)
            {
                b.scriptWithMethodToInvoke.Invoke(b.methodToInvoke, 0);
            }
        }
    }

	public void Cleanup()
	{
		// Hides every lobby element and the deactivateOnGameplay list, skipping any null
		// reference.
		if (HowToPlay != null)
		{
			HowToPlay.SetActive(false);
		}
		if (HowToPlay_SteamBrowser != null)
		{
			HowToPlay_SteamBrowser.SetActive(false);
		}
		if (soloButton != null)
		{
			soloButton.SetActive(false);
		}
		if (backgroundCurtain != null)
		{
			backgroundCurtain.SetActive(false);
		}
		if (help_TrickButtons != null)
		{
			help_TrickButtons.SetActive(false);
		}
        if (minimap != null)
        {
            minimap.SetActive(false);
        }

        if (deactivateOnGameplay != null)
        {
            for (int i = 0; i < deactivateOnGameplay.Length; i++)
            {
                if (deactivateOnGameplay[i] != null)
                {
                    deactivateOnGameplay[i].SetActive(false);
                }
            }
        }
	}
	
    public void OnVideoPlay()
    {
        // inLobby is static and starts true; Play sets it false, so only the first video play
        // after load advances.
        if (inLobby)
        {
            Play();
        }
    }

	public void Play()
	{
		Cleanup();
		
		// queue up a garbage collection in here so the actual garbage collection later isn't so much of a lag spike?
		if (GarbageCollectorMonitor.allowManualGarbageCollection)
		{
			System.GC.Collect();
		}
		
		inLobby = false;

        Messenger.Broadcast("AdvancingPastLobby", MessengerMode.DONT_REQUIRE_LISTENER);
	}
	
	void FromVRMenu_Start()
	{
		// Ignored until the game is running. Without a solo button it calls Play directly,
		// otherwise it runs the solo button's handler.
		if (!Game.Instance.gameIsRunning)
		{
			return;
		}
		
		if (soloButton == null)
		{
            Invoke("Play", 0);
		}
		else
		{
            UIButton b = soloButton.GetComponent<UIButton>();
            if (b != null)
            {
                b.scriptWithMethodToInvoke.Invoke(b.methodToInvoke, 0);
            }
		}
	}
	
	private void OnLobbyClose()
	{
	}
	
	void Update()
	{
        // Polls every frame but rebuilds only when the count changes, so a swap between same-sized
        // lists keeps the old names. For example, 0 to 2 players named p1 and p2 gives "also
        // playing (2): p1, p2".
        List<GameSocket.Follower> currentFollowers = GameSocket.Instance.GetFollowers();
        if (currentFollowers == null || !(currentFollowers.Count != prevFollowerCount))
        {
            return;
        }

        if (currentFollowers.Count > 0)
        {
            followersText.Text = "also playing (" + currentFollowers.Count.ToString() + "):";
            for (int i = 0; i < currentFollowers.Count; i++)
            {
                if (i > 0)
                {
                    followersText.Text += ",";
                }
                followersText.Text += " " + currentFollowers[i].username;
            }
            multiplayerGreenlight.SetActiveRecursively(true);

            UIButton multiplayerUIButton = multiplayerButton.GetComponent<UIButton>();
            if (multiplayerUIButton != null)
            {
                multiplayerUIButton.methodToInvoke = this.multiplayerMethodToInvoke;
            }
        }
        else
        {
            followersText.Text = "also playing (0): nobody else here yet";
            multiplayerGreenlight.SetActiveRecursively(false);

            UIButton multiplayerUIButton = multiplayerButton.GetComponent<UIButton>();
            if (multiplayerUIButton != null)
            {
                multiplayerUIButton.methodToInvoke = this.multiplayerNotAvailableMethodToInvoke;
            }
        }
        // Stored only after the rebuild, so the text is not rebuilt again until the count changes.
        prevFollowerCount = currentFollowers.Count;
    }
}
