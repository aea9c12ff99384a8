/*
 * Hides this object's mesh two frames after a GameplayStart message and shows it again on
 * SongEnded or EndCleanup, and listens for these messages only while enabled.
 */
using UnityEngine;
using System.Collections;

public class UglinessHider : MonoBehaviour 
{
	private MeshRenderer renderer;

    void OnEnable()
    {
        Messenger.AddListener("EndCleanup", OnEndCleanup);
        Messenger.AddListener("SongEnded", OnSongEnded);
        Messenger.AddListener("GameplayStart", OnGameplayStart);
    }
    void OnDisable()
    {
        // Removing the listeners here mirrors OnEnable, so a disabled component receives no
        // messages.
        Messenger.RemoveListener("EndCleanup", OnEndCleanup);
        Messenger.RemoveListener("SongEnded", OnSongEnded);
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
    }

    void OnGameplayStart()
    {
        StartCoroutine(disableAfterDelay());
    }

    IEnumerator disableAfterDelay()
    {
        // Timing is very delicate here
        // Need to wait 2 frames before disabling
        yield return null;
        yield return null;
        gameObject.GetComponent<MeshRenderer>().enabled = false;
    }

	void OnSongEnded()
    {
        // The song ending goes through the cleanup path, so both messages re-enable the mesh the
        // same way.
        OnEndCleanup();
        return;
    }

    void OnEndCleanup()
    {
        gameObject.GetComponent<MeshRenderer>().enabled = true;
    }
}
