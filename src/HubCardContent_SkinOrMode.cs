/*
 * References HubCard fills when showing a mode or skin card.
 */
using UnityEngine;

public class HubCardContent_SkinOrMode : MonoBehaviour
{
    public GameObject image;
    public GUITextCoachComposer topText;
    public GUITextCoach descriptionText;
}
