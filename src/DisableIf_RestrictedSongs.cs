/*
 * Deactivates its object whenever it is enabled while only sample songs are allowed.
 */
using UnityEngine;

public class DisableIf_RestrictedSongs : MonoBehaviour {

	void OnEnable()
	{
		if( SongSelector.sampleSongsOnly ) {
			gameObject.SetActive( false );
		}
	}
}
