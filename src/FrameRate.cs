/*
 * Asks Unity for a target rate of 60 frames per second at start.
 */
using UnityEngine;

public class FrameRate : MonoBehaviour {
	// Use this for initialization
	void Start () {
		Application.targetFrameRate = 60;
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
