/*
 * Runs once on Start and deactivates each object in the targets array, or this object itself when
 * the array is null or empty, so one component can serve either setup.
 */
using UnityEngine;
using UnityEngine.SceneManagement;



public class DisableIfNotVR : MonoBehaviour
{
	public GameObject[] targets;
	public bool alsoDisableIfCockpitUnwanted = false;

	void Start()
	{
		bool isVR = true;
		if(!isVR)
		if(!SkinManager.showVRCockpit && alsoDisableIfCockpitUnwanted)
		{
			isVR = true;
		}

		if(!isVR) return;

		// Has targets list? Disable them all
		if( targets != null && targets.Length > 0)
		{
			for(int i = 0; i < targets.Length; i++)
			{
				targets[i].SetActive( false );
			}
		}
		// No targets list? Disable myself.
		else
		{
			gameObject.SetActive( false );
		}
	}
}
