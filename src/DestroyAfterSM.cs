/*
 * Destroys its object once fixed time passes its Start time plus stayTime (Start at 5 with
 * stayTime 10 means it goes after 15), unless it started before fixed time reached 1.
 */
using UnityEngine;

public class DestroyAfterSM : MonoBehaviour {

	public float stayTime = 10;
	float currenttime;
	bool gameStartItem;

	// Use this for initialization
	void Start ()
	{
		if (Time.fixedTime < 1) {
			gameStartItem = true;
		}
		currenttime = Time.fixedTime;
	}

	// Update is called once per frame
	void Update ()
	{
		if (Time.fixedTime - currenttime > stayTime & !gameStartItem) {
			GameObject.Destroy (this.gameObject);
		}
	}
}
