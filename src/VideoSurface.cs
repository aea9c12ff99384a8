/*
 * Streams a movie from moviePath while hovered and stops it on unhover. The texture loads once and
 * is reused until disable destroys it. The coroutine waits until playback is ready, then loops the
 * movie with its audio.
 */
using System.Collections;
using UnityEngine;

public class VideoSurface : MonoBehaviour
{
	public string moviePath = string.Empty;

	private MovieTexture movieTexture;

	public void OnDisable()
	{
		RageToolsExtension.SmartDestroy(movieTexture);
	}

	public void OnHoverChanged(bool isHovered)
	{
		if (isHovered)
		{
			PlayMovie();
		}
		else
		{
			StopMovie();
		}
	}

	public void PlayMovie()
	{
		if (!string.IsNullOrEmpty(moviePath))
		{
			StartCoroutine(PlayCO());
		}
	}

	private IEnumerator PlayCO()
	{
		// Created once and reused on later hovers.
		if (movieTexture == null)
		{
			WWW www = new WWW(moviePath);
			movieTexture = www.GetMovieTexture();
		}
		while (!movieTexture.isReadyToPlay)
		{
			yield return new WaitForEndOfFrame();
		}
		GetComponent<Renderer>().enabled = true;
		if (GetComponent<GUITexture>() != null)
		{
			GetComponent<GUITexture>().texture = movieTexture;
			// Zero scale with an inset of minus half the size centres the movie on screen at its
			// native pixels; a 640×360 movie gets the inset (-320, -180, 640, 360).
			base.transform.localScale = new Vector3(0f, 0f, 0f);
			base.transform.position = new Vector3(0.5f, 0.5f, 0f);
			GetComponent<GUITexture>().pixelInset = new Rect((float)(-movieTexture.width) / 2f, (float)(-movieTexture.height) / 2f, movieTexture.width, movieTexture.height);
		}
		else
		{
			GetComponent<Renderer>().material.mainTexture = movieTexture;
		}
		if (GetComponent<AudioSource>() != null)
		{
			GetComponent<AudioSource>().clip = movieTexture.audioClip;
		}
		movieTexture.loop = true;
		movieTexture.Play();
		if (GetComponent<AudioSource>() != null)
		{
			GetComponent<AudioSource>().Play();
		}
	}

	public void StopMovie()
	{
		// Also abandons a coroutine still waiting for the movie to become ready.
		StopAllCoroutines();
		if (movieTexture != null)
		{
			movieTexture.Stop();
		}
		if (GetComponent<AudioSource>() != null)
		{
			GetComponent<AudioSource>().Stop();
		}
		GetComponent<Renderer>().enabled = false;
	}
}
