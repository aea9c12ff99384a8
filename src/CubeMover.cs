/*
 * Moves the object at constant per-axis speeds and reverses direction once it has travelled
 * maxMovement from the last turning point; with ExecuteInEditMode it also runs in the editor.
 */
using UnityEngine;

[ExecuteInEditMode]
public class CubeMover : MonoBehaviour {

    public float xSpeed;
    public float ySpeed;
    public float zSpeed;

    public float maxMovement = 10f;
    Vector3 startPos = Vector3.zero;
    bool forward = true;

	// Use this for initialization
	void Start () {
	    startPos = transform.position;
	}
	
	// Update is called once per frame
	void Update () {
	    Vector3 p = transform.position;
	    p.x += xSpeed * Time.deltaTime * (forward ? 1 : -1);
	    p.y += ySpeed * Time.deltaTime * (forward ? 1 : -1);
	    p.z += zSpeed * Time.deltaTime * (forward ? 1 : -1);
	    transform.position = p;
	    
	    // Distance is measured from the last turn point, and startPos is reset at each reversal;
	    // for example, xSpeed 2 with maxMovement 10 reverses about every 5 seconds.
	    if (Vector3.Distance(startPos, p) >= maxMovement){
	        forward = !forward;
	        startPos = transform.position;
	    }
	}
}
