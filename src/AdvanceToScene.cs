/*
 * Loads the named scene as soon as this component starts.
 */
using UnityEngine;

public class AdvanceToScene : MonoBehaviour {
	public string targetScene;
	void Start () {
		Application.LoadLevel(targetScene);
	}
}
