/*
 * At start, turns the camera's depth texture on at quality level 3 or higher, and off below that.
 */
using UnityEngine;

public class CameraDepthGenerate : MonoBehaviour
  {
    void Start ()
      {
        if (QualitySettings.GetQualityLevel () >= 3) {
            GetComponent<Camera> ().depthTextureMode = DepthTextureMode.Depth;
            return;
        }
        GetComponent<Camera> ().depthTextureMode = DepthTextureMode.None;
      }
  }
