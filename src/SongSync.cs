using UnityEngine;

// converts song time, in seconds, into rolling position in terms of highway units (eg ring index)

public static class SongSync {

	public class HighwayPosition {
		public float songPos = -5;
		public float ringPos = 0;
		public int iCurrentRing = 0;
		public int iNextRing = 0;
		public float fRingLerp = 0.0f;

		// Use this only if you don't care about clipping
		public void InitUnsafe(float newRingPos)
		{
			ringPos = newRingPos;
			iCurrentRing = (int)ringPos;
			iNextRing = iCurrentRing + 1;
			fRingLerp = ringPos - iCurrentRing;
		}

		// use this when setting values that are not known
		// to be legal, in advance
		public void Init(float newRingPos)
		{
			InitUnsafe(newRingPos);

			if (iCurrentRing > Highway.Instance.rings.Length-2) { 
				iCurrentRing = Highway.Instance.rings.Length-2;
				iNextRing = iCurrentRing + 1;
				fRingLerp = 1;
				ringPos = iCurrentRing + fRingLerp;
			}
			else if (iCurrentRing < 0) { 
				iCurrentRing = 0;
				iNextRing = iCurrentRing + 1;
				fRingLerp = 0;
				ringPos = iCurrentRing + fRingLerp;
			}
		}
	}
	static HighwayPosition playhead = new HighwayPosition();
	static int playhead_UpdateFrame= -1;
	static int prevCurrentRing = 0;
	static float prevSongPos = 0;
	static bool musicHasStarted = false;
	static float expectedSongDuration = 9999.0f;
	static float prevFrameTime;
	public static float ? SkinPlayDelay = null;


	public static HighwayPosition Playhead
	{
		get 
		{
			// cache it so that it's only computed once per frame , no matter how many
			if (playhead_UpdateFrame == Time.frameCount) { return playhead; }
			playhead_UpdateFrame = Time.frameCount;
			prevSongPos = playhead.songPos;

			float dt = Time.realtimeSinceStartup - SongSync.prevFrameTime;
			if(UnityEngine.Time.deltaTime < 1e-08f) {
				dt = Time.deltaTime;
			} else if(dt > 1.0f) {
				dt = Time.deltaTime;
			}


			float fadeInTime = PlayerPrefs.GetFloat("Fade-In Time", -1.0f);

			if (!Game.Instance.gameplayStarted || LobbyUI.inLobby) {
				if(SkinPlayDelay != null) {
					playhead.songPos = ((float)SkinPlayDelay) * -1;
				} else {
					playhead.songPos = PlayerPrefs.GetFloat("Initial Position", 5) * -1;
				}

				playhead.ringPos = 0;
				playhead.iCurrentRing = 0;

			} else if (playhead.songPos < 0 && !musicHasStarted) {
				
				playhead.songPos += dt;
				if (playhead.songPos >= 0) {
					// update the duration at the beginning of the song, because
					// it possibly got set by the music library async and wasn't
					// set in time for the start of the first song
					Song currsong = Music.Instance.GetCurrentSong();
					expectedSongDuration = currsong.DurationSeconds;
					if(CoherentYoutubeHandler.currentSongIsYoutube) {
						Messenger.Broadcast("BeginYoutubeSongPlayback", MessengerMode.DONT_REQUIRE_LISTENER);
					} else {
						if (fadeInTime < 0f)
							Music.Instance.Play2(currsong, -1f);
						else
							Music.Instance.Play2(currsong, 0f);
						Discord.DiscordController.showPlaying();
					}
					Debug.Log("PLAYPLAYPLAYPLAY");
					if (AS2.Globals.NavBottomBar == null) {
						AS2.Globals.NavBottomBar = GameObject.Find("BottomBar");
					}
					AS2.Globals.NavBottomBar.transform.localPosition = new Vector3(AS2.Globals.NavBottomBar.transform.localPosition.x, 0f);
					Debug.Log("song duration:"+expectedSongDuration.ToString());
					musicHasStarted = true;
					Messenger.Broadcast("SongStartedPlaying", MessengerMode.DONT_REQUIRE_LISTENER);
				}
			} else if(playhead.songPos > expectedSongDuration - 1f) {
				playhead.songPos += dt;
			} else {
				// initial estimation of playpos
				playhead.songPos = 0.1f + Music.Instance.GetPosition();
			}

			if (musicHasStarted && playhead.songPos <= fadeInTime + 0.25f && fadeInTime > 0f)
			{
				var volMul = playhead.songPos > fadeInTime ? fadeInTime : playhead.songPos;
				Music.Instance.SetVolume(PlayerPrefs.GetFloat("Music Volume", 1f) * (volMul / fadeInTime));
			}
			else if (musicHasStarted && playhead.songPos <= 0.1f && fadeInTime <= 0f)
                    Music.Instance.SetVolume(PlayerPrefs.GetFloat("Music Volume", 1f));
			
			// update vars if songPos has been changed
			if (playhead.songPos != prevSongPos) {
				// skipping backwards, reset search from beginning
				if (prevSongPos > playhead.songPos) {
					prevCurrentRing = 0;
					Debug.LogWarning("looking for song position all the way from the beginning");
				}

				int currentRing = prevCurrentRing;
				TrackServer.Node[] rings = Highway.Instance.rings;
				// just in case this function is called before highway initalizes
				if (rings == null) { 
					Debug.LogWarning("SongSync: Highway.rings used before it was initialized");
					return playhead;
				}
				int lastRingIndex = rings.Length-1;

				playhead.iCurrentRing = 0;
				for (; currentRing < lastRingIndex && playhead.songPos > rings[currentRing].seconds; currentRing++) {
					playhead.iCurrentRing = currentRing;	
				}
				playhead.iNextRing = Mathf.Min(playhead.iCurrentRing+1, rings.Length-1);

				float currRingPos = rings[playhead.iCurrentRing].seconds;
				float nextRingPos = rings[playhead.iNextRing].seconds;
				
				float deltaRingPos = nextRingPos - currRingPos;
				if (deltaRingPos <= 0) {
					playhead.fRingLerp = 0;
				} else {
					playhead.fRingLerp = (playhead.songPos - currRingPos) / deltaRingPos;
				}
				playhead.fRingLerp  = Mathf.Max(0, playhead.fRingLerp);

				playhead.ringPos = playhead.iCurrentRing + playhead.fRingLerp;

				prevCurrentRing = playhead.iCurrentRing;


				// ring index based way to detect end of song
				if (playhead.iCurrentRing >= rings.Length-5 && Game.Instance.gameIsRunning && musicHasStarted) {
					Logger.Log("SongEnded on ring check");
					Logger.Log("playhead.iCurrentRing: " + playhead.iCurrentRing);
					Logger.Log("rings.Length: " + rings.Length);
					SongEnded();
				}
			}

			// setting vars for the next update
			SongSync.prevFrameTime = Time.realtimeSinceStartup;

			return playhead;
		}
	}


	public static void Reset() {
		Logger.Log("SongSync Reset called");
		playhead_UpdateFrame = -1;
		prevCurrentRing = 0;
		playhead.songPos = -5;
		prevSongPos = -5;
		playhead.iCurrentRing = 0;
		musicHasStarted = false;
		expectedSongDuration = 9999.0f;
	}
	
	static void SongEnded() {
		Reset();

		Debug.Log("sending SongEnded message");
		Messenger.Broadcast("SongEnded");
	}


}
