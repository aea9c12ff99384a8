/*
 * The song browser's search pane. The search text (typed through TextInput) is static, so it is kept
 * between visits; "SEARCH MUSIC" is the empty field's placeholder. While the hub shows the songs,
 * searching is on (TextInput shows its field). DoSearch looks the text up in the local library, or in YouTube
 * address mode fetches that video's song, and lists the results; clicking one selects it. SongSelected
 * makes a song the current one (the song loader takes it from there); album art downloads are handed
 * to ArtworkDownloader.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class SongSelector_SongPane : MonoBehaviour
{
	public static string searchString = "SEARCH MUSIC";
	public static bool isSearching;

	public UIScrollList resultsList;
	public GameObject resultItemPrefab;
	public Song[] results = new Song[0];

	// The browser stays active off-screen between visits: its search field takes the keys only while the hub shows the songs.
	void Update()
	{
		isSearching = HubManager.currentState == HubManager.HubState.songs;
	}

	void OnDisable()
	{
		isSearching = false;
	}

	public static IEnumerator SongSelected(Song song, bool discreetly)
	{
		// The hub's song card selects the song it shows; picking the current song again changes nothing.
		Song current = Music.Instance.GetCurrentSong();
		if (song == null || (current != null && current.Path == song.Path))
			yield break;
		Music.Instance.SetCurrentSong(song, discreetly);
		yield return null;
	}

	public static void SetMaterialTextureFromURL_Async(string url, Material mat, MonoBehaviour anyMB, string altUrl = null)
	{
		ArtworkDownloader.SetMaterialTextureFromURL_Async(url, mat, anyMB, altUrl);
	}

	public void SetStartingHover()
	{
		UIGamepadCompass compass = GetComponentInChildren<UIGamepadCompass>();
		if (compass == null)
			return;
		compass.startHovered = true;
		Game.Instance.startingHover = compass.gameObject;
		if (UIGamepadManager.Exists())
			UIGamepadManager.instance.HoverFocusTo(compass.gameObject, false);
	}

	public void DoSearch(string text, bool verifyFilesExist)
	{
		StartCoroutine(DoSearchCO(text, verifyFilesExist));
	}

	IEnumerator DoSearchCO(string text, bool verifyFilesExist)
	{
		List<Song> found = new List<Song>();
		if (SearchUI.searchMode == SearchUI.SearchMode.youtube_url)
		{
			Match m = Regex.Match(text, @"(?:youtu\.be/|[?&]v=|/embed/|/shorts/)([A-Za-z0-9_-]{11})");
			if (m.Success && SocialContent.instance != null)
			{
				yield return StartCoroutine(SocialContent.instance.GetYoutubeSongsCO(new string[] { m.Groups[1].Value }));
				found.AddRange(SocialContent.instance.retGetYoutubeSongsCO);
			}
		}
		else if (SearchPreferenceCheckbox.searchLocal)
		{
			found.AddRange(ASDatabase.instance.GetSearchSongs(text, verifyFilesExist));
		}
		results = found.ToArray();
		Debug.Log("search \"" + text + "\": " + results.Length + " songs");
		if (resultsList != null && resultItemPrefab != null)
		{
			resultsList.ClearList(true);
			foreach (Song song in results)
			{
				IUIListObject item = resultsList.CreateItem(resultItemPrefab);
				item.gameObject.BroadcastMessage("SetText", song.Name + " - " + song.artist.Name, SendMessageOptions.DontRequireReceiver);
				item.SetValueChangedDelegate(OnResultClicked);
			}
		}
	}

	void OnResultClicked(IUIObject obj)
	{
		int index = ((IUIListObject)obj).Index;
		if (index >= 0 && index < results.Length)
			StartCoroutine(SongSelected(results[index], false));
	}
}
