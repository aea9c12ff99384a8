/*
 * Each frame takes GridSkyUICoach.uiColor0, scales it by colorScaler, and pushes it into whichever
 * of the material, renderer, text and two buttons are assigned; buttons currently shown in the
 * affected state are redrawn at most every 0.05 seconds.
 */
using UnityEngine;

public class ColorSetter_UI : MonoBehaviour {
    public UnityEngine.Material mat;
    public Renderer rend;
    public UnityEngine.GUIText guitext;

    public UIButton uibutton;
    public UIButton uibutton_nonhoveredcolor;

    public float colorScaler = 1f;
    /// <summary>
    /// True writes the shared material, recolouring every renderer that uses it; false writes
    /// rend.material, which gives this renderer its own instance.
    /// </summary>
    public bool changeSharedMaterial = true;

    private float tick = 0;
    void Update () {
        try
        {

            // Multiplying a Color by a float scales alpha too, so a colorScaler of 0.5 also halves
            // opacity.
            Color c = GridSkyUICoach.uiColor0 * colorScaler;

            if (rend != null)
            {
                if (changeSharedMaterial)
                    rend.sharedMaterial.color = c;
                else
                    rend.material.color = c;
            }

            if (mat != null)
                mat.color = c;

            if (guitext != null)
            {
                guitext.color = c;
            }

            if (uibutton != null)
                uibutton.hoverColor = c;

            if (uibutton_nonhoveredcolor != null)
                uibutton_nonhoveredcolor.color = c;

            // These buttons also need to rerender if color changes during hovering
            tick += Time.deltaTime;
            // The redraw is throttled to about twenty times a second instead of every frame.
            if (tick > 0.05f)
            {
                tick = 0;
                if (uibutton != null && uibutton.GetControlState() == UIButton.CONTROL_STATE.OVER)
                    uibutton.ForceUpdateColor(c);

                if (uibutton_nonhoveredcolor != null && uibutton_nonhoveredcolor.GetControlState() == UIButton.CONTROL_STATE.NORMAL)
                    uibutton_nonhoveredcolor.ForceUpdateColor(c);
            }
        }
        catch (System.Exception e)
        {
            // Errors are logged rather than thrown, so each frame tries again.
            Debug.LogError("error in colorsetter_ui:" + e);
        }
    }
}
