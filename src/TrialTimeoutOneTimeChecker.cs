/*
 * Runs the trial timeout check once when this component starts.
 */
using UnityEngine;

public class TrialTimeoutOneTimeChecker : MonoBehaviour 
{
	void Start () {
		TrialManager.Instance.CheckForTimeout();
	}
}
