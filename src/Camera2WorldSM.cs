/*
 * Before each cull, publishes this camera's camera-to-world matrix to all shaders as
 * _Camera2World.
 */
using UnityEngine;

public class Camera2WorldSM : MonoBehaviour
  {
    void OnPreCull ()
      {
        Shader.SetGlobalMatrix ("_Camera2World", gameObject.GetComponent<Camera> ().cameraToWorldMatrix);
      }
  }
