/*
 * Drives a hover-triggered interface element: a hover start runs Open and a hover end runs Close.
 * Start caches the local transform and the child iTweenEvent components, and folds the nine
 * object/ocad/delay inspector triples into an array. Each event then plays the child tweens named
 * after it, optionally restores the cached transform, and starts delayed coroutines that switch
 * the linked objects on or off. Open can also schedule Close after a set time. Each event first
 * stops this component's running coroutines, so delayed switches still pending from the previous
 * event are dropped.
 */
using UnityEngine;
using System.Collections;

public class OpenCloseEventManager : MonoBehaviour {
	
	struct EventChangeDetails
	{
		public GameObject go;
		public bool onOpen_ElseOnClose;
		public bool shouldActivate;
		public float delay;
	}

	/// <summary>
	/// Filled once in Start and null before that, in which case DoEventChanges only logs a warning.
	/// </summary>
	private EventChangeDetails[] eventChanges;
	
	public enum TRANSFORMRESETTYPE { NONE,ONOPEN_ORIGINALTRANSFORM,ONCLOSE_ORIGINALTRANSFORM }
	
	/// <summary>
	/// Each objectN/ocadN/delayN triple describes one linked object: which event switches it,
	/// whether on or off, and after how many seconds. Triples with no object are skipped.
	/// </summary>
	public GameObject object0;
	public ocad ocad0;
	public float delay0 = 0;
	public GameObject object1;
	public ocad ocad1;
	public float delay1 = 0;
	public GameObject object2;
	public ocad ocad2;
	public float delay2 = 0;
	public GameObject object3;
	public ocad ocad3;
	public float delay3 = 0;
	public GameObject object4;
	public ocad ocad4;
	public float delay4 = 0;
	public GameObject object5;
	public ocad ocad5;
	public float delay5 = 0;
	public GameObject object6;
	public ocad ocad6;
	public float delay6 = 0;
	public GameObject object7;
	public ocad ocad7;
	public float delay7 = 0;
	public GameObject object8;
	public ocad ocad8;
	public float delay8 = 0;
		
	
	/// <summary>
	/// Seconds after Open before Close runs by itself; zero or negative values, such as the default
	/// -1, turn this off.
	/// </summary>
	public float onOpen_closeAfterTime = -1;
	

	/// <summary>
	/// When set, Open and Close first call iTween.Stop so that running tweens halt before the new
	/// ones start.
	/// </summary>
	public bool stopTweensOnEvent;
	
	public TRANSFORMRESETTYPE transformReset = TRANSFORMRESETTYPE.NONE;
	/// <summary>
	/// When set, Start stores forcedOriginalPos and forcedOriginalScale as the reset target instead
	/// of the current local values; rotation always comes from the transform.
	/// </summary>
	public bool useForcedOriginalPosScale;
	public Vector3 forcedOriginalPos;
	public Vector3 forcedOriginalScale;
	
	
	private Vector3 originalPos;
	private Quaternion originalRot;
	private Vector3 originalScale;
	
	private iTweenEvent[] tweenEvents;
		
	void Start()
	{
		originalRot = transform.localRotation;
		if(useForcedOriginalPosScale)
		{
			originalPos = forcedOriginalPos;
			originalScale = forcedOriginalScale;
		}
		else
		{
			originalPos = transform.localPosition;
			originalScale = transform.localScale;
		}
		
		// Get all tween events
		tweenEvents = gameObject.GetComponentsInChildren<iTweenEvent>();

		// Example: ocad0 = Deactivate_OnClose gives onOpen_ElseOnClose false and shouldActivate
		// false, so Close turns object0 off after delay0 seconds.
		eventChanges = new EventChangeDetails[9];
		eventChanges[0].go = object0;
		eventChanges[0].delay = delay0;
		eventChanges[0].onOpen_ElseOnClose = (ocad0 == ocad.Activate_OnOpen || ocad0 == ocad.Deactivate_OnOpen);
		eventChanges[0].shouldActivate = (ocad0 == ocad.Activate_OnOpen || ocad0 == ocad.Activate_OnClose);
		eventChanges[1].go = object1;
		eventChanges[1].delay = delay1;
		eventChanges[1].onOpen_ElseOnClose = (ocad1 == ocad.Activate_OnOpen || ocad1 == ocad.Deactivate_OnOpen);
		eventChanges[1].shouldActivate = (ocad1 == ocad.Activate_OnOpen || ocad1 == ocad.Activate_OnClose);
		eventChanges[2].go = object2;
		eventChanges[2].delay = delay2;
		eventChanges[2].onOpen_ElseOnClose = (ocad2 == ocad.Activate_OnOpen || ocad2 == ocad.Deactivate_OnOpen);
		eventChanges[2].shouldActivate = (ocad2 == ocad.Activate_OnOpen || ocad2 == ocad.Activate_OnClose);
		eventChanges[3].go = object3;
		eventChanges[3].delay = delay3;
		eventChanges[3].onOpen_ElseOnClose = (ocad3 == ocad.Activate_OnOpen || ocad3 == ocad.Deactivate_OnOpen);
		eventChanges[3].shouldActivate = (ocad3 == ocad.Activate_OnOpen || ocad3 == ocad.Activate_OnClose);
		eventChanges[4].go = object4;
		eventChanges[4].delay = delay4;
		eventChanges[4].onOpen_ElseOnClose = (ocad4 == ocad.Activate_OnOpen || ocad4 == ocad.Deactivate_OnOpen);
		eventChanges[4].shouldActivate = (ocad4 == ocad.Activate_OnOpen || ocad4 == ocad.Activate_OnClose);
		eventChanges[5].go = object5;
		eventChanges[5].delay = delay5;
		eventChanges[5].onOpen_ElseOnClose = (ocad5 == ocad.Activate_OnOpen || ocad5 == ocad.Deactivate_OnOpen);
		eventChanges[5].shouldActivate = (ocad5 == ocad.Activate_OnOpen || ocad5 == ocad.Activate_OnClose);
		eventChanges[6].go = object6;
		eventChanges[6].delay = delay6;
		eventChanges[6].onOpen_ElseOnClose = (ocad6 == ocad.Activate_OnOpen || ocad6 == ocad.Deactivate_OnOpen);
		eventChanges[6].shouldActivate = (ocad6 == ocad.Activate_OnOpen || ocad6 == ocad.Activate_OnClose);
		eventChanges[7].go = object7;
		eventChanges[7].delay = delay7;
		eventChanges[7].onOpen_ElseOnClose = (ocad7 == ocad.Activate_OnOpen || ocad7 == ocad.Deactivate_OnOpen);
		eventChanges[7].shouldActivate = (ocad7 == ocad.Activate_OnOpen || ocad7 == ocad.Activate_OnClose);
		eventChanges[8].go = object8;
		eventChanges[8].delay = delay8;
		eventChanges[8].onOpen_ElseOnClose = (ocad8 == ocad.Activate_OnOpen || ocad8 == ocad.Deactivate_OnOpen);
		eventChanges[8].shouldActivate = (ocad8 == ocad.Activate_OnOpen || ocad8 == ocad.Activate_OnClose);
	}
	
	// interface function
	public void OnHoverChanged(bool isHovered)
	{
		if(isHovered) Open();
		else Close();
	}
	
	// Trigger event
	void Open()
	{

		// Cancels delayed switches still waiting from an earlier event, so a quick hover and
		// unhover cannot let them fire later.
		StopAllCoroutines();
		
		if(stopTweensOnEvent)
			iTween.Stop();
		
		if(transformReset == TRANSFORMRESETTYPE.ONOPEN_ORIGINALTRANSFORM)
			ResetToOriginalTransform();
	
		PlayTweenEvents("Open");
		
		DoEventChanges(true);
		
		
		CancelInvoke("Close");
		if(onOpen_closeAfterTime > 0)
			Invoke("Close",onOpen_closeAfterTime);
	}
	
	// Trigger event
	void Close()
	{
		CancelInvoke("Close");
		StopAllCoroutines();
	
		if(stopTweensOnEvent)
			iTween.Stop();
		
		if(transformReset == TRANSFORMRESETTYPE.ONCLOSE_ORIGINALTRANSFORM)
			ResetToOriginalTransform();
		
		PlayTweenEvents("Close");
		
		DoEventChanges(false);
	}
	
	// Trigger event
	public void Punch()
	{
		PlayTweens("Punch");
	}
	
	public void PlayTweens(string tweenName)
	{
		PlayTweenEvents(tweenName);
	}
	
	/// <summary>
	/// Plays every cached child iTweenEvent whose tweenName equals eventName exactly; several may
	/// match, and when none match nothing happens.
	/// </summary>
	private void PlayTweenEvents(string eventName)
	{
		if(tweenEvents != null)
		{
			foreach(iTweenEvent tweenEvent in tweenEvents)
			{
				if(tweenEvent.tweenName == eventName)
				{
					tweenEvent.Play();
				}
			}
		}
		else
			Debug.LogWarning("tweenEvents not registered yet!");
	}
	
	/// <summary>
	/// Waits delay seconds, then switches go and all its children on or off.
	/// </summary>
	private IEnumerator ActivateGORecursively(GameObject go, bool shouldActivate, float delay)
	{
		yield return new WaitForSeconds(delay);
		go.SetActiveRecursively(shouldActivate);
		yield return null;
	}
	
	
	/// <summary>
	/// Starts one delayed switch for each entry that has an object and whose event matches onOpen
	/// (true for Open, false for Close).
	/// </summary>
	private void DoEventChanges(bool onOpen)
	{
		if(eventChanges != null)
		{
			foreach(EventChangeDetails ecd in eventChanges)
			{
				if(ecd.go != null && ecd.onOpen_ElseOnClose == onOpen)
				{
					StartCoroutine(ActivateGORecursively(ecd.go,ecd.shouldActivate,ecd.delay));
				}
			}
		}
		else
			Debug.LogWarning("event changes not registered yet!");
	}
	
	private void ResetToOriginalTransform()
	{
		transform.localPosition = originalPos;
		transform.localRotation = originalRot;
		transform.localScale = originalScale;
	}
	
	/// <summary>
	/// Each value pairs an event (Open or Close) with an action (activate or deactivate); Start
	/// splits it into onOpen_ElseOnClose and shouldActivate.
	/// </summary>
	public enum ocad
	{
		Activate_OnOpen,
			Activate_OnClose,
			Deactivate_OnOpen,
			Deactivate_OnClose
			}
}
