/*
 * The music on disk: the song folders (those listed in MoreFolders.json in the order of their
 * Position, then the user's music folder), their subfolders and playable files (mp3, ogg, wav), and
 * GetSong, which reads a file's tags (title, artist, length, cover art) into a Song.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AS2.ExtendedEntities;
using Newtonsoft.Json;
using UnityEngine;

public class SongBrowser_FileSystem : MonoBehaviour
{
	static readonly string[] songExtensions = { ".mp3", ".ogg", ".wav" };

	public static List<string> GetRootFolders()
	{
		List<string> roots = new List<string>();
		try
		{
			if (File.Exists("MoreFolders.json"))
			{
				List<MoreFoldersItem> items = JsonConvert.DeserializeObject<List<MoreFoldersItem>>(File.ReadAllText("MoreFolders.json"));
				if (items != null)
					roots.AddRange(items.OrderBy(i => i.Position).Select(i => i.Path));
			}
		}
		catch (Exception e)
		{
			Debug.Log("could not read MoreFolders.json: " + e.Message);
		}
		roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
		return roots.Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r)).Distinct().ToList();
	}

	public static string[] GetSubfolders(string folder)
	{
		try
		{
			return Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToArray();
		}
		catch (Exception)
		{
			return new string[0];
		}
	}

	public static string[] GetSongFiles(string folder)
	{
		try
		{
			return Directory.GetFiles(folder).Where(IsSongFile).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
		}
		catch (Exception)
		{
			return new string[0];
		}
	}

	static bool IsSongFile(string path)
	{
		return songExtensions.Contains(Path.GetExtension(path).ToLower());
	}

	// The name falls back to the file name. tagFile: the file's tags if already open; skipArt leaves
	// the cover art unread.
	public static Song GetSong(string path, TagLib.File tagFile = null, bool skipArt = false)
	{
		if (string.IsNullOrEmpty(path) || !File.Exists(path))
			return null;
		Song song = new Song(path);
		TagLib.File f = tagFile;
		try
		{
			if (f == null)
				f = TagLib.File.Create(path);
			if (!string.IsNullOrEmpty(f.Tag.Title))
				song.Name = f.Tag.Title;
			song.artist.Name = f.Tag.FirstAlbumArtist ?? f.Tag.FirstPerformer ?? "";
			if (f.Properties != null)
			{
				song.DurationSeconds = (float)f.Properties.Duration.TotalSeconds;
				song.durationMilliseconds = (uint)f.Properties.Duration.TotalMilliseconds;
			}
			if (!skipArt && f.Tag.Pictures != null && f.Tag.Pictures.Length > 0)
			{
				song.imagebytes = f.Tag.Pictures[0].Data.Data;
				song.localDatabaseImageHash = ASDatabase.GetImageHash(song.imagebytes);
			}
		}
		catch (Exception e)
		{
			Debug.Log("could not read the tags of " + path + ": " + e.Message);
		}
		finally
		{
			if (tagFile == null && f != null)
				f.Dispose();
		}
		song.lastModifiedTime = SteamWorkshop.GetUnixTimestampSeconds(File.GetLastWriteTimeUtc(path));
		return song;
	}
}
