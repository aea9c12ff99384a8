/*
 * Just before the attached camera renders, resets this object's world rotation to identity.
 */
using UnityEngine;

public class ForceWorldRotation : MonoBehaviour {
	void OnPreRender () {
		transform.rotation = Quaternion.identity;
	}
}
