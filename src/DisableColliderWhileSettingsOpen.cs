/*
 * Polls every 0.1 seconds of real time, so a zero time scale does not stop it, and turns this
 * object's collider off while the settings dialog is open and on otherwise.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;



public class DisableColliderWhileSettingsOpen : MonoBehaviour
{
	private Collider myCollider;

	IEnumerator Start()
	{
		WaitForSecondsRealtime shortWait = new WaitForSecondsRealtime( 0.1f );
		myCollider = GetComponent<Collider>();
		while( true )
		{
			yield return shortWait;
			if(Settings.dialogOpen) {
				myCollider.enabled = false;
			} else {
				myCollider.enabled = true;
			}
		}
	}

}
