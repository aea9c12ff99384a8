using UnityEngine;

[AddComponentMenu("")]
[RequireComponent(typeof(Camera))]
public class SlinImageEffectBase : MonoBehaviour
{
    /// Material used by the image effect, set in the inspector
    public Material material;

    protected void Start()
    {
        // Disable the image effect if the shader can't
        // run on the users graphics card
        if (!SystemInfo.supportsImageEffects)
        {
            enabled = false;
            return;
        }
    }
}
