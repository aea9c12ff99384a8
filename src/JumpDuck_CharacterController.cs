/*
 * The body of a jump/duck runner. player2D hands it the player's state every frame (SetState) and then
 * lets it move (UpdateManual): jumping lifts the body JumpHeight above where it started, ducking
 * squashes it to half its height, and normal or raving bring it back; each pose is eased into.
 */
using UnityEngine;

public class JumpDuck_CharacterController : MonoBehaviour
{
	const float JumpHeight = 1.5f;
	const float DuckScale = 0.5f;
	const float EaseSpeed = 12f;

	private player2D.PLAYERSTATE state = player2D.PLAYERSTATE.normal;
	private bool hasRestPose;
	private Vector3 restPosition;
	private Vector3 restScale;

	public void SetState(player2D.PLAYERSTATE newState)
	{
		state = newState;
	}

	public void UpdateManual()
	{
		if (!hasRestPose)
		{
			restPosition = transform.localPosition;
			restScale = transform.localScale;
			hasRestPose = true;
		}
		float k = Mathf.Clamp01(EaseSpeed * Time.deltaTime);
		Vector3 p = transform.localPosition;
		p.y = Mathf.Lerp(p.y, restPosition.y + (state == player2D.PLAYERSTATE.jumping ? JumpHeight : 0f), k);
		transform.localPosition = p;
		Vector3 s = transform.localScale;
		s.y = Mathf.Lerp(s.y, restScale.y * (state == player2D.PLAYERSTATE.ducking ? DuckScale : 1f), k);
		transform.localScale = s;
	}
}
