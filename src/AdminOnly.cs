/*
 * Waits five seconds, then activates the target objects only when the current Steam user's ID
 * equals one fixed value.
 */
using UnityEngine;
using System.Collections;

public class AdminOnly : MonoBehaviour {
	
	public GameObject[] targets = null;
	
	IEnumerator Start() {
		
		yield return new WaitForSeconds(5.0f);
		// A null array skips the check, and an empty one activates nothing.
		if (targets != null && SteamUserFriends.instance.steamid == (ulong)76561197968121676) {
			for (int i=0; i<targets.Length; i++) {
				targets[i].SetActive(true);
			}
		}
	}
}
