/*
 * Each frame, after other updates, faces either the main camera or a fixed world point.
 */
using UnityEngine;

public class LookAtPos : MonoBehaviour {
    public Vector3 target;
    public bool lookAtCamera = false;
	void LateUpdate () {
        if(lookAtCamera)
        {
            transform.LookAt(Camera.main.transform);
        }
        else
        {
            transform.LookAt(target, Vector3.up);
        } 
	}
}
