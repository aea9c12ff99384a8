/*
 * Each frame, moves the object Speed units along its forward axis and turns it yRotation degrees
 * about its up axis. Neither step is scaled by frame time.
 */
using UnityEngine;

public class AlwaysForward : MonoBehaviour {
	public float Speed;
	public float yRotation;

	void Update () 
	{
		transform.position = transform.position + transform.forward*Speed;
		transform.Rotate(Vector3.up, yRotation);
	}
}
