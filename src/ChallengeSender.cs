/*
 * Posts a friend challenge for the ride that just ended to the game's server. The public method
 * records the Steam achievement, then starts a coroutine. The coroutine reads the final
 * scorecard's static fields, adds the player's Steam identity, session and friends list to a UTF-8
 * form, and posts it. The reply is only logged.
 */
using UnityEngine;
using System.Collections;
using System.Text;

public class ChallengeSender : MonoBehaviour
{
	public static ChallengeSender instance;

	void Awake()
	{
		// Keeps the sender alive across scene loads, so its running coroutine is not stopped when
		// the scene changes.
		DontDestroyOnLoad(this);
	}


	public void SendChallengeForJustCompletedRide(string comment)
	{
		SteamAchievements.instance.Report_FriendChallengeSent();
		StartCoroutine(SendChallengeForJustFinishedRide(comment));
	}

	IEnumerator SendChallengeForJustFinishedRide(string comment)
	{
		string sourceslug = ScorecardFinal.modeSourceCode;
		string modName = ScorecardFinal.modeName;
		ulong? modderID = ScorecardFinal.modderID;
		ulong? workshopID = ScorecardFinal.workshopID;
		string title = (string)ScorecardFinal.songName;
		string artist = (string)ScorecardFinal.artistName;
		string playLink = ScorecardFinal.linkURL;
		string imageURL = ScorecardFinal.imageURL;
		string streamURL = ScorecardFinal.streamURL;
		// Seconds become whole milliseconds: 183.5 s gives 183500.
		int songDuration = (int)(ScorecardFinal.songSeconds * 1000f);
		int density = 0;

		string ticket = SteamUserFriends.instance.GetLatestSteamSessionTickett();

		string url = AS2.Globals.BaseUrl + "/as/airgame_challenge8.php";

		WWWForm form = new WWWForm();
		form.AddField("username", SteamUserFriends.instance.username, Encoding.UTF8);
		form.AddField("steamid", SteamUserFriends.instance.steamid.ToString(), Encoding.UTF8);
		form.AddField("session", SteamUserFriends.instance.sessionToken, Encoding.UTF8);
		form.AddField("steamticket", ticket, Encoding.UTF8);
		form.AddField("steamfriends", SteamUserFriends.instance.GetFriendsCSV(), Encoding.UTF8);
		// A missing title or artist is logged and then sent as an empty string; the other optional
		// text fields are also sent empty when null.
		if (title == null || artist == null)
		{
			Logger.LogError("sending scoreboard...title or artist is null. title:" + title + " artist:" + artist);
		}
		form.AddField("title", title != null ? title : string.Empty, Encoding.UTF8);
		form.AddField("artist", artist != null ? artist : string.Empty, Encoding.UTF8);
		form.AddField("duration", songDuration);
		form.AddField("density", density);
		form.AddField("source", sourceslug, Encoding.UTF8);
		form.AddField("linkURL", playLink != null ? playLink : string.Empty, Encoding.UTF8);
		form.AddField("streamURL", streamURL != null ? streamURL : string.Empty, Encoding.UTF8);
		form.AddField("imageURL", imageURL != null ? imageURL : string.Empty, Encoding.UTF8);
		form.AddField("modName", modName, Encoding.UTF8);
		// Nullable ids are sent as their number or as an empty string.
		form.AddField("modderID", modderID.HasValue ? modderID.ToString() : string.Empty, Encoding.UTF8);
		form.AddField("workshopID", workshopID.HasValue ? workshopID.ToString() : string.Empty, Encoding.UTF8);

		WWW www = new WWW(url, form);

		// The coroutine resumes once the request completes, whether or not it succeeded.
		yield return www;
		Debug.Log("Returned From Setting challenge:");
		Debug.Log(www.text);
		www.Dispose();
	}


}
