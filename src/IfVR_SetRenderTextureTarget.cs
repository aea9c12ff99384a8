/*
 * Listens for UI_VR_RenderTextureUpdated and forwards each texture, or null once at Start, to
 * UpdateRenderTarget. That method's body is empty, so neither call changes the camera.
 */
using UnityEngine;

public class IfVR_SetRenderTextureTarget : MonoBehaviour
{
    private Camera cam;

    private void OnEnable()
    {
        Messenger<RenderTexture>.AddListener("UI_VR_RenderTextureUpdated", RenderTextureUpdated);
    }

    private void OnDisable()
    {
        Messenger<RenderTexture>.RemoveListener("UI_VR_RenderTextureUpdated", RenderTextureUpdated);
    }

    private void Start()
    {
        this.UpdateRenderTarget(null);
    }

    private void RenderTextureUpdated(RenderTexture rt)
    {
        this.UpdateRenderTarget(rt);
    }

    private void UpdateRenderTarget(RenderTexture rend = null)
    {
    }
}
