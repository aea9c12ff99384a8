/*
 * Keeps the child GUIText at the viewport point of this object, seen through the NavBarCam-tagged
 * camera found in Start, where the last match wins. Update moves the text only when the transform
 * has moved.
 */
using UnityEngine;

public class GUITextPositioner : MonoBehaviour
{
	GUIText guitext;
	Camera renderCamera;
	// Use this for initialization
	void Start()
	{
		if (guitext == null)
		{
			guitext = this.gameObject.GetComponentInChildren<GUIText>();
		}
		if (renderCamera == null)
		{
			for (int i = 0; i < Camera.allCameras.Length; i++)
			{
				if (Camera.allCameras[i].tag == "NavBarCam")
				{
					renderCamera = Camera.allCameras[i];
				}
			}
		}
	}
	/// <summary>
	/// NaN never compares equal, so the first Update always positions the text.
	/// </summary>
	Vector3 prevPos = new Vector3(float.NaN, float.NaN, float.NaN);
	// Update is called once per frame
	void Update()
	{
		if (guitext != null && renderCamera != null)
		{
			if (this.transform.position != prevPos)
			{
				prevPos = this.transform.position;
				Vector3 worldToScreenPoint = renderCamera.WorldToScreenPoint(this.transform.position);

				// Unlike GUITextCoach, no AspectUtility offset is subtracted before dividing.
				worldToScreenPoint.x /= AspectUtility.screenWidth;
				worldToScreenPoint.y /= AspectUtility.screenHeight;
				

				guitext.gameObject.transform.position = worldToScreenPoint;
			}
		}
	}
}
