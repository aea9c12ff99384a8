/*
 * Moves play from the lobby into a ride. Awake clears the gameplay flags and applies defaults if
 * no song is set, and Start resets SongSync and runs LateLateLauncher. That coroutine waits for
 * loading, sets up the song and achievement fields, runs Game.LaunchGame, and holds time nearly
 * still until the lobby closes. Game is reset on each scene load while this component is enabled.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameplayLauncher : MonoBehaviour {
	
	public Camera[] gameplayUICams;
	float launchTime = 0f;
	bool isBlank = false;

	void Awake(){
		launchTime = Time.realtimeSinceStartup;
		Game.Instance.gameplayStarted = false;
		Game.Instance.highwayBuilt = false;
		// With no song chosen, the mode script, skin and character fall back to fixed defaults.
		// The skin path is then replaced with the editor data's skin script.
		if(Music.Instance.GetCurrentSong() == null){
			ModeSelect.SetModeScript("wakeboard grid", true);
			RingDesignManager.SetSkinPath("neon", true);
			RingDesignManager.selectedSkinRelativePath = GameplayLaunchedFromEditor_Data.skinScript;
			CharacterManager.Instance.SetCharacter();
		}
	}

	void OnEnable(){
		UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading;
	}
	void OnDisable(){
		UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;
	}

	void Start(){
		SongSync.Reset();
		StartCoroutine(LateLateLauncher());
	}
	void OnLevelFinishedLoading(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode){
		Game.Instance.Reset();
	}
	System.Collections.IEnumerator LateLateLauncher(){
		Debug.Log("latelateLauncher start time:" + Time.realtimeSinceStartup);
		Debug.Log("latelateLauncher start frame:" + Time.frameCount);
		Screen.lockCursor = false;
		bool waitForSongloadIfBusy = true;
		if(waitForSongloadIfBusy){
			// Always taken, because the flag is set just above. It lets one frame pass before
			// SongLoader.busy is first read.
			yield return 0;
		}
		while(SongLoader.busy){
			yield return new WaitForEndOfFrame();
		}
		GameSocket.Instance.inLobby = true;
		// Raised here. The wait after LaunchGame ends only once it is false again.
		LobbyUI.inLobby = true;
		while(LobbyUI.loading){
			yield return new WaitForEndOfFrame();
		}
		Song curSong = Music.Instance.GetCurrentSong();
		
		// Editor-only fallback: skips the tutorial, loads a fallback song, applies the editor
		// league and mode with the Kaleid visualizer, and primes leaderboard data for that song.
		if(curSong == null && Application.isEditor){
			Game.Instance.skipTutorial = true;
			Game.Instance.settings.basicTrainingDone = true;
			Music.Instance.SetCurrentSong(GameplayLaunchedFromEditor_Data.GetSong(),false);
			Game.Instance.SetLeague(GameplayLaunchedFromEditor_Data.league);
			Game.Instance.SetMode(GameplayLaunchedFromEditor_Data.mode);
			Game.Instance.SetVisualizermode(Game.VisualizerModes.Kaleid);
			curSong = Music.Instance.GetCurrentSong();
			LeaderboardData.instance.setSong(curSong.Path,curSong.artist.Name,curSong.Name, (int)curSong.durationMilliseconds);
			LeaderboardData.instance.getNmEntries(0);
			GameSocket.Instance.OnStartedLoadingSong();
		}
		// In the free version, the ride is kept only if its path matches the first
		// songofthedayhistory entry. Otherwise the Hub scene is requested.
		if(SteamUserFriends.GameVersion == SteamUserFriends.GameVersions.free){
			Song curSong2 = Music.Instance.GetCurrentSong();
			Song sotdSong = new Song();
			List<SocialContent.SocialboardEntry> socialEntries = SocialContent.instance.socialBoards["songofthedayhistory"];
			if(socialEntries != null && socialEntries.Count > 0){
				sotdSong = socialEntries[0].song;
			}
			if(curSong2.Path != sotdSong.Path){
				Application.LoadLevel("Hub");
			}
		}
		SteamAchievements.currentSongIsSOTD = false;
		SteamAchievements.currentSongNameHash = null;
		if(Radio.radioSongs != null && Radio.radioSongs.Count > 0 && curSong.Link == Radio.radioSongs[0].Link){
			SteamAchievements.currentSongIsSOTD = true;
		}
		SteamAchievements.currentSongNameHash = ASDatabase.GetImageHash(System.Text.Encoding.UTF8.GetBytes(curSong.Name));
		SteamAchievements.currentSongSeconds = curSong.DurationSeconds;
		// A duration of one second or less is rebuilt from milliseconds; for example, 0 with
		// 215000 ms gives 215 s.
		if(SteamAchievements.currentSongSeconds <= 1){
			SteamAchievements.currentSongSeconds = (float) curSong.durationMilliseconds / 1000f;
		}
		SteamAchievements.currentGameMode = SteamAchievements.GameModes.other;
		// Matched on the lowercased folder name of the current mode. Five folders share puzzle,
		// and any unlisted name stays other.
		switch(ModeSelect.GetCurrentMode().dir.Name.ToLower()){
			case "audiosprint":
				SteamAchievements.currentGameMode = SteamAchievements.GameModes.audiosprint;
				break;
			case "mono":
				SteamAchievements.currentGameMode = SteamAchievements.GameModes.mono;
				break;			
			case "ninja":
				SteamAchievements.currentGameMode = SteamAchievements.GameModes.ninja;
				break;
			case "pusher":
			case "eraser":
			case "vegas":
			case "pointman":
			case "casual puzzle":
				SteamAchievements.currentGameMode = SteamAchievements.GameModes.puzzle;
				break;
		}
		if(curSong != null){
			ASDatabase.instance.GetCachedArt(curSong.localDatabaseImageHash, false);
			ASDatabase.instance.RecordRideSettings(curSong,ModeSelect.selectedModeScript,RingDesignManager.selectedSkinRelativePath);
		}
		Debug.Log("latelatelauncher starting Game.LaunchGame time:" + Time.realtimeSinceStartup);
		Debug.Log("latelatelauncher starting Game.LaunchGame frame:" + Time.frameCount);
		yield return StartCoroutine(Game.Instance.LaunchGame());
		if(waitForSongloadIfBusy){
			yield return new WaitForEndOfFrame();
		}
		Messenger.Broadcast("GameplayStart_LateOne",MessengerMode.DONT_REQUIRE_LISTENER);
		Time.timeScale = .000000001f;
		//while too late to load leaderboards and such, but too soon to start game
		if(!isBlank){
			while(LobbyUI.inLobby){
				yield return new WaitForEndOfFrame();
			}
		}
		Time.timeScale = 1f;
		Messenger.Broadcast("LobbyClose",MessengerMode.DONT_REQUIRE_LISTENER);
		// The cursor stays free for a YouTube song unless the AutoPlay Youtube pref is at least 1.
		// Otherwise it is locked, except in modes whose script path contains visualizer.
		if(CoherentYoutubeHandler.currentSongIsYoutube && PlayerPrefs.GetInt("AutoPlay Youtube") < 1){
			Screen.lockCursor = false;
		}
		else if(!ModeSelect.selectedModeScript.relativePath.Contains("visualizer")){
			Screen.lockCursor = true;
			
		}
		// Both flags are static, so the command line is scanned once per run and a +hidegameplayui
		// match, in any case, carries over to later rides.
		if(!hasCheckedCommandLine){
			string[] args = System.Environment.GetCommandLineArgs();
			foreach(string arg in args){
				if(arg.ToLower() == "+hidegameplayui"){
					hideGameplayUI = true;
				}
			}
			hasCheckedCommandLine = true;
		}
		if(hideGameplayUI){
			if(gameplayUICams != null){
				for(int i = 0; i < gameplayUICams.Length; i++){
					gameplayUICams[i].gameObject.SetActive(false);
				}
			}
			for (int i = 0; i < Camera.allCameras.Length; i++) {
				if(Camera.allCameras[i].gameObject.name == "VectorCam"){
					Camera.allCameras[i].gameObject.SetActive(false);
				}
			}
		}
	}
	static bool hasCheckedCommandLine = false;
	public static bool hideGameplayUI = false;
}
