/*
 * Hides the renderer until gameplay starts, then checks every quarter second whether the current
 * ring is within the trigger window of the last ring's time. Once it is, polling stops and a
 * coroutine shows the renderer and blends its colour from fadeFrom to fadeTo each frame.
 */
using System.Collections;
using UnityEngine;

public class FadeAtFinish : MonoBehaviour
{
	private void Start()
	{
		base.GetComponent<Renderer>().enabled = false;
	}

	private void OnEnable()
	{
		Messenger.AddListener("GameplayStart", new Callback(this.OnGameplayStart));
	}

	private void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart", new Callback(this.OnGameplayStart));
		base.CancelInvoke();
	}

	private void OnGameplayStart()
	{
		base.InvokeRepeating("CheckForEnable", 0.25f, 0.25f);
		// Song length is the last ring's time, so rings must be non-empty.
		this.songLength = Highway.Instance.rings[Highway.Instance.rings.Length - 1].seconds;
	}

	private void CheckForEnable()
	{
		int ringIndex = SongSync.Playhead.iCurrentRing;
		if (Highway.Instance.rings[ringIndex].seconds >= this.songLength - this.timeRemainingToTriggerEnable)
		{
			// Stops polling so the fade coroutine starts only once.
			base.CancelInvoke();
			base.StartCoroutine(this.FadeFinish());
		}
	}

	private IEnumerator FadeFinish()
	{
		this.GetComponent<Renderer>().enabled = true;
		for (;;)
		{
			int ringIndex = SongSync.Playhead.iCurrentRing;
			float timeLeft = this.songLength - Highway.Instance.rings[ringIndex].seconds;
			timeLeft += this.timeLeftForCompleteFade;
			// With defaults 5 and 0.5, at 2 seconds left timeLeft is 2.5, so fade is 0.5.
			float fade = Mathf.Clamp01(1f - timeLeft / this.timeRemainingToTriggerEnable);
			this.GetComponent<Renderer>().material.color = Color.Lerp(this.fadeFrom, this.fadeTo, fade);
			yield return null;
		}
	}

	/// <summary>
	/// Seconds before the last ring at which the object appears.
	/// </summary>
	public float timeRemainingToTriggerEnable = 5f;

	public float timeLeftForCompleteFade = 0.5f;

	public Color fadeFrom = Color.black;

	public Color fadeTo = Color.white;

	private float songLength;
}
