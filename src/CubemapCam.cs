/*
 * Renders the attached Camera into a cubemap RenderTexture and binds that texture to targetMat's
 * "_Cube" property every LateUpdate. Start renders all six faces at once; after that, the
 * component either renders one face per frame, cycling through them, or renders every face
 * selected in bitmask. The texture is created when first needed and destroyed on disable.
 */
using UnityEngine;

public class CubemapCam : MonoBehaviour {

    public RenderTexture rtex;
    public Material targetMat;
    public int cubemapSize = 256;
    public bool oneFacePerFrame = true;
    public int bitmask = 63;

	void Start () {
        UpdateCubemap(63);
    }

    void LateUpdate () {
        if (oneFacePerFrame) {
            // Frame count modulo 6 picks the face, so frame 14 gives face 2, mask 4, and each face
            // refreshes every 6 frames.
            int count = Time.frameCount % 6;
            int bitmask = 1 << count;
            UpdateCubemap(bitmask);
        }
        else {
            UpdateCubemap(bitmask);
        }

        // just in case the inspector fails to properly initialize or it's changed/added later
        if (targetMat != null)
        {
            targetMat.SetTexture("_Cube", rtex);
        }
    }
    
    void UpdateCubemap(int faceMask)
    {
        // Recreates the texture if it is missing or was destroyed, for example by OnDisable before
        // the component is enabled again.
        if (!rtex)
        {
            // Square faces of cubemapSize with a 16-bit depth buffer.
            rtex = new RenderTexture(cubemapSize, cubemapSize, 16);
            rtex.isCubemap = true;
        }
        GetComponent<Camera>().RenderToCubemap(rtex, faceMask);
    }

    void OnDisable()
    {        
        DestroyImmediate(rtex);
    }
}
