/*
 * Stops the music, waits two frame ends and half a second, then polls each frame until SongLoader
 * is no longer busy before loading the gameplay scene.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// A little transition page in between gameplays.
/// </summary>
public class RestartGameplay : MonoBehaviour 
{
	IEnumerator Start()
	{
		Debug.Log("Entered RestartGameplay");

		Music.Instance.Stop();

		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();

		yield return new WaitForSeconds(.5f);

		while(SongLoader.busy)
		{
			yield return new WaitForEndOfFrame();
		}

		Debug.Log("Now returning to gameplay scene");
		NavFrame.instance.GoToScene_Gameplay();
	}
}
