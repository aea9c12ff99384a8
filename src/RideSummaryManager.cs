/*
 * Shows the post-ride summary popup: it builds score text from ScorecardFinal, registers the song
 * with the leaderboard, links gamepad focus among the buttons and, in playlist mode, presses OK
 * itself once the leaderboard is free. The static isOpen flag tracks whether the popup is up. The
 * discord button is hidden on enable and shown again only by OK. Closing clears child camera
 * render targets and destroys the whole popup root.
 */
using UnityEngine;
using System.Collections;
using LuaInterface;

public class RideSummaryManager : MonoBehaviour 
{
	public GUITextCoach summaryText;

	public GameObject challengeButton;
	public GameObject challengeSentText;
	public GameObject popupRootParent;			// so we can destroy this one object which will kill all children
	
	public GameObject OKButton;
	public GameObject retryButton;
	public GameObject favoriteButton;

	public static bool isOpen = false;			// will be used in joystick input handler to handle joystick presses

	/// <summary>
	/// Lets SendChallenge send at most once per popup.
	/// </summary>
	bool sentChallenge;

	void OnEnable()
	{
		isOpen = true;
		
		// hide the discord button just in case, since we can't see this summary while the button is in the way
		NavFrame navFrame = Object.FindObjectOfType( typeof( NavFrame ) ) as NavFrame;
		navFrame.discordButton.GetComponent<UIButton>().Hide(true);

		Messenger.AddListener("ClosePopups_DemoSOTDReminderComingThrough", OnClosePopups_DemoSOTDReminderComingThrough);
	}
	
	void OnDisable()
	{
		isOpen = false;

		Messenger.RemoveListener("ClosePopups_DemoSOTDReminderComingThrough", OnClosePopups_DemoSOTDReminderComingThrough);
	}

	void OnClosePopups_DemoSOTDReminderComingThrough()
	{
		CloseMe();
	}

	// Use this for initialization
	void Start () 
	{
		isOpen = true;

		// Set busy here; DelayedAutoOkCO waits until this flag is false again.
		AS2.Globals.LeaderboardIsBusy = true;

		// With a raw score of 12345 and one bonus line, the text reads "Raw Points: 12,345", then
		// the bonus line, then the final score, each on its own line.
		string info = "Raw Points: " + ScorecardFinal.mod_RawScore.ToString("#,0");

		// display modification breakdowns
		if(ScorecardFinal.mod_BonusLines != null)
		{
			for(int i = 0; i < ScorecardFinal.mod_BonusLines.Length; i++)
			{
				info += "\n" + ScorecardFinal.mod_BonusLines[i];
			}
		}

		info += "\nFinal Score: " + ScorecardFinal.finalScore.ToString("#,0");

		summaryText.SetText(info);

		// Song length goes in as milliseconds, e.g. 183.5 seconds becomes 183500.
		LeaderboardData.instance.setSong(ScorecardFinal.streamURL, ScorecardFinal.artistName, ScorecardFinal.songName, (int) (ScorecardFinal.songSeconds * 1000), null, null, 11);
		
		UIGamepadCompass compass1 = challengeButton.GetComponentInChildren<UIGamepadCompass>();
		UIGamepadCompass compass2 = OKButton.GetComponentInChildren<UIGamepadCompass>();
		// Chained assignment: the retry compass becomes the challenge button's right neighbour,
		// giving the left-to-right order challenge, retry, OK.
		UIGamepadCompass compass3 = compass1.nextRight = retryButton.GetComponentInChildren<UIGamepadCompass>();
		compass3.nextLeft = compass1;
		compass3.nextRight = compass2;
		
		compass2.nextLeft = compass3;
		
		UIGamepadManager.instance.HoverFocusTo(OKButton.GetComponentInChildren<UIGamepadCompass>().gameObject, false);


		// The challenge option is kept only for songs whose path starts with "youtube:".
		if(! Music.Instance.GetCurrentSong().Path.StartsWith("youtube:"))
			challengeButton.SetActive(false);
		
		if(AS2.Globals.PlaylistGo)
		{
			StartCoroutine("DelayedAutoOkCO");
		}
	}

	IEnumerator DelayedAutoOkCO()
	{
		// wait until the busy boolean is false
		while(AS2.Globals.LeaderboardIsBusy)
		{
			yield return new WaitForSeconds(.1f);
		}
		
		AS2.Globals.LeaderboardIsBusy = true;
		Clicked_OK();
	}
	
	void CloseMe()
	{
		isOpen = false;

		Camera[] cams = popupRootParent.GetComponentsInChildren<Camera>();
		for(int i = 0; i < cams.Length; i++)
		{
			cams[i].targetTexture = null;		// release hold on the render target, in case there's still a reference to it here
		}
		
		// destroy everything under here
        popupRootParent.SetActive(false);
		Object.Destroy(popupRootParent);
	}

	public  void Clicked_Retry()
	{
		isOpen = false;
		// The scene change is requested before closing, and unlike OK this path leaves the discord
		// button hidden.
		NavFrame.instance.GoToScene_Gameplay();
		
		CloseMe();
	}

	public  void Clicked_OK()
	{
		// A next song becomes current and replaces the scored one in the leaderboard; a null
		// return leaves both unchanged.
		Song nextSong = Playlist.AdvanceToNextSong();
		if (nextSong != null)
		{
			Music.Instance.SetCurrentSong(nextSong, false);
			float duration = Music.Instance.GetDuration(nextSong);
			LeaderboardData.instance.setSong(nextSong.Path, nextSong.artist.Name, nextSong.Name, (int) (duration * 1000), null, null, 11);
		}

		Messenger.Broadcast("ResultsScreenJustClosed", MessengerMode.DONT_REQUIRE_LISTENER);
		
		CloseMe();
		
		NavFrame navFrame = Object.FindObjectOfType( typeof( NavFrame ) ) as NavFrame;
		navFrame.discordButton.GetComponent<UIButton>().Hide(false);
	}
	
	public void SendChallenge()
	{
		if(!sentChallenge)
		{
			ChallengeSender.instance.SendChallengeForJustCompletedRide(null);
			sentChallenge = true;
			
			challengeButton.SetActive(false);
			challengeSentText.SetActive(true);

			// Focus moves to OK because the challenge button is now hidden.
			UIGamepadManager.instance.HoverFocusTo(OKButton.GetComponentInChildren<UIGamepadCompass>().gameObject, false);
		}
	}

	public void AddSongToFavorites()
	{
		ASDatabase.instance.AddSongToFavorites(ScorecardFinal.songJustScored);

		favoriteButton.SetActive(false);
	}
}
