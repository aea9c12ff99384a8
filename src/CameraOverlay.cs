/*
 * Keeps every child transform of this camera scaled to fill the view, in edit mode as well as in
 * play. Start gathers the children once. Update first checks the camera and the child list, then
 * rescales each child every frame. Orthographic cameras use the orthographic size and screen
 * aspect; perspective cameras use the field of view and each quad's distance, after turning the
 * quad toward the camera.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class CameraOverlay : MonoBehaviour
  {
    List<Transform> quads;

    void Start ()
      {
        Transform [] quads1 = gameObject.GetComponentsInChildren<Transform> ();
        if (quads1.Length > 0) {
            foreach (Transform quad in quads1) {
                // GetComponentsInChildren includes this object's own transform, so it is skipped
                // here. With no children, quads stays null and Update returns early every frame.
                if (quad != transform) {
                    if (quads == null)
                        quads = new List<Transform> ();
                    quads.Add (quad);

                }
            }
        }

        if (quads == null || GetComponent<Camera> () == null)
            Debug.Log ("This script must be attached to Camera. Camera must have at least one Quad Transform as a child");
      }

    void Update ()
      {
        if (GetComponent<Camera> () == null || quads == null)
            return;

        if (GetComponent<Camera> ().orthographic) {
            float screenAspect = (float)Screen.width / (float)Screen.height;
            float cameraHeight = GetComponent<Camera> ().orthographicSize * 2;
            Vector3 cameraScale = new Vector3 (cameraHeight*screenAspect, cameraHeight, 0);
            foreach (Transform backquad in quads) {
                backquad.localScale = new Vector3 (cameraScale.x , cameraScale.y , 1);
            }
        } else {
            foreach (Transform backquad in quads) {
                float distance = Vector3.Distance (backquad.position, GetComponent<Camera> ().transform.position);
                backquad.LookAt (GetComponent<Camera> ().transform);
                if (distance < GetComponent<Camera> ().nearClipPlane) {
                    Vector3 translate = -1.1f * GetComponent<Camera> ().nearClipPlane * backquad.forward;
                    backquad.Translate (translate, Space.World);
                    distance = Vector3.Distance (backquad.position, GetComponent<Camera> ().transform.position);
                }
                // For example, a 60 degree field of view at distance 10 gives a height of
                // tan(30°)·10·2 ≈ 11.55; with an aspect of 16/9 the width is about 20.53.
                float quadHeight = Mathf.Tan (GetComponent<Camera> ().fieldOfView * 0.5f * Mathf.Deg2Rad) * distance * 2f;
                float quadWidth = quadHeight * GetComponent<Camera> ().aspect;
                backquad.localScale = new Vector3 (quadWidth, quadHeight, 1);
            }
        }
      }
  }
