/*
 * Shows a blinking "click the video" reminder during online-video songs until a "VideoPlay"
 * message arrives. Start blanks the text and hides the renderer for such songs, and deactivates
 * the object for any other song. When "SongStartedPlaying" arrives before the video has played, a
 * coroutine waits, shows the text, then blinks it until playback starts and deactivates the
 * object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ShowVideoClickReminderTextWhenNeeded : MonoBehaviour {

	private GUITextCoach guiTextCoach;
	private GUIText guiText;
	private Renderer rend;

	void Start () {
		guiTextCoach = GetComponent<GUITextCoach> ();
		guiText = GetComponentInChildren<GUIText> ();
		rend = GetComponent<Renderer> ();

		if (CoherentYoutubeHandler.currentSongIsYoutube) {
			if(guiTextCoach != null){
				guiTextCoach.SetTheText ("");
			}
			if (rend != null){
				rend.enabled = false;
			}
		} else {
			gameObject.SetActive (false);
		}
	}

	void OnEnable() {
		Messenger.AddListener ("VideoPlay", OnVideoPlay);
		Messenger.AddListener ("SongStartedPlaying", OnSongStartedPlaying);
	}

	void OnDisable() {
		Messenger.RemoveListener ("VideoPlay", OnVideoPlay);
		Messenger.RemoveListener ("SongStartedPlaying", OnSongStartedPlaying);
	}

	/// <summary>
	/// Set only by the "VideoPlay" message and never cleared here, so once the video plays the
	/// reminder stays off.
	/// </summary>
	private bool videoHasPlayed;
	void OnVideoPlay() {
		videoHasPlayed = true;
	}

	void OnSongStartedPlaying() {
		if(CoherentYoutubeHandler.currentSongIsYoutube && videoHasPlayed == false) {
			StartCoroutine(ShowHintTextAsNeeded ());
		}
	}

	IEnumerator ShowHintTextAsNeeded() {
		if(guiTextCoach != null){
			guiTextCoach.SetTheText ("");
		}
		if (rend != null){
			rend.enabled = false;
		}

		// If the video starts during this six-second wait, the reminder is never shown.
		yield return new WaitForSeconds (6f);

		if (videoHasPlayed == false) {

			if(guiTextCoach != null){
				guiTextCoach.SetTheText ("Click the video to start playing.");
			}
			if (rend != null){
				rend.enabled = true;
			}

			yield return new WaitForSeconds (2f);
		}

		// Each pass lasts one second and checks the flag only at its start, so the blinking stops
		// up to about a second after playback.
		while (videoHasPlayed == false) {

			if(guiText != null){
				guiText.enabled = false;
			}
			if (rend != null){
				rend.enabled = false;
			}

			yield return new WaitForSeconds (.5f);

			if(guiText != null){
				guiText.enabled = true;
			}
			if (rend != null){
				rend.enabled = true;
			}

			yield return new WaitForSeconds (.5f);

		}

		// Deactivating runs OnDisable, which removes both listeners, and stops this coroutine.
		gameObject.SetActive (false);
	}
}
