/*
 * Runs a fixed-length progress bar: it hides the next-scene button, fills the slider from 0 to 1
 * over loadTime seconds, then hides the slider, relabels it and shows the button.
 */
using UnityEngine;
using System.Collections;

public class RewindGameplay : MonoBehaviour 
{
	public UnityEngine.GameObject nextSceneButton;
	public UISlider progressSlider;
	public SpriteText progressSliderLabel;

	public float loadTime = 10.0f;

	IEnumerator Start()
	{
		Debug.Log("Entered RewindGameplay");
		Music.Instance.Stop();

		progressSlider.gameObject.SetActiveRecursively(true);
		progressSlider.Value = 0.0f;

		progressSliderLabel.gameObject.SetActiveRecursively(true);
		nextSceneButton.SetActiveRecursively(false);

		yield return new WaitForEndOfFrame();

		float startTime = Time.realtimeSinceStartup;
		// Uses real time since startup, unaffected by time scale; with loadTime 10, after 4
		// seconds the slider shows 0.4.
		while(Time.realtimeSinceStartup - startTime < loadTime)
		{
			progressSlider.Value = (Time.realtimeSinceStartup - startTime) / loadTime;
			yield return new WaitForEndOfFrame();
		}
	
		progressSlider.gameObject.SetActiveRecursively(false);

		progressSliderLabel.Text = "Rewind Complete";
		nextSceneButton.SetActiveRecursively(true);
	}
}
