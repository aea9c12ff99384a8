/*
 * Finds music on the drive for the library. While "Autofind Music" is switched on for this session,
 * it walks the song folders and their subfolders and adds every playable file that the library lacks
 * or holds out of date, one file a frame. Switching it off stops the walk; switching it on again
 * starts over, until one walk has finished. One instance lives through scene changes, made by
 * UIGamepadManager.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SongScanner : MonoBehaviour
{
	public static SongScanner instance;
	public static bool scanningManuallyEnabledForThisSession;

	bool scanning;
	bool finishedThisSession;

	void Awake()
	{
		DontDestroyOnLoad(gameObject);
	}

	void Update()
	{
		if (scanningManuallyEnabledForThisSession && !scanning && !finishedThisSession)
			StartCoroutine(Scan());
	}

	IEnumerator Scan()
	{
		scanning = true;
		int added = 0;
		Stack<string> folders = new Stack<string>(SongBrowser_FileSystem.GetRootFolders());
		while (folders.Count > 0)
		{
			string folder = folders.Pop();
			foreach (string sub in SongBrowser_FileSystem.GetSubfolders(folder))
				folders.Push(sub);
			foreach (string path in SongBrowser_FileSystem.GetSongFiles(folder))
			{
				if (!scanningManuallyEnabledForThisSession)
				{
					scanning = false;
					yield break;
				}
				if (ASDatabase.instance.GetCachedSong(path, true) == null)
				{
					Song song = SongBrowser_FileSystem.GetSong(path, null, !ASDatabase.cacheImagesDuringDriveScans);
					if (song != null)
					{
						yield return StartCoroutine(ASDatabase.instance.AddSongAsync(song));
						added++;
					}
				}
				yield return null;
			}
		}
		Debug.Log("song scan done, " + added + " songs added or updated");
		finishedThisSession = true;
		scanning = false;
	}
}
