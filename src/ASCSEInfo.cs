/*
 * Holds one state's texture, animation object, transition list and label together.
 */
using UnityEngine;

public class ASCSEInfo {
    public Texture2D tex;
    public TextureAnim stateObj;
    public EZTransitionList transitions;
    public string stateLabel;
}
