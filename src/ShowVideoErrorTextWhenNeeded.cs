/*
 * Shows a blinking sample-rate error during online-video songs once an
 * "AudioSampleRateErrorDetected" message arrives. Start blanks the text and hides the renderer for
 * such songs, and otherwise deactivates the object, which also removes the listener that OnEnable
 * added. The coroutine sets the error text and then blinks it at half-second steps.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ShowVideoErrorTextWhenNeeded : MonoBehaviour {

	private GUITextCoach guiTextCoach;
	private GUIText myGuiText;
	private Renderer rend;

	void Start () {
		guiTextCoach = GetComponent<GUITextCoach> ();
		myGuiText = GetComponentInChildren<GUIText> ();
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
		Messenger.AddListener ("AudioSampleRateErrorDetected", OnAudioSampleRateErrorDetected);
	}

	void OnDisable() {
		Messenger.RemoveListener ("AudioSampleRateErrorDetected", OnAudioSampleRateErrorDetected);
	}

	void OnAudioSampleRateErrorDetected() {
			StartCoroutine(ShowHintTextAsNeeded ());
	}

	IEnumerator ShowHintTextAsNeeded() {
		if(guiTextCoach != null){
			guiTextCoach.SetTheText ("");
		}
		if (rend != null){
			rend.enabled = false;
		}

		if(guiTextCoach != null){
			guiTextCoach.SetTheText ("Error: incompatible sound card sample rate detected.");
		}
		if (rend != null){
			rend.enabled = true;
		}

		// This loop has no exit, so the blinking stops only when the object is disabled or
		// destroyed, which ends the coroutine.
		while (true) {

			if(myGuiText != null){
				myGuiText.enabled = false;
			}
			if (rend != null){
				rend.enabled = false;
			}

			// The text is hidden and then shown for half a second each, giving a one-second blink
			// cycle.
			yield return new WaitForSeconds (.5f);

			if(myGuiText != null){
				myGuiText.enabled = true;
			}
			if (rend != null){
				rend.enabled = true;
			}

			yield return new WaitForSeconds (.5f);

		}

	}
}
