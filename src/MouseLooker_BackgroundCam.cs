/*
 * Tilts the object a few degrees around its starting rotation toward the mouse, easing a smoothed
 * cursor position each LateUpdate.
 */
using UnityEngine;

public class MouseLooker_BackgroundCam : MonoBehaviour
{
	public float rotScaleX = 11f;

	public float rotScaleY = 11f;

	public float rotSpeed = 2f;

	private Vector2 smoothedMousePos = new Vector2(0f, 0f);

	private Quaternion centerRot;

	private void Awake()
	{
		centerRot = base.transform.rotation;
	}

	private void LateUpdate()
	{
		// Maps the cursor to -1..1 per axis with the screen centre at 0; with scale 11 the edges
		// tilt up to 11 degrees, vertical pitching by rotScaleX and horizontal yawing by
		// rotScaleY.
		Vector2 vector = new Vector2(Input.mousePosition.x / (float)Screen.width * 2f - 1f, Input.mousePosition.y / (float)Screen.height * 2f - 1f);
		smoothedMousePos += rotSpeed * Time.deltaTime * (vector - smoothedMousePos);
		base.transform.rotation = centerRot * Quaternion.Euler((0f - smoothedMousePos.y) * rotScaleX, smoothedMousePos.x * rotScaleY, 0f);
	}
}
