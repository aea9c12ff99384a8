/*
 * Holds scene references for a song hub card: album art, two text lines, a list button, and
 * SoundCloud and YouTube buttons.
 */
using UnityEngine;


public class HubCardContent_Song : MonoBehaviour {
    public GameObject albumArt;
    public GUITextCoach topText;
    public GUITextCoach bottomText;

    public GameObject soundcloudLogo;
    public UIListButton uiListButton;
    public UIButton soundCloudButton;
    public UIButton youtubeButton;


}
