/*
 * Once Init runs, copies sourceMaterial's main texture onto myMaterial about every 0.91 seconds;
 * Init stops any running loop first, so only one copy loop runs.
 */
using System.Collections;
using UnityEngine;

public class TextureReferencer : MonoBehaviour
{
    public Material sourceMaterial;

    public Material myMaterial;

    private Texture currentSourceTexture;

    public void Init()
    {
        StopCoroutine("UpdateCO");
        currentSourceTexture = sourceMaterial.mainTexture;
        StartCoroutine("UpdateCO");
    }

    private IEnumerator UpdateCO()
    {
        while (true)
        {
            myMaterial.mainTexture = sourceMaterial.mainTexture;
            yield return new WaitForSeconds(0.91f);
        }
    }
}
