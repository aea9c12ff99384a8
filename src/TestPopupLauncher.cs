/*
 * Instantiates the ModalDialog prefab from Resources and broadcasts a fixed test message to it and
 * its children through SetText.
 */
using UnityEngine;

public class TestPopupLauncher : MonoBehaviour {
	private string message="This is the text in the test dialog launched from TestPopupLauncher.cs";
	
	public void LaunchPopup() {
		GameObject popup = (GameObject) Instantiate(Resources.Load("ModalDialog"));
		popup.BroadcastMessage("SetText", message);
	}
}
