/*
 * Switches this object's Renderer off or on, hiding it at Start when hideAtStart is set; ShowIcon
 * just calls Show.
 */
using UnityEngine;

public class HideShow : MonoBehaviour {

	public bool hideAtStart = true;

	// Use this for initialization
	void Start () {
		if (hideAtStart)
			Hide ();
	}

	public void Hide () {
		GetComponent<Renderer>().enabled = false;
	}

	public void Show () {
		GetComponent<Renderer>().enabled = true;
	}

	public void ShowIcon () {
		Show ();
	}
}
