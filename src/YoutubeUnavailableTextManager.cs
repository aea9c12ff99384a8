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
		// Every message queues its own Invoke, so the earliest pending one hides the target.
		Invoke("DeactivateTarget", 5);
	}

	void DeactivateTarget() {
		target.SetActive(false);
	}
}
