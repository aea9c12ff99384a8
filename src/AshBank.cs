/*
 * Holds the intensity sums (ash) of the current song and caches them on disk, one ash file per song
 * under the cache folder, so that the next load of the same song reads the file instead of decoding.
 * An ash file has the yash layout: int32 version (1), float32 duration, int32 count, count float32.
 * YouTube songs use their yash file; built-in songs read the ash text shipped with the song.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public class AshBank
{
	public static AshBank Instance { get; } = new AshBank();

	public float[] ashSums;

	public void SetAshSums(float[] sums)
	{
		ashSums = sums;
	}

	public IEnumerator AttemptLoadAsh(Song theSong)
	{
		ReadAshFile(theSong);
		yield break;
	}

	public IEnumerator SaveAsh(Song theSong, float[] sums)
	{
		SetAshSums(sums);
		WriteAshFile(theSong);
		yield break;
	}

	// Sets ashSums from the song's ash, or to null when there is none.
	public void ReadAshFile(Song theSong, bool logIfMissing = true)
	{
		ashSums = null;
		try
		{
			if (theSong.isBuiltIn)
			{
				TextAsset ash = BuiltInAudioSource.instance.GetSongASHText(theSong.Name);
				if (ash != null)
					ashSums = Array.ConvertAll(ash.text.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries),
						t => float.Parse(t, System.Globalization.CultureInfo.InvariantCulture));
			}
			else
			{
				using (BinaryReader br = new BinaryReader(File.OpenRead(GetAshPath(theSong))))
				{
					br.ReadInt32();
					br.ReadSingle();
					int count = br.ReadInt32();
					if (count < 1 || count > (br.BaseStream.Length - 12) / 4)
						throw new InvalidDataException("bad sums count " + count);
					float[] sums = new float[count];
					for (int i = 0; i < count; i++)
						sums[i] = br.ReadSingle();
					ashSums = sums;
				}
			}
		}
		catch (Exception e)
		{
			if (logIfMissing)
				Debug.Log("no ash for " + theSong.Name + ": " + e.Message);
		}
	}

	// Writes ashSums as the song's ash file; nothing is written for built-in songs or empty sums.
	public void WriteAshFile(Song theSong)
	{
		if (theSong.isBuiltIn || ashSums == null || ashSums.Length == 0)
			return;
		try
		{
			string path = GetAshPath(theSong);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (BinaryWriter bw = new BinaryWriter(File.Create(path)))
			{
				bw.Write(1);
				bw.Write(theSong.DurationSeconds);
				bw.Write(ashSums.Length);
				foreach (float f in ashSums)
					bw.Write(f);
			}
		}
		catch (Exception e)
		{
			Debug.LogError("could not write ash for " + theSong.Name + ": " + e.Message);
		}
	}

	public string GetCacheFolder()
	{
		string folder = Path.Combine(Application.dataPath, "cache");
		Directory.CreateDirectory(folder);
		return folder;
	}

	// <cache folder>/<sub>/<cache file name>; the sub folder is made if missing.
	public string GetCachePath(Song theSong, string sub)
	{
		string folder = Path.Combine(GetCacheFolder(), sub);
		Directory.CreateDirectory(folder);
		return Path.Combine(folder, GetCacheFileName(theSong));
	}

	// A name made from the song's identifier (its link, web address or file path).
	public string GetCacheFileName(Song theSong)
	{
		return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(theSong.GetIdentifier()))).ToLowerInvariant();
	}

	string GetAshPath(Song theSong)
	{
		if (theSong.Path.ToLower().StartsWith("youtube:"))
			return Path.Combine(GetCacheFolder(), "yash", "youtube_" + theSong.Path.Substring("youtube:".Length) + ".yash");
		return GetCachePath(theSong, "ash") + ".ash";
	}
}
