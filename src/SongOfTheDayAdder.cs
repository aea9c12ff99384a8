/*
 * Sends the current song to the server's song-of-the-day queue, where it is appended, placed next
 * or removed, with the player's Steam identity for authentication. The status text is cleared
 * before the request and then set to "success" or "error" through SetText5.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class SongOfTheDayAdder : MonoBehaviour {
    /// <summary>
    /// Each mode becomes two form flags; queueend sends both as 0.
    /// </summary>
    private enum Modes { queueend, queuenext, remove }

    public void QueueCurrentSong() { // to end
        StartCoroutine(SOTDchange(Modes.queueend));
    }

    public void QueueCurrentSongNext() { // to next
        StartCoroutine(SOTDchange(Modes.queuenext));
    }

     public void RemoveCurrentSong() {
        StartCoroutine(SOTDchange(Modes.remove));
    }

    IEnumerator SOTDchange(Modes mode) { 
        string statusText = string.Empty;
        // Clears the old status so a stale result is not shown while the request is pending;
        // BroadcastMessage reaches this object and its children.
        BroadcastMessage("SetText5", statusText);

        string latestSteamToken = SteamUserFriends.instance.GetLatestSteamSessionTickett();

        string url = AS2.Globals.BaseUrl + "/as/addsongoftheday_private.php";
        Song selected = Music.Instance.GetCurrentSong();

        WWWForm form = new WWWForm();
        form.AddField("username", SteamUserFriends.instance.username, System.Text.Encoding.UTF8);
        form.AddField("steamid", SteamUserFriends.instance.steamid.ToString(), System.Text.Encoding.UTF8);
        form.AddField("session", SteamUserFriends.instance.sessionToken, System.Text.Encoding.UTF8);
        form.AddField("steamticket", latestSteamToken, System.Text.Encoding.UTF8);
        form.AddField("queuenext", mode == Modes.queuenext ? 1 : 0);
        form.AddField("remove", mode == Modes.remove ? 1 : 0);
        // The song id comes from the leaderboard data, while title and artist come from the song
        // that is currently playing.
        form.AddField("sotdsongid", LeaderboardData.instance.GetSongID());

        
        form.AddField("title", selected.Name, System.Text.Encoding.UTF8);
        form.AddField("artist", selected.artist.Name, System.Text.Encoding.UTF8);
        WWW www = new WWW(url, form);
        yield return www;

        if (string.IsNullOrEmpty(www.error)) {
            Debug.Log("Returned From update SOTD queue:");
            Debug.Log(www.text);
            statusText = "success";
        } else {
            Debug.Log("error queuing sotd");
            Debug.Log(www.error);
            statusText = "error";
        }
        BroadcastMessage("SetText5", statusText);
        www.Dispose();
    }
}
