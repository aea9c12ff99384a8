/*
 * The workshop's file rules. Get(dir) gives the ignore list of a mod or skin folder: the folder's
 * own ".as2ignore" file when it has one, else the default list that Init reads from
 * StreamingAssets/as2ignore.txt (empty when that file is missing); an upload zips only the files
 * the list keeps. VirusesSafeExtract unpacks a download into its folder, skipping entries that
 * would land outside it and files of the kinds VirusesGet names (programs and shell scripts,
 * which mods and skins never need).
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Ionic.Zip;

public static class As2Ignore
{
	private const string FolderIgnoreFile = ".as2ignore";

	private static IgnoreList defaultList = new IgnoreList();

	public static void Init()
	{
		string path = Path.Combine(Application.streamingAssetsPath, "as2ignore.txt");
		defaultList = File.Exists(path) ? new IgnoreList(path) : new IgnoreList();
	}

	public static IgnoreList Get(string dir)
	{
		string path = Path.Combine(dir, FolderIgnoreFile);
		return File.Exists(path) ? new IgnoreList(path) : defaultList;
	}

	public static HashSet<string> VirusesGet()
	{
		return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			".exe", ".dll", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".ps1", ".vbs", ".jar", ".lnk", ".reg", ".sh", ".so", ".dylib"
		};
	}

	public static void VirusesSafeExtract(ZipFile zip, string dir, HashSet<string> viruses)
	{
		string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		foreach (ZipEntry entry in zip)
		{
			string name = entry.FileName.Replace('\\', '/').TrimStart('/');
			if (name.Length == 0)
			{
				continue;
			}
			string target = Path.GetFullPath(Path.Combine(root, name));
			if (!(target + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal))
			{
				Debug.LogWarning("UGC entry outside its folder, skipped: " + entry.FileName);
				continue;
			}
			if (entry.IsDirectory)
			{
				Directory.CreateDirectory(target);
				continue;
			}
			if (viruses != null && viruses.Contains(Path.GetExtension(name)))
			{
				Debug.LogWarning("UGC file of a forbidden kind, skipped: " + name);
				continue;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			using (FileStream file = File.Create(target))
			{
				entry.Extract(file);
			}
		}
	}
}
