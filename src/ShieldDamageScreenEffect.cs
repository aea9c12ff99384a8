/*
 * Post-process effect that passes the camera image through a material holding right, left and
 * bottom edge colors, and fades each color toward black. Start caches the property IDs, looks up
 * the shader and disables the component, so OnRenderImage and Update run only once it is enabled
 * again. Update does its work only in play mode and writes all three colors to the material every
 * frame.
 */
using UnityEngine;

/// <summary>
/// Also runs in the editor, where Update skips its work because Application.isPlaying is false.
/// </summary>
[ExecuteInEditMode]
public class ShieldDamageScreenEffect : MonoBehaviour {

    public enum DamageDirection { left, right, bottom };

    public Shader SCShader;
    public Material SCMaterial;


    public float fadeSpeed = 1f;
    Color rightColor;
    Color leftColor;
    Color bottomColor;

    /// <summary>
    /// Real-time stamps compared in Update; each color keeps its value until 0.1 s after its stamp,
    /// then fades.
    /// </summary>
    float lastTimeColorSet_Left = 0f;
    float lastTimeColorSet_Right = 0f;
    float lastTimeColorSet_Bottom = 0f;

    int rightColorID;
    int leftColorID;
    int bottomColorID;

    void Start()
    {
        rightColor = Color.black;
        leftColor = Color.black;
        bottomColor = Color.black;

        // IDs are resolved once so Update avoids a string lookup per property each frame.
        rightColorID = Shader.PropertyToID("_RightColor");
        leftColorID = Shader.PropertyToID("_LeftColor");
        bottomColorID = Shader.PropertyToID("_BottomColor");


        SCShader = Shader.Find("ShieldDamageScreenEffect");

        enabled = false;
    }


    public void SetDamageColor(Color color, DamageDirection dir)
    {
    }

    void OnRenderImage(RenderTexture sourceTexture, RenderTexture destTexture)
    {
        if (SCMaterial != null)
        {
            Graphics.Blit(sourceTexture, destTexture, SCMaterial);
        }
        else
        {
            // With no material the frame is copied unchanged.
            Graphics.Blit(sourceTexture, destTexture);
        }
    }

    void OnValidate()
    {
    }

    void Update()
    {
        if (Application.isPlaying)
        {
            float lifetime = .1f;
            if (Time.realtimeSinceStartup - lastTimeColorSet_Right > lifetime)
            {
                // Removes fadeSpeed per second from every channel; at fadeSpeed 1 a full red
                // channel reaches 0 after one second, and the clamps stop r, g and b going
                // negative.
                rightColor -= Color.white * Time.deltaTime * fadeSpeed;
                rightColor.r = Mathf.Max(0f, rightColor.r);
                rightColor.g = Mathf.Max(0f, rightColor.g);
                rightColor.b = Mathf.Max(0f, rightColor.b);
            }
            if (Time.realtimeSinceStartup - lastTimeColorSet_Left > lifetime)
            {
                leftColor -= Color.white * Time.deltaTime * fadeSpeed;
                leftColor.r = Mathf.Max(0f, leftColor.r);
                leftColor.g = Mathf.Max(0f, leftColor.g);
                leftColor.b = Mathf.Max(0f, leftColor.b);
            }
            if (Time.realtimeSinceStartup - lastTimeColorSet_Bottom > lifetime)
            {
                bottomColor -= Color.white * Time.deltaTime * fadeSpeed;
                bottomColor.r = Mathf.Max(0f, bottomColor.r);
                bottomColor.g = Mathf.Max(0f, bottomColor.g);
                bottomColor.b = Mathf.Max(0f, bottomColor.b);
            }

            // SCMaterial has to be assigned whenever this runs in play mode, since it is used here
            // without the null test OnRenderImage makes.
            SCMaterial.SetColor(rightColorID, rightColor);
            SCMaterial.SetColor(leftColorID, leftColor);
            SCMaterial.SetColor(bottomColorID, bottomColor);
        }
    }

}
