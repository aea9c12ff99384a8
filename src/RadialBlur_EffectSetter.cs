/*
 * Drives a RadialBlur component every frame from the camera's bias. A coroutine maps the bias to a
 * blur strength, caps it, zeroes it while the surfer jumps, and multiplies it by a scaler. The
 * scaler is set through the "UpdateRadialBlurStrength" message. A zero scaler disables the blur
 * and stops the coroutine; any other value restarts it.
 */
using System.Collections;
using UnityEngine;

public class RadialBlur_EffectSetter : MonoBehaviour
{
    private float strengthScaler = 1f;
    public RadialBlur radialBlur;
    public CameraTricky cameraTricky;
    public Surfer surfer;

    private void OnEnable()
    {
        base.StartCoroutine(UpdateCo());
        Messenger<float>.AddListener("UpdateRadialBlurStrength", OnUpdateRadialBlurStrength);
    }

    private void OnDisable()
    {
        Messenger<float>.RemoveListener("UpdateRadialBlurStrength", OnUpdateRadialBlurStrength);
    }

    private void OnUpdateRadialBlurStrength(float str)
    {
        strengthScaler = str;
        ((Behaviour)radialBlur).enabled = strengthScaler != 0f;
        // Stopping first keeps a restart from leaving two update loops running at once.
        base.StopAllCoroutines();
        if (strengthScaler != 0f)
        {
            base.StartCoroutine(UpdateCo());
        }
    }

    private IEnumerator UpdateCo()
    {
        while (true)
        {
            float camBias = cameraTricky.GetCurrentCamBias();
            // A bias of 0.6 or below gives 0, and above it strength rises 5 per unit; for example
            // a bias of 0.8 gives 1.0, and the cap of 1.5 is reached at a bias of 0.9.
            float blurStrength = ((!(camBias < 0.6f)) ? ((camBias - 0.6f) * 5f) : 0f);
            blurStrength = Mathf.Min(1.5f, blurStrength);
            if (surfer.isJumping)
            {
                blurStrength = 0f;
            }
            radialBlur.blurStrength = blurStrength * strengthScaler;
            radialBlur.blurWidth = 0.5f;
            yield return null;
        }
    }
}
