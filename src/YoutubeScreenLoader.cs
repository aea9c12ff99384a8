/*
 * When Start runs, spawns the video screen prefab under this object, but only if the current song
 * comes from the video site. Later, each received transform has its local position, rotation and
 * scale copied onto the screen's CoherentUIView child.
 */
using AS2;

using UnityEngine;

public class YoutubeScreenLoader : MonoBehaviour {
	public GameObject youtubeScreenPrefab;
	private GameObject youtubeScreenGO;

	void OnEnable() {
		Messenger<Transform>.AddListener("SetVideoScreenTransform", new Callback<Transform>(OnSetVideoScreenTransform));
	}

	void OnDisable() {
		Messenger<Transform>.RemoveListener("SetVideoScreenTransform", new Callback<Transform>(OnSetVideoScreenTransform));
	}

	void OnSetVideoScreenTransform(Transform t) {
		// A message that arrives before Start, or during a song not from the site, is ignored
		// because no screen exists yet.
		if(youtubeScreenGO != null) {
			CoherentUIView videoScreenView=youtubeScreenGO.GetComponentInChildren<CoherentUIView>();
			if(videoScreenView != null) {
				videoScreenView.transform.localPosition=t.localPosition;
				videoScreenView.transform.localRotation=t.localRotation;
				videoScreenView.transform.localScale=t.localScale;
			}
		}
	}

	void Start() {
		if(CoherentYoutubeHandler.currentSongIsYoutube) {
			youtubeScreenGO=(GameObject)Instantiate(youtubeScreenPrefab);
			youtubeScreenGO.transform.parent=transform;
		}
	}
}
