/*
 * Plays the movie texture on this renderer's material together with the AudioSource after
 * autoPlayDelay, optionally loading the next scene when the movie's duration elapses.
 */
using UnityEngine;

public class VideoPlayer : MonoBehaviour
{
	public bool autoPlayOnStart = true;

	public float autoPlayDelay;

	public bool nextSceneOnVideoEnd;

	public NextScene nextScene;

	private MovieTexture mov;

	private void Start()
	{
		if (autoPlayOnStart)
		{
			Invoke("PlayMovie", autoPlayDelay);
		}
	}

	private void PlayMovie()
	{
		// Throws unless the material's main texture is a MovieTexture.
		mov = (MovieTexture)GetComponent<Renderer>().material.mainTexture;
		mov.Play();
		GetComponent<AudioSource>().Play();
		if (nextSceneOnVideoEnd && nextScene != null)
		{
			Invoke("GoNextScene", mov.duration);
		}
	}

	private void GoNextScene()
	{
		if (nextScene != null)
		{
			nextScene.LoadNextScene();
		}
	}
}
