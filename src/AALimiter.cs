using UnityEngine;

public class AALimiter : MonoBehaviour {

	// Use this for initialization
	void Start () {
	}

	public int maxAAx_allowedThisScene = 4;
}
