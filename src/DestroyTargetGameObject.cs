/*
 * Destroys the target object when DestroyTarget is called; with the revert flag set, it first
 * disables this object's gamepad compass, if any, and afterwards returns gamepad focus to the
 * previous control.
 */
using UnityEngine;

public class DestroyTargetGameObject : MonoBehaviour
{
	public GameObject target;
	public bool afterDestruction_RevertToPreviousActiveControl = false;

	public void DestroyTarget()
	{
		if(afterDestruction_RevertToPreviousActiveControl)
		{
			UIGamepadCompass compass = gameObject.GetComponent<UIGamepadCompass>();
			if(compass != null)
			{
				compass.enabled = false;
			}
		}

		GameObject.Destroy( target );

		if(afterDestruction_RevertToPreviousActiveControl)
		{
			UIGamepadManager.instance.RevertFocusToPreviousControl();
		}
	}
}
