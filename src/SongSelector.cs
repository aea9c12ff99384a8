/*
 * The song browser's folder view. It starts at the song folders, lists a folder's subfolders and then
 * its songs, and keeps the folders opened on the way as history tabs (tab 0 is the list of song
 * folders and one entry that lists the favourite songs). Picking a folder opens it, picking a song
 * selects it; back goes up one folder and a history tab jumps back to that level. While enabled it is
 * registered with UIGlobals, which routes the browser's back buttons and list clicks here.
 * sampleSongsOnly and songChoiceOnly are the demo restrictions that other objects read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class SongSelector : MonoBehaviour
{
	public static bool sampleSongsOnly;
	public static bool songChoiceOnly;

	public UIScrollList list;
	public GameObject listItemPrefab;
	public List<string> history = new List<string>();
	public List<string> entries = new List<string>();
	const string favorites = "Favorites";

	void OnEnable()
	{
		UIGlobals.Instance.RegisterSongSelector(this);
		ShowCurrentFolder();
	}

	void OnDisable()
	{
		UIGlobals.Instance.DeRegisterSongSelector();
	}

	void ShowCurrentFolder()
	{
		entries.Clear();
		if (history.Count == 0)
		{
			entries.AddRange(SongBrowser_FileSystem.GetRootFolders());
			entries.Add(favorites);
		}
		else if (history[history.Count - 1] == favorites)
			entries.AddRange(ASDatabase.instance.GetFavoriteSongs(int.MaxValue, true).Select(s => s.Path));
		else
		{
			string folder = history[history.Count - 1];
			entries.AddRange(SongBrowser_FileSystem.GetSubfolders(folder));
			entries.AddRange(SongBrowser_FileSystem.GetSongFiles(folder));
		}
		if (list == null || listItemPrefab == null)
			return;
		list.ClearList(true);
		foreach (string entry in entries)
		{
			IUIListObject item = list.CreateItem(listItemPrefab);
			item.gameObject.BroadcastMessage("SetText", Path.GetFileName(entry.TrimEnd('/', '\\')), SendMessageOptions.DontRequireReceiver);
			item.SetValueChangedDelegate(UIGlobals.Instance.ListItemClickedDelegate);
		}
	}

	public void OnListItemSelected(int index)
	{
		if (index < 0 || index >= entries.Count)
			return;
		string entry = entries[index];
		if (Directory.Exists(entry) || entry == favorites)
		{
			history.Add(entry);
			ShowCurrentFolder();
			return;
		}
		Song song = ASDatabase.instance.GetCachedSong(entry, true) ?? SongBrowser_FileSystem.GetSong(entry);
		if (song != null)
			StartCoroutine(SongSelector_SongPane.SongSelected(song, false));
	}

	// The back button passes (true, true): go up one folder and list it again.
	public void OnBackSelected(bool upOneFolder, bool relist)
	{
		if (upOneFolder && history.Count > 0)
			history.RemoveAt(history.Count - 1);
		if (relist)
			ShowCurrentFolder();
	}

	public void BackToHistoryTab(int tab)
	{
		if (tab < 0 || tab >= history.Count)
			return;
		history.RemoveRange(tab, history.Count - tab);
		ShowCurrentFolder();
	}
}
