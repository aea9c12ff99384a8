/*
 * Turns the inspector-set clips and their "Title;Artist" strings into parallel title, artist,
 * resource-name and duration arrays when Start runs. Each song must split into exactly two parts,
 * load as an AudioClip from Resources under its clip name, and have a text asset named "ASHTEXT_"
 * plus that name. The first song that fails any check stops the loop and swaps the three name
 * arrays for empty ones, so readers see no sample songs. Durations are read through
 * GetSampleSongDuration, which needs Start to have run first.
 */
using UnityEngine;

public class SampleSongs : MonoBehaviour {

    public AudioClip[] sampleSongs;
    public string[] titleSemicolonArtist;		// Parallel arrays with the above. MUST BE SAME NUMBER OF ENTRIES!
    [HideInInspector] public string[] sampleSongTitles;
    [HideInInspector] public string[] sampleSongArtists;
    [HideInInspector] public string[] sampleSongResourcesName;
    
    private float[] sampleSongDurations;
    /// <summary>
    /// Indexes the array built in Start; before Start the array is null.
    /// </summary>
    public float GetSampleSongDuration(int index) { return sampleSongDurations[index]; }

    void Start()
    {
        // Get the song durations for each song
        sampleSongDurations = new float[sampleSongs.Length];
        sampleSongResourcesName = new string[sampleSongs.Length];
        sampleSongTitles = new string[sampleSongs.Length];
        sampleSongArtists = new string[sampleSongs.Length];
        for (int i = 0; i < sampleSongs.Length; i++)
        {
            sampleSongResourcesName[i] = sampleSongs[i].name;
            // "Song;Band" splits into title "Song" and artist "Band"; a string with no ';' or with
            // two of them gives a count other than 2.
            string[] segments = titleSemicolonArtist[i].Split(';');
            if (segments.Length != 2)
            {
                Logger.LogError("Disabling Sample SONGS!!! TitleArtist Typo: " + titleSemicolonArtist[i]);
                Logger.LogError("Disabling Sample SONGS!!! TitleArtist Typo: " + titleSemicolonArtist[i]);
                this.DisableSampleSongs();
                return;
            }
            sampleSongTitles[i] = segments[0];
            sampleSongArtists[i] = segments[1];
            AudioClip tmp = (AudioClip)Resources.Load(sampleSongResourcesName[i], typeof(AudioClip));
            if (tmp == null)
            {
                this.DisableSampleSongs();
                return;
            }
            else
            {
                sampleSongDurations[i] = tmp.length;
                // For example, clip "track01" needs a text asset named "ASHTEXT_track01".
                if (((TextAsset)Resources.Load("ASHTEXT_" + sampleSongResourcesName[i],
                        typeof(TextAsset)) == null))
                {
                    Logger.LogError("Disabling Sample SONGS!!! Ashtext typo: " + sampleSongResourcesName[i]);
                    Logger.LogError("Disabling Sample SONGS!!! Ashtext typo: " + sampleSongResourcesName[i]);
                    Debug.Log(sampleSongTitles[i]);
                    Debug.Log(sampleSongArtists[i]);
                    // disable sample songs
                    this.DisableSampleSongs();
                    return;
                }
            }
        }
    }

    private void DisableSampleSongs()
    {
        Logger.LogError("sample songs not found, disabling them");
        sampleSongTitles = new string[] {};
        sampleSongArtists = new string[] {};
        sampleSongResourcesName = new string[] {};
    }

}
