/*
 * Makes a boat follow a water-surface transform while gameplay is running. Upward pitch changes
 * are eased at rotFallSpeed degrees per second and kept within maxBoatAngleDelta of the water;
 * other pitch changes snap. Height falls under velocity that FixedUpdate accumulates, and is
 * clamped between the water level and maxJumpHeight above it.
 */
using UnityEngine;

public class PullBoatPhysics : MonoBehaviour
{
	public Transform onWaterTransform;
	public float fallAcceleration = -0.98f;
	public float maxJumpHeight = 1.5f;
	public float rotFallSpeed = 2f;
	public float maxBoatAngleDelta = 30f;

	Quaternion prevWorldRot;
	Vector3 prevWorldPos;
	float vel;
	
	void LateUpdate()
	{
		if (!Game.Instance.gameplayStarted)
		{
			return;
		}
		
		// Wrapping angles above 180 into negative values lets 350 and 10 compare as -10 and 10.
		Vector3 rot = prevWorldRot.eulerAngles;

		if (rot.x > 180f)
		{
			rot.x -= 360f;
		}
		Vector3 targetRot = onWaterTransform.rotation.eulerAngles;
		
		if (targetRot.x > 180f)
		{
			targetRot.x -= 360f;
		}

		Vector3 newRot = targetRot;

		if (newRot.x >= rot.x)
		{
			newRot.x = rot.x + Time.deltaTime * rotFallSpeed;

			if (newRot.x > targetRot.x)
			{
				newRot.x = targetRot.x;
			}
			
			if (newRot.x < targetRot.x - maxBoatAngleDelta)
			{
				newRot.x = targetRot.x - maxBoatAngleDelta;
			}
		}

		transform.rotation = Quaternion.Euler(newRot);

		Vector3 pos = onWaterTransform.position;
		float minY = pos.y;

		float prevy = prevWorldPos.y;
		float yDelta = vel * Time.deltaTime;
		float currY = prevy + yDelta;

		// Touching the water zeroes the velocity, so each fall starts again from rest.
		if (currY < minY)
		{
			pos.y = minY;
			vel = 0f;
		}
		else
		{
			pos.y = Mathf.Min(minY + maxJumpHeight, currY);
		}

		transform.position = pos;

		prevWorldRot = transform.rotation;
		prevWorldPos = transform.position;
	}
	
	void FixedUpdate()
	{
		// Velocity gains one fallAcceleration per fixed step, not scaled by the step time.
		vel = vel + fallAcceleration;
	}
}
