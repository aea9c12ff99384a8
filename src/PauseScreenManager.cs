/*
 * Runs the in-game pause menu: four buttons resume, open settings, restart or end the song, and
 * messages from video, audio stream, overlay and VR button events also pause. Pausing goes through
 * TogglePauseOn and closing through onBack, which pair menu activate/deactivate with PauseGame and
 * ResumeGame. Paused state is read from Time.timeScale, set near zero on pause and to 1 on resume,
 * so the toggles compare it with 0.9. For YouTube songs, music is paused or unpaused only once the
 * video has started.
 */
using System;
using Coherent.UI;
using Ionic.Zip;
using InControl;
using RechargeTween;
using ShieldSurfer_II.SS2Messenger.Messages;
using UnityEngine;
using AS2;
using AS2.API;
using AS2.RuntimeData;
using AS2.UserInterface;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;

public class PauseScreenManager : Menu {
	public TutorialPopups tutorialPopups;
	public RideStatsRecorder temporaryOnly;

	private ButtonItem[] list;

	private float pausedPositionForLinuxWorkaround = -1f;
	/// <summary>
	/// Set by the first VideoPlay message and never cleared; until then pausing and resuming leave
	/// the music alone for YouTube songs.
	/// </summary>
	private bool videoHasStartedPlaying = false;
	/// <summary>
	/// Incremented by every PauseGame; ResumeGame resets it and restarts the song instead once it
	/// exceeds 22.
	/// </summary>
	private int timesPaused = 0;

	/// <summary>
	/// These listeners follow enable and disable, while the video listeners are registered in Start
	/// and removed in OnDestroy.
	/// </summary>
	void OnEnable()
	{
		Messenger.AddListener("SettingsClosed", OnSettingsClosed);
		Messenger<bool>.AddListener("SteamOverlay", OnSteamOverlay);
		Messenger.AddListener("VRSystemButtonPressed", OnVRSystemButtonPressed);
		Messenger.AddListener("AudioStreamPaused", OnAudioStreamPaused);
	}

	void OnDisable()
	{
		Messenger.RemoveListener("SettingsClosed", OnSettingsClosed);
		Messenger<bool>.RemoveListener("SteamOverlay", OnSteamOverlay);
		Messenger.RemoveListener("VRSystemButtonPressed", OnVRSystemButtonPressed);
		Messenger.RemoveListener("AudioStreamPaused", OnAudioStreamPaused);
	}

	private void OnVideoPaused()
	{
		TogglePauseOn();
	}

	private void OnAudioStreamPaused()
	{
		TogglePauseOn();
	}

	/// <summary>
	/// If play arrives while paused after gameplay has started, the menu closes and the game
	/// resumes; the cursor is locked only on the first play message, outside visualizer modes.
	/// </summary>
	private void OnVideoPlay()
	{
		Discord.DiscordController.showPlaying();
		bool oldVal = videoHasStartedPlaying;
		videoHasStartedPlaying = true;
		if (Time.timeScale < 0.5f && Game.Instance.gameplayStarted){
			onBack();
		}
		if(!oldVal){
			if(Application.isEditor)
				Debug.Log("cursor locked by OnVideoPlay");
			if(!ModeSelect.selectedModeScript.relativePath.Contains("visualizer"))
				Screen.lockCursor = true;
		}
	}
	

	private void OnInputFocus(bool hasFocus)
	{
		Debug.Log("Received OnInputFocus steamvr event");
		if (!hasFocus)
		{
			Debug.Log("pausing");
			TogglePauseOn();
		}
	}


	private void OnSteamOverlay(bool isOverlayActive)
	{
		if (isOverlayActive)
		{
			TogglePauseOn();
		}
	}

	private void OnVRSystemButtonPressed()
	{
		TogglePauseOn();
	}

	public void FromVRMenu_Resume()
	{
		ResumeGame();
	}


	public void FromVRMenu_Restart()
	{
		Restart();
	}

	public void FromVRMenu_EndSong()
	{
		// If in middle of song, endsong takes you back to the song list
		// If not in the middle of the song, endsong resumes the song, which seems
		// kind of odd.
		if (Game.Instance.gameIsRunning && Game.Instance.gameplayStarted && SongSync.Playhead.songPos > 0)
		{
			// Sets the hub state so that, after the scene change, the hub opens on the song
			// selector.
			VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.songs;
			HubManager.changeHubToSongsSelectorOnLevelLoad = true;
			EndSong();
		}
		else
		{
			ResumeGame();
		}
	}

	public override void Start()
	{
		Discord.DiscordController.showLoadingSong();
		base.Start();
		// The second strings match this class's methods onBack, OpenOptions, Restart and EndSong,
		// so Resume both closes the menu and resumes.
		ButtonItem[] list = new ButtonItem[]
		{
			new ButtonItem("Resume", "onBack"),
			new ButtonItem("Options", "OpenOptions"),
			new ButtonItem("Restart", "Restart"),
			new ButtonItem("End Song", "EndSong")
		};
		Item[] items = list;

		setContents(items, 15, 0f);

		Messenger.AddListener("VideoPaused", OnVideoPaused);
		Messenger.AddListener("VideoPlay", OnVideoPlay);

		deactivate();
	}

	void OnDestroy()
	{
		Messenger.RemoveListener("VideoPaused", OnVideoPaused);
		Messenger.RemoveListener("VideoPlay", OnVideoPlay);
	}

	/// <summary>
	/// After the settings popup closes, moves gamepad hover to the compass under the first menu
	/// item, if there is one.
	/// </summary>
	private void OnSettingsClosed()
	{
		if (contents != null && contents.Count > 0) {
			UIGamepadCompass gamepadCompass = contents[0].GetComponentInChildren<UIGamepadCompass>();
			if(gamepadCompass != null){
				//Close down the compass.
				UIGamepadManager.instance.HoverFocusTo(gamepadCompass.gameObject, false);
			}
		}
	}

	private void ToTitle()
	{
		Application.LoadLevel("TitleScreen");
	}

	private void ShowAchievements()
	{
		AchievementManager.Instance.ShowAchievementGuide();
	}

	private void EndSong()
	{
		Music.Instance.Stop();
		Messenger.Broadcast("EndCleanup");
		AS2.Globals.PlaylistGo = false;
		NavFrame.ChangeScene("Hub");
	}

	private void Restart()
	{
		Game.Instance.restart_skipLobby = true;
		Song song = Music.Instance.GetCurrentSong();
		float totalTime = song.DurationSeconds;
		float currTime = Music.Instance.GetPosition();

		string modeName = ((FileSystemInfo)ModeSelect.selectedModeScript.dir).Name;
		// Strips everything but ASCII letters and digits, so a mode folder named "Hard Mode!"
		// contributes "HardMode" to the retry key.
		string modeNameAlphaNumericOnly = new Regex("[^a-zA-Z0-9]").Replace(modeName, String.Empty);
		// Example: restarting a 200 s song at 40 s passes the 30 s threshold and counts a retry,
		// but at 25 s it does not; the first counted retry adds the key with 1 and later ones add
		// 1.
		if (currTime > totalTime * 0.15)
		{
			if (AS2.Globals.SongRetries.ContainsKey(song.GetIdentifier() + modeNameAlphaNumericOnly))
				AS2.Globals.SongRetries[song.GetIdentifier() + modeNameAlphaNumericOnly] += 1;
			else
				AS2.Globals.SongRetries.Add(song.GetIdentifier() + modeNameAlphaNumericOnly, 1);
		}
		Messenger.Broadcast("EndCleanup");
		NavFrame.ChangeScene("RestartGameplay");
	}

	private void OpenOptions()
	{
		Settings.extendedSettings = false;
		UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("SettingsPopup"));

	}
	public void nothing() {

	}

	//Pause/Resume functions
	private void PauseGame()
	{
		// Each call counts toward the pause limit; time is always frozen, but music is left alone
		// for a YouTube song whose video has not started.
		Discord.DiscordController.showPaused();
		timesPaused++;
		Screen.lockCursor = false;
		if(Application.isEditor)
			Debug.Log("cursor unlocked by PauseGame");
		Debug.Log("*Pause* called on PauseScreenManager");

		if(tutorialPopups != null){
			tutorialPopups.ShowHint(true);
		}

		Game.Instance.KillControllerVibrations();
		Messenger.Broadcast("PausingGame", MessengerMode.DONT_REQUIRE_LISTENER);
		if(!CoherentYoutubeHandler.currentSongIsYoutube || videoHasStartedPlaying){
			Music.Instance.Pause(true);
		}
		// Near zero rather than zero; the toggles treat any scale under 0.9 as paused.
		Time.timeScale = 0.000000001f;
		
		if(contents != null && contents.Count > 0){
			UIGamepadManager.instance.HoverFocusTo(contents[0], false);
		}

		if(GarbageCollectorMonitor.allowManualGarbageCollection)
			System.GC.Collect();
	}

	public void ResumeGame()
	{
		Discord.DiscordController.showPlaying();
		int maxPauseLimit = 22;
		
		// Example: the resume after the 23rd pause calls Restart instead of resuming and sets the
		// count back to zero.
		if(timesPaused > maxPauseLimit){
			timesPaused = 0;
			Restart();
			return;
		}

		// Before a YouTube song's video starts, the cursor stays free; OnVideoPlay locks it on
		// first play.
		if(CoherentYoutubeHandler.currentSongIsYoutube && !videoHasStartedPlaying){
			Screen.lockCursor = false;
			if(Application.isEditor)
				Debug.Log("cursor unlocked by ResumeGame because video hasn't started");
		}else{
			if(!ModeSelect.selectedModeScript.relativePath.Contains("visualizer"))
				Screen.lockCursor = true;
			if(Application.isEditor)
				Debug.Log("cursor locked by ResumeGame");
		}
		Debug.Log("*Resume* called on PauseScreenManager");

		Messenger.Broadcast("ResumingGame", MessengerMode.DONT_REQUIRE_LISTENER);
		if(tutorialPopups != null){
			tutorialPopups.ShowHint(false);
		}
		Time.timeScale = 1f;
		if(!CoherentYoutubeHandler.currentSongIsYoutube || videoHasStartedPlaying){
			Music.Instance.Pause(false);
		}

		UIGamepadManager.instance.ClearHoverFocus();
	}

	public void TogglePauseOn()//Can only pause if Time.timeScale > 0.9
	{
		if (Time.timeScale > 0.9)//get the current time scale, if it is already paused, dont toggle.
		{
			Debug.Log("TogglePauseOn");
			activate();
			PauseGame();
		}
	}

	/// <summary>
	/// Closing always resumes, so the Resume button, the Escape toggle and video play share this
	/// path.
	/// </summary>
	public override void onBack()
	{
		Debug.Log("onBack");
		deactivate();
		ResumeGame();
	}

	/// <summary>
	/// Does nothing while a settings dialog is open; otherwise resumes when the time scale is below
	/// 0.9 and pauses when it is not. Uses new to hide the base member of the same name.
	/// </summary>
	public new void TogglePauseMenu(){
		if(!Settings.dialogOpen){
			Debug.Log("TogglePauseMenu");
			if(Time.timeScale < 0.9){
				onBack();//Case where it is already paused
			}else{
				TogglePauseOn();//Case where it is playing
			}
		}
	}


	public void startHelpOptions()
	{
		startOtherMenu("HelpOptionsMenu", 4);
	}

}
