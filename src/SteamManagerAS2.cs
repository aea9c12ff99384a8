/*
 * Starts the Steam API once for the whole run and keeps it alive across scene loads, running
 * Steam's callbacks every frame. Others wait for hasFinishedAttemptingInit and then read
 * Initialized, the app id, whether the store says the full game is owned, and Big Picture mode.
 * A failed init sets dumpingOut, so the loading overlay steps aside for the "alphadump" scene.
 */
using System;
using UnityEngine;
using Steamworks;

public class SteamManagerAS2 : MonoBehaviour
{
	public static bool hasFinishedAttemptingInit;
	public static bool Initialized;
	public static bool fullGameOwned;
	public static bool isBigPicture;
	public static bool dumpingOut;
	public static AppId_t appid;

	private static SteamManagerAS2 s_instance;

	private void Awake()
	{
		if (s_instance != null)
		{
			Destroy(gameObject);
			return;
		}
		s_instance = this;
		DontDestroyOnLoad(gameObject);
		try
		{
			Initialized = SteamAPI.Init();
		}
		catch (Exception e)
		{
			Debug.LogError("SteamAPI.Init failed: " + e);
			Initialized = false;
		}
		if (Initialized)
		{
			appid = SteamUtils.GetAppID();
			fullGameOwned = SteamApps.BIsSubscribedApp(appid);
			isBigPicture = SteamUtils.IsSteamInBigPictureMode();
		}
		else
		{
			Debug.LogError("Steam is not running or the game was not started from Steam.");
			dumpingOut = true;
		}
		hasFinishedAttemptingInit = true;
	}

	private void Update()
	{
		if (Initialized)
		{
			SteamAPI.RunCallbacks();
		}
	}

	private void OnDestroy()
	{
		if (s_instance != this)
		{
			return;
		}
		s_instance = null;
		if (Initialized)
		{
			SteamAPI.Shutdown();
			Initialized = false;
		}
	}
}
