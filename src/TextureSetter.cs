/*
 * Sets the main texture on this renderer's shared material, which every renderer using that
 * material shares.
 */
using UnityEngine;

public class TextureSetter : MonoBehaviour
{
    public void SetCustomTexture(Texture2D tex)
    {
        base.gameObject.GetComponent<Renderer>().sharedMaterial.mainTexture = tex;
    }
}
