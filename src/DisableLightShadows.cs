/*
 * Turns off shadow casting on this object's Light once, at Start.
 */
using UnityEngine;

public class DisableLightShadows : MonoBehaviour {

	// Use this for initialization
	void Start () {
		GetComponent<Light>().shadows = UnityEngine.LightShadows.None;
	}
}
