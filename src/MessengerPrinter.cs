/*
 * A MonoBehaviour whose only method, Start, is empty, so it adds no behaviour.
 */
using UnityEngine;

public class MessengerPrinter : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
}
