/*
 * Spins a full turn per second about local x and world up.
 */
using DarkTonic.MasterAudio;
using UnityEngine;

public class Pinata : MonoBehaviour {

	void Update () {
		transform.Rotate (360 * Vector3.right * Time.deltaTime);
		transform.Rotate(360 * Vector3.up * Time.deltaTime, Space.World);
	}
}
