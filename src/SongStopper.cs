/*
 * When this component is disabled, it restores normal time scale and stops the music.
 */
using UnityEngine;

public class SongStopper : MonoBehaviour {

	void OnDisable () {
		Time.timeScale = 1.0f;
		Music.Instance.Stop();
	}
}
