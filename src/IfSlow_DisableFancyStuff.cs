/*
 * Holds two tiers of renderers and objects to swap when performance drops. The first
 * DisableFancyStuff call turns off tier one and turns on its replacements, the second does the
 * same for tier two, and later calls only bump the counter. Update does none of this and logs one
 * error the first time it runs.
 */
using UnityEngine;

public class IfSlow_DisableFancyStuff : MonoBehaviour
{
    public Renderer[] ifSlow_Disable;

    public Renderer[] ifSlow_Enable;

    public GameObject[] ifSlow_DisableGO;

    public Renderer[] ifSlow_Disable2;

    public Renderer[] ifSlow_Enable2;

    /// <summary>
    /// Reset to 0 by every DisableFancyStuff call.
    /// </summary>
    private int numFramesRunningSlow;

    /// <summary>
    /// Selects the tier: 0 runs tier one, 1 runs tier two, and anything higher does nothing but
    /// still increments.
    /// </summary>
    private int numTimesDisabledFancyStuff;

    private bool hasDisplayedNonVRMessage;

    private void DisableFancyStuff()
    {
        if (this.numTimesDisabledFancyStuff == 0)
        {
            // Null arrays and null entries are skipped without error, so unassigned inspector
            // slots don't throw.
            if (this.ifSlow_Disable != null)
            {
                for (int i = 0; i < this.ifSlow_Disable.Length; i++)
                {
                    if (this.ifSlow_Disable[i] != null)
                    {
                        // Both the renderer and its GameObject are toggled, so the object's
                        // children switch too.
                        this.ifSlow_Disable[i].enabled = false;
                        this.ifSlow_Disable[i].gameObject.SetActive(false);
                    }
                }
            }
            if (this.ifSlow_Enable != null)
            {
                for (int j = 0; j < this.ifSlow_Enable.Length; j++)
                {
                    if (this.ifSlow_Enable[j] != null)
                    {
                        this.ifSlow_Enable[j].enabled = true;
                        this.ifSlow_Enable[j].gameObject.SetActive(true);
                    }
                }
            }
            if (this.ifSlow_DisableGO != null)
            {
                // Only tier one has a list of whole objects, which are deactivated with no
                // renderer step.
                for (int k = 0; k < this.ifSlow_DisableGO.Length; k++)
                {
                    if (this.ifSlow_DisableGO[k] != null)
                    {
                        this.ifSlow_DisableGO[k].SetActive(false);
                    }
                }
            }
        }
        else if (this.numTimesDisabledFancyStuff == 1)
        {
            if (this.ifSlow_Disable2 != null)
            {
                for (int l = 0; l < this.ifSlow_Disable2.Length; l++)
                {
                    if (this.ifSlow_Disable2[l] != null)
                    {
                        this.ifSlow_Disable2[l].enabled = false;
                        this.ifSlow_Disable2[l].gameObject.SetActive(false);
                    }
                }
            }
            if (this.ifSlow_Enable2 != null)
            {
                for (int m = 0; m < this.ifSlow_Enable2.Length; m++)
                {
                    if (this.ifSlow_Enable2[m] != null)
                    {
                        this.ifSlow_Enable2[m].enabled = true;
                        this.ifSlow_Enable2[m].gameObject.SetActive(true);
                    }
                }
            }
        }
        this.numTimesDisabledFancyStuff++;
        this.numFramesRunningSlow = 0;
    }

    private void Update()
    {
        // The flag limits the error to one log per component instance.
        if (!this.hasDisplayedNonVRMessage)
        {
            Debug.LogError("trying to disable slow effects in non-VR mode");
            this.hasDisplayedNonVRMessage = true;
        }
    }
}
