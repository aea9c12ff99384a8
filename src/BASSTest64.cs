/*
 * Wraps a native audio library through P/Invoke, exposing play, prescan, seek, pause, resume,
 * volume and duration queries as instance methods. Start initializes the library and begins
 * playback, and OnDisable disposes it, so the native calls are meant to run between those two
 * events.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;

public class BASSTest64 : MonoBehaviour {

	const string lib = "ASMedia"; // dll file name
	
	[DllImport (lib)]
	static extern bool cppInit ();
	[DllImport (lib)]
	static extern float cppGetDuration (string filePath);
	[DllImport (lib)]
	static extern bool cppPlay (string filePath);
	[DllImport (lib)]
	static extern bool cppStartPrescan (string filePath);
	[DllImport (lib)]
	static extern float cppGetPosition ();
	[DllImport (lib)]
	static extern bool cppSetPosition (float secs);
	[DllImport (lib)]
	static extern int cppGetBytesPerSecond ();
	[DllImport (lib)]
	static extern bool cppStop ();
	[DllImport (lib)]
	static extern bool cppPause ();
	[DllImport (lib)]
	static extern bool cppResume ();
	[DllImport (lib)]
	static extern void cppSetVolume (float fVol);
	[DllImport (lib)]
	static extern System.IntPtr cppGetMusicFolder ();
	[DllImport (lib)]
	static extern void cppDispose ();

	public float GetDuration(string filePath) {
		return cppGetDuration (filePath);
	}

	public void PlaySongFile(string filePath) {
		cppPlay (filePath);
	}

	public void StartPrescan2(string filePath) {
		cppStartPrescan(filePath);
	}

	public float GetPosition() {
		return cppGetPosition ();
	}

	/// <summary>
	/// Unlike the void wrappers, this method returns the native call's success flag to the caller.
	/// </summary>
	public bool SetPosition(float secs) {
		return cppSetPosition (secs);
	}
	public int GetBytesPerSecond() {
		return cppGetBytesPerSecond ();
	}

	public void Stop() {
		cppStop();
	}
	public void Pause() {
		cppPause();
	}
	public void Resume() {
		cppResume();
	}

	public void SetVolume(float fVol) {
		cppSetVolume(fVol);
	}

	/// <summary>
	/// Resolves the user's My Music folder with Environment.GetFolderPath, with no native call.
	/// </summary>
	public static string GetMusicFolder() {
		return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
	}

	/// <summary>
	/// cppInit runs before cppPlay, so the library is set up before any playback request.
	/// </summary>
	void Start () {
		cppInit();
		cppPlay("c:/RetailSongs/Vortal Combat _short.mp3");
	}

	/// <summary>
	/// Releases native resources whenever the component is disabled or destroyed, pairing with the
	/// cppInit in Start.
	/// </summary>
	void OnDisable()
	{
		cppDispose();
	}

}
