/*
 * Keeps one song browser shared across scenes, built from the SongBrowser resource on first Start,
 * shown while a loader is enabled and hidden when disabled.
 */
using UnityEngine;

public class SongSelectorLoader : MonoBehaviour
{
    public GameObject songBrowser_visInEditor;

    public static GameObject songBrowser;

    public static void SetStartingHover()
    {
        // Needs a prior Start, since songBrowser is null until then.
        songBrowser.GetComponentInChildren<SongSelector_SongPane>().SetStartingHover();
    }

    void Start()
    {
        if (songBrowser == null)
        {
            songBrowser = (GameObject)Instantiate(Resources.Load("SongBrowser"));
            DontDestroyOnLoad(songBrowser);
        }

        songBrowser.SetActive(true);

        // Parks it far along x, out of view, while it stays active.
        songBrowser.transform.position = new Vector3(999999, 0, 0);

        songBrowser_visInEditor = songBrowser;
    }

    void OnDisable()
    {
        if (songBrowser != null)
        {
            songBrowser.SetActive(false);
        }
    }
}
