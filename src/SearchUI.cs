/*
 * The song search bar: whether the text is a search for music or a YouTube address to open.
 */
using UnityEngine;

public class SearchUI : MonoBehaviour
{
	public enum SearchMode
	{
		music,
		youtube_url
	}

	public static SearchMode searchMode = SearchMode.music;
}
