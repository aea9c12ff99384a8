/*
 * Planar reflection under the vehicle. It stays off until a skin's vehicle asks for "reflect"
 * (SceneManager enables it). While on, a reflection camera mirrors the main camera across this
 * object's horizontal plane every frame and renders into a texture that this object's material
 * receives as _ReflectionTex.
 */
using UnityEngine;

public class Reflector : MonoBehaviour
{
	const int TextureSize = 256;

	private Camera reflectionCam;

	void OnEnable()
	{
		if (reflectionCam != null)
			reflectionCam.enabled = true;
	}

	void OnDisable()
	{
		if (reflectionCam != null)
			reflectionCam.enabled = false;
	}

	void LateUpdate()
	{
		Camera cam = Camera.main;
		if (cam == null)
			return;
		if (reflectionCam == null)
		{
			GameObject go = new GameObject("Reflection Camera");
			go.transform.parent = transform;
			reflectionCam = go.AddComponent<Camera>();
			reflectionCam.targetTexture = new RenderTexture(TextureSize, TextureSize, 16);
			Renderer r = GetComponent<Renderer>();
			if (r != null && r.sharedMaterial != null)
				r.sharedMaterial.SetTexture("_ReflectionTex", reflectionCam.targetTexture);
		}
		float planeY = transform.position.y;
		Vector3 pos = cam.transform.position;
		Vector3 forward = cam.transform.forward;
		Vector3 up = cam.transform.up;
		reflectionCam.transform.position = new Vector3(pos.x, 2f * planeY - pos.y, pos.z);
		reflectionCam.transform.rotation = Quaternion.LookRotation(new Vector3(forward.x, -forward.y, forward.z), new Vector3(up.x, -up.y, up.z));
		reflectionCam.fieldOfView = cam.fieldOfView;
		reflectionCam.nearClipPlane = cam.nearClipPlane;
		reflectionCam.farClipPlane = cam.farClipPlane;
	}
}
