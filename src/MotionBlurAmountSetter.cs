/*
 * Sets a MotionBlur component's blurAmount each frame to twice the intensity of the ring under the
 * playhead, but only between GameplayStart and GameplayEnd.
 */
using UnityEngine;

public class MotionBlurAmountSetter : MonoBehaviour
{
	private MotionBlur motionBlur;

	private TrackServer.Node[] rings;

	private void Awake()
	{
		// Starts disabled so that Update cannot run before OnGameplayStart has filled rings and
		// motionBlur.
		base.enabled = false;
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger.AddListener("GameplayEnd", OnGameplayEnd);
	}

	private void OnDestroy()
	{
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger.RemoveListener("GameplayEnd", OnGameplayEnd);
	}

	private void OnGameplayStart()
	{
		rings = Highway.Instance.rings;
		motionBlur = base.gameObject.GetComponent<MotionBlur>();
		// Without a MotionBlur on this object the component stays disabled and the error is
		// logged.
		if (motionBlur != null)
		{
			base.enabled = true;
		}
		else
		{
			Logger.LogError("MotionBlurAmountSetter: failed to get needed references");
		}
	}

	private void OnGameplayEnd()
	{
		base.enabled = false;
	}

	private void Update()
	{
		motionBlur.blurAmount = 2f * rings[SongSync.Playhead.iCurrentRing].intensity;
	}
}
