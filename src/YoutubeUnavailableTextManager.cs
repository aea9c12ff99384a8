/*
 * Shows the target for five seconds each time the unavailable-search message arrives, and hides it
 * whenever this component is enabled or disabled.
 */
using UnityEngine;

public class YoutubeUnavailableTextManager : MonoBehaviour {
	public GameObject target;

	void OnEnable() {
		Messenger.AddListener("YoutubeSearchWasUnavailable", new Callback(OnYoutubeSearchWasUnavailable));
		target.SetActive(false);
	}

	void OnDisable() {
		Messenger.RemoveListener("YoutubeSearchWasUnavailable", new Callback(OnYoutubeSearchWasUnavailable));
		target.SetActive(false);
	}

	void OnYoutubeSearchWasUnavailable() {
		target.SetActive(true);
		// Each message replaces any pending hide, so the target stays shown for five seconds after the latest one.
		CancelInvoke("DeactivateTarget");
		Invoke("DeactivateTarget", 5);
	}

	void DeactivateTarget() {
		target.SetActive(false);
	}
}
