/*
 * Static playlist shared by all callers, with index as the current position. AdvanceToNextSong
 * always steps index and returns that song, or returns null and clears PlaylistGo when the list
 * has ended or auto song change is disabled.
 */
using System.Collections.Generic;
using UnityEngine;

public static class Playlist
{
	public static List<Song> songs;
	public static int index = 0;
	public static bool continuousPlay = false;
	
	public static void Clear()
	{
		if( songs != null )
			songs.Clear();
	}
	
	public static void Add( Song song)
	{
		if( songs == null )
			songs = new List<Song>();
		songs.Add( song );
	}
	
	public static Song AdvanceToNextSong()
	{
		index++;
		if( songs != null &&  index < songs.Count  && PlayerPrefs.GetInt( "Disable Auto Song Change", 0) < 1 )
		{
			return songs[index];
		}
		AS2.Globals.PlaylistGo = false;
		return null;
	}
}
