/*
 * In trial mode, runs the timeout check after delayBeforeFirstCheck seconds and then every
 * repatingCheckDelay seconds. Outside trial mode it never checks.
 */
using UnityEngine;

public class TrialTimoutChecker : MonoBehaviour 
{
	public float delayBeforeFirstCheck = 30;
	public float repatingCheckDelay = 30;
	
	void Start () {
		
		if( TrialManager.Instance.isTrial )
		{
			InvokeRepeating("CheckForTrialTimout", delayBeforeFirstCheck, repatingCheckDelay);
		}
	}

	void CheckForTrialTimout()
	{
		TrialManager.Instance.CheckForTimeout();
	}
}
