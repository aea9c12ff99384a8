/*
 * Freezes music and game time and frees the cursor when either pause method is called, then
 * restores playback and normal time when the component is disabled, relocking the cursor outside
 * visualizer modes.
 */
using UnityEngine;
using AS2;

public class PauseEnableDisable : MonoBehaviour {

	//Private variables
	private PauseScreenManager psm;
	private GameObject closeFocus;


	//Public functions
	public void SetPauseScreenManagerAndPause(PauseScreenManager pauseManager){
		Music.Instance.Pause(true);
		Time.timeScale = 0.000000001f;
		Screen.lockCursor = false;
	}

	public void SetFocusToOnCloseAndPause(GameObject focusToOnClose){
		Music.Instance.Pause(true);
		Time.timeScale = 0.000000001f;
		Screen.lockCursor = false;
	}


	//Obj events
	void OnDisable(){
		Music.Instance.Pause(false);
		Time.timeScale = 1;
		if(!ModeSelect.selectedModeScript.relativePath.Contains("visualizer"))
			Screen.lockCursor = true;
	}
}
