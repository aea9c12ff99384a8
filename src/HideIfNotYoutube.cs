/*
 * Hides this object's MeshRenderer once at Start when the current song is not from YouTube.
 */
using UnityEngine;

public class HideIfNotYoutube : MonoBehaviour {

	void Start() {
		if(!CoherentYoutubeHandler.currentSongIsYoutube) {
			MeshRenderer meshRenderer = base.GetComponent< MeshRenderer >();
			if(meshRenderer != null)
				meshRenderer.enabled = false;
		}
	}
}
