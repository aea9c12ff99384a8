/*
 * The tow boat ahead of the surfer. It sits strafe units to the side of the track centre (the surfer
 * leans back towards it) and, once everything has moved for the frame, runs the ride camera.
 */
using UnityEngine;

public class Boat : MonoBehaviour
{
	public float strafe;
	public CameraTricky cameraTricky;

	void Start()
	{
		if (cameraTricky == null)
		{
			cameraTricky = (CameraTricky)FindObjectOfType(typeof(CameraTricky));
		}
	}

	void LateUpdate()
	{
		Vector3 pos = transform.localPosition;
		pos.x = strafe;
		transform.localPosition = pos;
		if (cameraTricky != null && cameraTricky.isActiveAndEnabled)
		{
			cameraTricky.ManualLateUpdateCalledFromBoatCS();
		}
	}
}
