using UnityEngine;

public class RenderTargetReleaser : MonoBehaviour {
  void OnDisable() {
	Camera cam = gameObject.GetComponent<Camera>();
	if (cam!=null)
	  cam.targetTexture = null; // causes the backbuffer to be used...
  }
}
