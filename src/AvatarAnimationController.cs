/*
 * Drives the avatar's Animator from gameplay states: SetState (or its wrappers) clears and sets
 * mutually exclusive jump, duck and rave flags and starts the matching animation. Update then
 * watches the current tagged state each frame, freezing jump and slide poses partway through and
 * scaling rave and sprint speed by music intensity. One-frame coroutines pulse Animator bools and
 * re-enable freezing after a start.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class AvatarAnimationController : MonoBehaviour {

	Animator anim;
	AnimatorStateInfo animState;

	bool isJumping = false;
	bool isDucking = false;
	bool isRaving = false;

	/// <summary>
	/// Cleared for a frame after each normal start so Update, whose animState may still describe
	/// the previous JumpOver or Slide pass, does not freeze that pass at once.
	/// </summary>
	bool allowJumpFreeze = true;
	bool allowSlideFreeze = true;

	bool nextJumpNeedsToBeQuick = false;

	player2D.PLAYERSTATE state = player2D.PLAYERSTATE.normal;

	void Start() {
		anim = gameObject.GetComponent<Animator> ();
	}

	/// <summary>
	/// Pulses a trigger-like bool that is true until the end of the current frame, so the Animator
	/// sees it once and does not re-enter the state on later frames.
	/// </summary>
	IEnumerator SetBoolForOneFrame(string property) {
		anim.SetBool (property, true);
		yield return new WaitForEndOfFrame ();
		anim.SetBool (property, false);
	}

	IEnumerator AllowJumpFreezeAfterOneFrameDelay() {
		yield return new WaitForEndOfFrame ();
		allowJumpFreeze = true;
	}

	void StartJump() {
		// A quick jump skips the frame delay and starts at 0.26, so it reaches the 0.33 freeze
		// point sooner.
		if (nextJumpNeedsToBeQuick) {
			allowJumpFreeze = true;
			anim.speed = 1.5f;
			anim.Play ("JumpOver", -1, 0.26f);
		} else {
			allowJumpFreeze = false;
			StartCoroutine (AllowJumpFreezeAfterOneFrameDelay());
			anim.speed = 1.5f;
			if (animState.IsTag ("Sprint")) {
				StartCoroutine (SetBoolForOneFrame ("JumpOverFromSprint"));
			} else if (animState.IsTag ("JumpOver")) {
				anim.Play ("JumpOver", -1, 0.0f);
			} else {
				StartCoroutine (SetBoolForOneFrame ("JumpOver"));
			}
		}
	}

	void EndJump() {
		isJumping = false;
		anim.speed = 1.0f;
	}

	void StartRave() {
		anim.speed = 1.0f;
		anim.Play ("Rave");
	}

	void EndRave() {
		isRaving = false;
		StartCoroutine (SetBoolForOneFrame ("EndRave"));
		anim.speed = 1.0f;
	}

	IEnumerator AllowSlideFreezeAfterOneFrameDelay() {
		yield return new WaitForEndOfFrame ();
		allowSlideFreeze = true;
	}

	void StartDuck() {
		allowSlideFreeze = false;
		StartCoroutine (AllowSlideFreezeAfterOneFrameDelay ());
		anim.speed = 8.0f;
		if (animState.IsTag ("Slide")) {
			anim.Play ("Slide", -1, 0.1f);
		} else {
			StartCoroutine (SetBoolForOneFrame ("Slide"));
		}
	}

	void EndDuck() {
		isDucking = false;
		anim.speed = 3.0f;
	}

	public void setstaterave() { SetStateRave (); }
	public void SetStateRave() {
		SetState (player2D.PLAYERSTATE.raving);
	}	

	public void setstatejump() { SetStateJump (); }
	public void SetStateJump() {
		nextJumpNeedsToBeQuick = false;
		SetState (player2D.PLAYERSTATE.jumping);
	}

	public void setstatequickjump() { SetStateQuickJump (); }
	public void SetStateQuickJump() {
		nextJumpNeedsToBeQuick = true;
		SetState (player2D.PLAYERSTATE.jumping);
	}

	public void setstaterun() { SetStateRun(); }
	public void SetStateRun() {
		SetState (player2D.PLAYERSTATE.normal);
	}	

	public void setstateduck() { SetStateDuck (); }
	public void SetStateDuck() {
		SetState (player2D.PLAYERSTATE.ducking);
	}	

	public void SetState(player2D.PLAYERSTATE playerstate) {

		// Repeating the current state is ignored, so a start animation is not restarted by
		// duplicate calls.
		if (state == playerstate) {
			return;
		}

		switch(playerstate) {

		case player2D.PLAYERSTATE.jumping:
			isJumping = true;
			isDucking = false;
			isRaving = false;
			StartJump ();
			break;

		case player2D.PLAYERSTATE.ducking:
			isJumping = false;
			isDucking = true;
			isRaving = false;
			StartDuck ();
			break;

		case player2D.PLAYERSTATE.raving:
			isJumping = false;
			isDucking = false;
			isRaving = true;
			StartRave ();
			break;

		case player2D.PLAYERSTATE.normal:
			// Only one flag can be true, since every start case clears the other two, so a single
			// end call is enough.
			if (isJumping) {
				EndJump ();
			} else if (isDucking) {
				EndDuck ();
			} else if (isRaving) {
				EndRave ();
			}
			break;
		}

		state = playerstate;
	}

	public void Update() {

		animState = anim.GetCurrentAnimatorStateInfo (0);
		AnimatorStateInfo animNextState = anim.GetNextAnimatorStateInfo (0);

		// During a transition, the current state info is not settled, so freezes and speed changes
		// wait until it ends.
		if (anim.IsInTransition(0)) {
			return;
		}

		if (animState.IsTag ("JumpOver")) {
			if (isJumping && allowJumpFreeze) {
				// Jumps to 0.35 and sets speed 0 to hold the airborne pose until EndJump restores
				// speed 1.
				if (animState.normalizedTime > 0.33f) {
					allowJumpFreeze = false;
 					anim.Play ("JumpOver", -1, 0.35f);
					anim.speed = 0.0f;
				}
			}
		} else if (animState.IsTag ("Slide")) {
			if (isDucking && allowSlideFreeze) {
				if (animState.normalizedTime >= 0.35f) {
					allowSlideFreeze = false;
					anim.Play ("Slide", -1, 0.35f);
					anim.speed = 0.0f;
				}
			}
		} else if (animState.IsTag ("Rave")) {
			if (isRaving) {
				// With smoothIntensity 0.5, rave speed is 0.6 + 0.275 = 0.875.
				anim.speed = 0.6f + 0.55f * MusicStats.smoothIntensity;
			}
		} else if (animState.IsTag ("Sprint")) {
			// If a start request was made but the animator is still in Sprint, the start is issued
			// again each frame until it leaves.
			if (isJumping) {
				StartJump ();
			} else if (isDucking) {
				StartDuck ();
			} else if (isRaving) {
				StartRave ();
			} else {
				// With smoothIntensity 0.5, sprint speed is 0.5 + 1.0 = 1.5.
				anim.speed = 0.5f + 2.0f * MusicStats.smoothIntensity;
			}
		}
	}


}
