/*
 * Keeps song file bytes in memory, keyed by file path, and evicts the least recently accessed
 * entries once their total size passes a byte budget. The budget depends on the current quality
 * level. Adding an entry and reading one both refresh its access time. Only adding a new path
 * checks the budget. One static dictionary, created on first use, holds all entries.
 */
using UnityEngine;
using System.Collections.Generic;

public static class SongFileCache
{
	public struct CachedSong
	{
		public byte[] data;
		public long accessTime;
		public string filepath;
	}
	private static Dictionary<string, CachedSong> cachedSongs;
	private static int maxCachedBytes;
	
	/// <summary>
	/// Walks every entry on each call, so the cost grows with the number of cached songs.
	/// </summary>
	private static int GetTotalCachedBytes()
	{
		int sum = 0;
		foreach (KeyValuePair<string, CachedSong> c in cachedSongs)
		{
			sum += c.Value.data.Length;
		}
		return sum;
	}
	
	private static void ShrinkCacheIfNeeded()
	{
		// Quality level 0 gets a budget of 75,000,000 bytes; level 1 and above get 150,000,000.
		if (QualitySettings.GetQualityLevel() < 1)
		{
			maxCachedBytes = 75 * 1000000;
		}
		else
		{
			maxCachedBytes = 150 * 1000000;
		}
		
		
		if (GetTotalCachedBytes() <= maxCachedBytes)
		{
			return;
		}
		
		// At most two entries are evicted per insert, so the cache can stay over budget until
		// later inserts.
		int maxSongRemovalsPerFrame = 2;
		for (int loop = 0; loop < maxSongRemovalsPerFrame; loop++)
		{
			if (loop > 0 && GetTotalCachedBytes() <= maxCachedBytes)
			{
				break;
			}
			string removingPath = string.Empty;
			// Starting 20 seconds past now lets any current entry qualify; the oldest access time
			// wins, and ties keep the first entry seen.
			long earliestTimestamp = SteamWorkshop.GetCurrentUnixTimestampSeconds() + 20;
			
			foreach (KeyValuePair<string, CachedSong> c in cachedSongs)
			{
				if (c.Value.accessTime < earliestTimestamp)
				{
					earliestTimestamp = c.Value.accessTime;
					removingPath = c.Key;
				}
			}
			
			if (!string.IsNullOrEmpty(removingPath))
			{
				var tempSong = cachedSongs[removingPath];
				tempSong.data = null;
				cachedSongs.Remove(removingPath);
			}
		}
	}
	
	public static void CacheSongData(string filepath, byte[] bytes)
	{
		if (cachedSongs == null)
		{
			cachedSongs = new Dictionary<string, CachedSong>();
		}
		
		// An existing path gets new bytes without a budget check; CachedSong is a struct, so the
		// changed copy must be written back.
		if (cachedSongs.ContainsKey(filepath))
		{
			var tempSong = cachedSongs[filepath];
			tempSong.data = bytes;
			tempSong.accessTime = SteamWorkshop.GetCurrentUnixTimestampSeconds();
			cachedSongs[filepath] = tempSong;
			return;
		}
		
		CachedSong newSong = new CachedSong();
		newSong.accessTime = SteamWorkshop.GetCurrentUnixTimestampSeconds();
		newSong.data = bytes;
		newSong.filepath = filepath;
		cachedSongs[filepath] = newSong;
		
		ShrinkCacheIfNeeded();
	}
	
	/// <summary>
	/// A hit refreshes the access time, moving that entry to the back of the eviction order; an
	/// empty path or a miss returns null.
	/// </summary>
	public static byte[] GetCachedSongData(string filepath)
	{
		if (string.IsNullOrEmpty(filepath))
		{
			return null;
		}
		
		if (cachedSongs == null)
		{
			cachedSongs = new Dictionary<string, CachedSong>();
		}
		
		if (cachedSongs.ContainsKey(filepath))
		{
			var tempSong = cachedSongs[filepath];
			tempSong.accessTime = SteamWorkshop.GetCurrentUnixTimestampSeconds();
			cachedSongs[filepath] = tempSong;
			return tempSong.data;
		}
		
		return null;
	}
}
