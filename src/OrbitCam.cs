/*
 * Lets the code editor's user look around the ride: while CameraTricky hands over (right mouse button
 * held), the mouse turns the camera around the point distance units in front of it and the wheel
 * moves it nearer or farther.
 */
using UnityEngine;

public class OrbitCam : MonoBehaviour
{
	public float distance = 10f;
	public float turnSpeed = 4f;
	public float zoomSpeed = 5f;
	public float minDistance = 1f;

	private float yaw;
	private float pitch;
	private bool started;

	public void Update_Manual()
	{
		Vector3 pivot = transform.position + transform.forward * distance;
		if (!started)
		{
			Vector3 angles = transform.rotation.eulerAngles;
			yaw = angles.y;
			pitch = angles.x;
			started = true;
		}
		yaw += Input.GetAxis("Mouse X") * turnSpeed;
		pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * turnSpeed, -89f, 89f);
		distance = Mathf.Max(minDistance, distance - Input.GetAxis("Mouse ScrollWheel") * zoomSpeed);
		Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
		transform.rotation = rot;
		transform.position = pivot - rot * Vector3.forward * distance;
	}
}
