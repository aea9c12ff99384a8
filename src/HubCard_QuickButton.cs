/*
 * Holds references to a quick hub button's image and two text lines.
 */
using UnityEngine;

public class HubCard_QuickButton : MonoBehaviour {
    public GameObject image;
    public GUITextCoach topText;
    public GUITextCoach buttomText;
}
