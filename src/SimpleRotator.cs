/*
 * Spins the object around the world Y axis at speed degrees per second.
 */
using UnityEngine;

public class SimpleRotator : MonoBehaviour {
	public float speed = 10f;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		transform.Rotate(new Vector3(0,Time.deltaTime*speed,0), Space.World);
	}
}
