/*
 * Rotates the object from mouse movement on yaw, pitch or both, with pitch kept in rotationY and
 * clamped to minimumY..maximumY; pressing Left Alt toggles whether input is applied.
 */
using UnityEngine;

[AddComponentMenu("Camera-Control/Mouse Look")]
public class MouseLook : MonoBehaviour
{
	public enum RotationAxes
	{
		MouseXAndY = 0,
		MouseX = 1,
		MouseY = 2
	}

	public RotationAxes axes;

	public float sensitivityX = 15f;

	public float sensitivityY = 15f;

	public float minimumX = -360f;

	public float maximumX = 360f;

	public float minimumY = -60f;

	public float maximumY = 60f;

	/// <summary>
	/// Pitch starts at 0 rather than at the object's current pitch, so the first frame with pitch
	/// input replaces any existing tilt.
	/// </summary>
	private float rotationY;

	private bool allowInput = true;

	private void Update()
	{
		if (Input.GetKeyDown(KeyCode.LeftAlt))
		{
			allowInput = !allowInput;
		}
		if (!allowInput)
		{
			return;
		}
		if (axes == RotationAxes.MouseXAndY)
		{
			// Yaw is read back from the transform and not clamped, so it keeps turning freely.
			float y = base.transform.localEulerAngles.y + Input.GetAxis("Mouse X") * sensitivityX;
			rotationY += Input.GetAxis("Mouse Y") * sensitivityY;
			rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);
			// Pitch is negated so that moving the mouse up tilts the view up, and roll is forced
			// to 0.
			base.transform.localEulerAngles = new Vector3(0f - rotationY, y, 0f);
		}
		else if (axes == RotationAxes.MouseX)
		{
			base.transform.Rotate(0f, Input.GetAxis("Mouse X") * sensitivityX, 0f);
		}
		else
		{
			rotationY += Input.GetAxis("Mouse Y") * sensitivityY;
			rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);
			base.transform.localEulerAngles = new Vector3(0f - rotationY, base.transform.localEulerAngles.y, 0f);
		}
	}

	private void Start()
	{
		// Freezing rotation keeps physics from turning the body against the scripted rotation.
		if ((bool)GetComponent<Rigidbody>())
		{
			GetComponent<Rigidbody>().freezeRotation = true;
		}
	}
}
