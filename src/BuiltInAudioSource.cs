/*
 * Looks up the songs bundled with the game by title, returning either the audio clip or the track
 * text asset. The inspector-filled arrays are parallel: index i in each one describes the same
 * song. A static accessor finds the one scene instance on first use and caches it. Start keeps the
 * object alive across scene loads and logs an error when the array lengths differ.
 */
using UnityEngine;

public class BuiltInAudioSource : MonoBehaviour
{
    public AudioSource audioSource = default;
    public AudioClip[] builtInSongs = default;
    /// <summary>
    /// Every lookup goes through these titles, and the matching index then selects from
    /// builtInSongs or builtInSongASHs, so all four arrays must keep the same order.
    /// </summary>
    public string[] builtInSongTitles = default;
    public string[] builtInSongArtists = default;
    public TextAsset[] builtInSongASHs = default;

    private static BuiltInAudioSource s_Instance = null;

    public static BuiltInAudioSource instance
    {
        get
        {
            if (s_Instance == null)
            {
                // The search runs only when nothing is cached. Unity's null comparison also treats
                // a destroyed instance as null, which triggers a fresh search.
                s_Instance = FindObjectOfType(typeof(BuiltInAudioSource)) as BuiltInAudioSource;
                if (s_Instance == null && Application.isEditor)
                    Debug.LogWarning("Could not locate a BuiltInAudioSource object. You should have exactly one BuiltInAudioSource in the scene.");
            }
            return s_Instance;
        }
    }

    private void Start()
    {
		DontDestroyOnLoad(this.gameObject);

        // A mismatch is only logged, and lookups still index the clip and ASH arrays by the
        // title's position.
        if (builtInSongs.Length != builtInSongTitles.Length || builtInSongTitles.Length != builtInSongArtists.Length || builtInSongTitles.Length != builtInSongASHs.Length)
        {
            Debug.LogError("bad count detected on built-in songs");
        }

        if (s_Instance != null && s_Instance != this)
        {
            Debug.LogError("oops, second BuiltInAudioSource created");
        }
        else
        {
            s_Instance = this;
        }
    }

	public AudioClip GetSongClip(string title)
	{
        // Both sides are lowercased, so "Song" matches "SONG". The first matching title wins among
        // duplicates, and a null title throws.
        string searchTitle = title.ToLower();
        for (int i=0; i<builtInSongTitles.Length; i++)
        {
            if (searchTitle == builtInSongTitles[i].ToLower())
            {
                return builtInSongs[i];
            }
        }

		return null;
	}

    public TextAsset GetSongASHText(string title)
	{
        string searchTitle = title.ToLower();
        for (int i=0; i<builtInSongTitles.Length; i++)
        {
            if (searchTitle == builtInSongTitles[i].ToLower())
            {
                return builtInSongASHs[i];
            }
        }

		return null;
	}

    /// <summary>
    /// Does the same cached search as instance without the editor warning, and reports whether an
    /// instance was found.
    /// </summary>
    public static bool Exists()
	{
		if (s_Instance == null)
		{
            s_Instance = FindObjectOfType(typeof(BuiltInAudioSource)) as BuiltInAudioSource;
        }

		return (s_Instance != null);
	}
}
