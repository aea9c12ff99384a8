/*
 * Holds banner square ratios, but its empty Start uses none of them.
 */
using UnityEngine;

public class IfShield_ChangeHubCardFrame : MonoBehaviour
{
    public float[] leftBannerSquareRatios;

    private void Start()
    {
    }
}
