/*
 * Polls every frame outside the lobby for the controller menu button or Escape to toggle the pause
 * screen, and forces a pause when the window loses focus during gameplay.
 */
using System;
using InControl;
using UnityEngine;

public class Pauser : MonoBehaviour
{
	public PauseScreenManager psm;

	private void Update()
	{
		// Not sure why this is using ActiveDevice when it can just use the deviceManager (couldn't support multiple controllers)
		if(!LobbyUI.inLobby){
			if (InputManager.ActiveDevice.MenuWasPressed)
			{
				psm.TogglePauseMenu();
			}
			else if (Input.GetKeyDown(KeyCode.Escape))
			{
				psm.TogglePauseMenu();
			}
			else if (!Application.isFocused && (SongSync.Playhead.songPos < 0 && SongSync.Playhead.songPos > -0.1f)
				&& !psm.isActiveAndEnabled && !ModeSelect.selectedModeScript.relativePath.Contains("visualizer"))
			{
				// Reached only while unfocused, the menu not already active, and the song position
				// between -0.1 and 0, just before playback begins.
				psm.TogglePauseOn();
			}
		}
	}
	
	private void OnApplicationFocus(bool b)
	{
		if(!LobbyUI.inLobby && !b && !Application.isEditor && Game.Instance.gameplayStarted
		 && !ModeSelect.selectedModeScript.relativePath.Contains("visualizer")){
			psm.TogglePauseOn();
		}
	}
}
