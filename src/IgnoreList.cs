using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using UnityEngine;

using Ionic.Zip;

public class IgnoreList
{
	private readonly List<Entry> _Entries;

	private readonly bool _ContainsIncludes;

	public bool IsEmpty { get { return _Entries.Count == 0; } }

	private IgnoreList (List<Entry> entries, bool contains_includes)
	{
		_Entries = entries;
		_ContainsIncludes = contains_includes;
	}

	public IgnoreList ()
	{
		_Entries = new List<Entry> (0);
	}

	public IgnoreList (string file)
	{
		var all_lines = File.ReadAllLines (file);
		var entries = _Entries = new List<Entry> (all_lines.Length);
		for (int linenum = 0; linenum < all_lines.Length; ++linenum) {
			var line = all_lines [linenum];
			var comment_index = line.IndexOf ("//", StringComparison.Ordinal);
			if (comment_index != -1) {
				line = line.Substring (0, comment_index);
			}
			if (line.Length == 0) {
				continue;
			}

			var include = line [0] == '+';
			if (include) {
				line = line.Substring (1);
				_ContainsIncludes = true;
			}
			Regex regex;
			try {
				regex = new Regex (line);
			} catch (ArgumentException ex) {
				Debug.LogError (string.Format ("{0}:{1}: {2}", file, linenum + 1, ex));
				continue;
			}
			entries.Add (new Entry (include, regex));
		}
	}

	private bool _ExactIsIgnored (string relative_path)
	{
		return _ExactIsIgnored_debugged (relative_path);
	}

	private bool _ExactIsIgnored_debugged (string relative_path)
	{
		var contains_includes = _ContainsIncludes;
		var ignored = true;
		foreach (var entry in _Entries) {
			if (entry.Regex.IsMatch (relative_path)) {
				if (!contains_includes) {
					return true;
				}
				ignored = entry.Include;
			}
		}
		return !ignored;
	}

	private bool _IsIgnored (string relative_path, bool check_folders)
	{
		if (_ExactIsIgnored (relative_path)) {
			return true;
		} else if (!check_folders) {
			return false;
		}
		int start = 0;
		string folder;
		do {
			start = relative_path.IndexOf ('/', start + 1);
			if (start == -1) {
				return false;
			}
			folder = relative_path.Substring (0, start + 1);
		} while(!_ExactIsIgnored (folder));
		return true;
	}

	public bool IsIgnored (string relative_path, bool check_folders = true)
	{
		_EnforceRelativePath (relative_path);
		return _IsIgnored (relative_path, check_folders);
	}

	private static void _EnforceRelativePath (string relative_path)
	{
		if (!_IsRelativePath (relative_path)) {
			throw new ArgumentException ("Root-relative path must start with a forward slash.");
		}
	}

	private static bool _IsRelativePath (string relative_path)
	{
		return !string.IsNullOrEmpty (relative_path) && relative_path [0] == '/';
	}

	public struct PathInfo
	{
		public readonly string Relative;
		public readonly string Absolute;
		public readonly bool IsDirectory;

		public PathInfo (string relative, string absolute, bool is_directory)
		{
			Relative = relative;
			Absolute = absolute;
			IsDirectory = is_directory;
		}

		public override string ToString ()
		{
			return string.Format ("FilePath(\"{0}\", \"{1}\")", Relative, Absolute);
		}
	}
	#region Iteration
	public IEnumerable<PathInfo> GetNonIgnoredFiles (string root)
	{
		Queue<PathInfo> subfolders = new Queue<PathInfo> ();
		var info = new PathInfo ("/", root, true);
		while (true) {
			var files = Directory.GetFiles (info.Absolute);
			foreach (var file in files) {
				var relative = info.Relative + Path.GetFileName (file);
				if (_ExactIsIgnored (relative)) {
					continue;
				}

				yield return new PathInfo (relative, file, false);
			}

			var folders = Directory.GetDirectories (info.Absolute);
			foreach (var folder in folders) {
				var relative = info.Relative + Path.GetFileName (folder) + '/';
				if (_ExactIsIgnored (relative)) {
					continue;
				}
				subfolders.Enqueue (new PathInfo (relative, folder, true));
			}

			if (subfolders.Count == 0) {
				break;
			}
			info = subfolders.Dequeue ();
			yield return info;
		}
	}

	/// <summary>
	/// Enumerates through all files and folders in <paramref name="root"/>, flagging whether or not they are ignored with a value in the returned KeyValuePair.
	/// </summary>
	/// <param name="root">The absolute path of the root directory from which to start recursive enumeration.</param>
	/// <returns>The files and folders in <paramref name="root"/> - the key of type <see cref="PathInfo"/> gives the location of the entry, and the value of type <see cref="bool"/> tells whether the entry is ignored.</returns>
	public IEnumerable<KeyValuePair<PathInfo, bool>> GetFiles (string root)
	{
		var info = new KeyValuePair<PathInfo, bool> (new PathInfo ("/", root, true), false);
		Queue<KeyValuePair<PathInfo, bool>> subfolders = new Queue<KeyValuePair<PathInfo, bool>> ();
		while (true) {
			var files = Directory.GetFiles (info.Key.Absolute);
			foreach (var file in files) {
				var relative = info.Key.Relative + Path.GetFileName (file);

				yield return new KeyValuePair<PathInfo, bool> (new PathInfo (relative, file, false), info.Value || _ExactIsIgnored (relative));
			}

			var folders = Directory.GetDirectories (info.Key.Absolute);
			foreach (var folder in folders) {
				var relative = info.Key.Relative + Path.GetFileName (folder) + '/';

				subfolders.Enqueue (new KeyValuePair<PathInfo, bool> (new PathInfo (relative, folder, true), info.Value || _ExactIsIgnored (relative)));
			}

			if (subfolders.Count == 0) {
				break;
			}
			info = subfolders.Dequeue ();
			yield return info;
		}
	}
	#endregion

	public void ZipNonIgnoredFiles (string root, ZipFile zip)
	{
		PathInfo dir = new PathInfo ("/", root, true);
		foreach (var info in GetNonIgnoredFiles (root)) {
			if (info.IsDirectory) {
				dir = info;
				var entry = zip.AddDirectoryByName (info.Relative);
				var di = new DirectoryInfo (info.Absolute);
				entry.Attributes = di.Attributes;
				entry.LastModified = di.LastWriteTimeUtc;
				entry.CreationTime = di.CreationTimeUtc;
				entry.AccessedTime = di.LastAccessTimeUtc;
				continue;
			}

			zip.AddFile (info.Absolute, dir.Relative.Substring (0, dir.Relative.Length - 1));
		}
	}

	private struct Entry
	{
		public readonly bool Include;
		public readonly Regex Regex;

		public Entry (bool include, Regex regex)
		{
			Include = include;
			Regex = regex;
		}
	}
}
