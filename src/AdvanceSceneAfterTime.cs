/*
 * Waits stayDuration seconds of real time, checking once per frame, then loads the named scene.
 */
using UnityEngine;
using System.Collections;

public class AdvanceSceneAfterTime : MonoBehaviour {
	public float stayDuration = 1.0f;
	public string nextScene;
	// Use this for initialization
	IEnumerator Start () {
		// Measuring real time keeps the wait unaffected by Time.timeScale.
		float startTime = Time.realtimeSinceStartup;
		while (Time.realtimeSinceStartup-startTime<stayDuration) {
			yield return new WaitForEndOfFrame();
		}
		Application.LoadLevel(nextScene);
	}
	
}
