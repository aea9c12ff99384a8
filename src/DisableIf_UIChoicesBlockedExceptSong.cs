/*
 * Deactivates its object whenever it is enabled while only song choice is allowed.
 */
using UnityEngine;

public class DisableIf_UIChoicesBlockedExceptSong : MonoBehaviour {

	void OnEnable()
	{
		if( SongSelector.songChoiceOnly ) {
			gameObject.SetActive( false );
		}
	}
}
