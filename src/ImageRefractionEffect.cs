/*
 * Passes each finished camera frame through the inherited material, also while editing.
 */
using UnityEngine;
using UnityEngine.Rendering;

[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Image Refraction")]
public class ImageRefractionEffect : SlinImageEffectBase
{

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {

		Graphics.Blit (source, destination, material);
    }
}
