/*
 * Holds a camera and a near clip distance, but its empty Start changes neither.
 */
using UnityEngine;

public class IfVR_ChangeCameraSettings : MonoBehaviour
{
    public Camera cam;

    public float nearClippingPlaneDist = 0.1f;

    private void Start()
    {
    }
}
