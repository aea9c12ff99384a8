/*
 * In every LateUpdate, points this object's forward opposite the main camera's view and matches
 * the camera's up direction.
 */
using UnityEngine;

public class CameraFacingBillboard : MonoBehaviour
  {
    void LateUpdate ()
      {
        transform.LookAt (transform.position + Camera.main.transform.rotation * Vector3.back,
        Camera.main.transform.rotation * Vector3.up);
      }
  }
