/*
 * When gameplay starts, fills this object's SpriteText with the current song name and, on the next
 * line, its artist name. Nothing changes when there is no current song.
 */
using UnityEngine;

public class PutSongNameInText : MonoBehaviour
{
    void OnGameplayStart()
    {
        SpriteText text = gameObject.GetComponent<SpriteText>();

        if (text != null)
        {
            Song song = Music.Instance.GetCurrentSong();
            if (song == null)
            {
                return;
            }

            text.text = song.Name + "\n" + song.artist.Name;
        }
    }

    void OnEnable()
    {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
    }

    void OnDisable()
    {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
    }
}
