// Ghosts (GhostRecorder -> GhostBank -> GhostScoreDisplay), ride stats and training (TutorialPopups), in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class TutorialGhostTests : IDisposable
{
	readonly bool youtube = CoherentYoutubeHandler.currentSongIsYoutube, blockRPC = Game.Instance.settings.blockRPC;
	readonly bool skipTutorial = Game.Instance.skipTutorial, trainingDone = Game.Instance.settings.basicTrainingDone;
	readonly int trainingLevel = Game.Instance.settings.trainingLevel;
	readonly Game.Leagues league = Game.Instance.GetLeague();

	public void Dispose()
	{
		SongSync.SkinPlayDelay = null;
		CoherentYoutubeHandler.currentSongIsYoutube = youtube;
		Game.Instance.settings.blockRPC = blockRPC;
		Game.Instance.skipTutorial = skipTutorial;
		Game.Instance.settings.basicTrainingDone = trainingDone;
		Game.Instance.settings.trainingLevel = trainingLevel;
		Game.Instance.SetLeague(league);
		TutorialPopups.useTutorial = false;
		LobbyUI.inLobby = true;
		Game.Instance.gameplayStarted = Game.Instance.gameIsRunning = false;
		Music.Instance.Stop();
		EngineLoop.Reset();
	}

	// An engine in a fresh folder with a 20 s track built as Game.LaunchGame builds it.
	static void NewTrack()
	{
		string dir = PlayerRun.NewFolder();
		Directory.SetCurrentDirectory(dir);
		Application.SetBaseFolder(dir);
		EngineLoop.Reset();
		Game.Instance.BuildTrack(new Song("t.wav") { DurationSeconds = 20 }, Enumerable.Range(0, 860).Select(i => 1f + i % 11 * 0.1f).ToArray(), FlightPathCalculator.Instance);
	}

	// One ride of the current song as GameplayLauncher starts it (Game.LaunchGame, then Play in the lobby) until its ghost is
	// stored, with points between frames: 100 every 20 frames on the first ride, 70 every 30 on a ride that checks, each frame,
	// that the ghost shows `ghost`'s score at the ring reached. Gives player 1's score per ring passed.
	static List<int> Ride(SongLoader loader, ScoreManager score, TextMesh ghostText, List<int> ghost, string path)
	{
		var stored = GhostBank.Instance.GetGhost(path);
		Game.Instance.gameplayStarted = false;	// as GameplayLauncher.Awake
		Time.timeScale = 1f;	// as Game.Reset does when a ride's scene loads
		SongSync.Reset();	// as GameplayLauncher.Start
		loader.StartCoroutine(Game.Instance.LaunchGame());
		EngineLoop.Run(() => Game.Instance.gameplayStarted, 600);
		Assert.True(Game.Instance.gameplayStarted);
		LobbyUI.inLobby = false;
		var seen = new List<int>();
		for (int frame = 1; frame < 5000; frame++)
		{
			int before = (int)score.GetScore(1);
			EngineLoop.Frame();
			Thread.Sleep(5);
			if (GhostBank.Instance.GetGhost(path) != stored) return seen;
			while (seen.Count <= SongSync.Playhead.iCurrentRing) seen.Add(before);
			if (ghost != null) Assert.Equal("Ghost: " + ghost[Math.Min(seen.Count - 1, ghost.Count - 1)].ToString("#,0"), ghostText.text);
			if (frame % (ghost == null ? 20 : 30) == 0) Messenger<int, bool, double>.Broadcast("AddPoints", ghost == null ? 100 : 70, false, 0.2);
		}
		throw new Exception("the song did not end");
	}

	// Two rides of one 4 s song: the second shows the first one's score at every ring; the bank then holds the second ride.
	[Fact]
	public void GhostOfOneRideIsReplayedInTheNextRideOfTheSameSong()
	{
		string dir = PlayerRun.NewFolder();
		SongLoader loader = SongTests.NewLoader(dir);
		string wav = SongTests.WriteWav(Path.Combine(dir, "ghost.wav"), SongTests.Noise(4f, t => t % 1 < 0.1 ? 0.9 : 0.2));
		Music.Instance.SetCurrentSong(new Song(wav));
		Game.Instance.SetLeague(Game.Leagues.Casual);
		CoherentYoutubeHandler.currentSongIsYoutube = false;	// as SongLoader sets it for a song file
		Game.Instance.settings.blockRPC = true;	// no mode picked for Discord's presence
		SongSync.SkinPlayDelay = 0.2f;
		AS2.Globals.NavBottomBar = new GameObject("BottomBar");
		new GameObject("rider").AddComponent<AttachToHighway>();	// reads the playhead every frame, before the ride too
		var ride = new GameObject("ride");
		ScoreManager score = ride.AddComponent<ScoreManager>();
		GhostRecorder recorder = ride.AddComponent<GhostRecorder>();
		recorder.surfer = ride.AddComponent<Surfer>();
		recorder.surfer.enabled = false;
		recorder.scoreMangager = score;
		GhostScoreDisplay display = ride.AddComponent<GhostScoreDisplay>();
		display.scoreText = new GameObject("ghost").AddComponent<TextMesh>();
		// Game.OnSongEnded goes on to the hub's NavFrame, which this ride has not
		Messenger.RemoveListener("SongEnded", Game.Instance.OnSongEnded);
		try
		{
			List<int> first = Ride(loader, score, display.scoreText, null, wav);
			Messenger.Broadcast("EndCleanup");
			Assert.Equal(first.Last(), GhostBank.Instance.GetGhost(wav).Last().score);
			Assert.True(first.Distinct().Count() > 5);
			Assert.Equal("", display.scoreText.text);
			List<int> second = Ride(loader, score, display.scoreText, first, wav);
			Assert.True(second.Count > 100);
			Assert.Equal(second.Last(), GhostBank.Instance.GetGhost(wav).Last().score);
		}
		finally
		{
			Messenger.AddListener("SongEnded", Game.Instance.OnSongEnded);
		}
	}

	// A landed double flip is the best jump; the next, weaker jump starts new counts but leaves the best jump's alone.
	[Fact]
	public void BestJumpKeepsItsTrickCountsAfterTheNextJump()
	{
		NewTrack();
		Game.Instance.SetLeague(Game.Leagues.Casual);
		var go = new GameObject("stats");
		RideStatsRecorder stats = go.AddComponent<RideStatsRecorder>();
		stats.blockStash = go.AddComponent<BlockStash>();
		EngineLoop.Frame();
		Messenger.Broadcast("GameplayStart");
		Messenger<float>.Broadcast("PlayerJumped", 3f);
		for (int i = 0; i < 2; i++) { Messenger<int>.Broadcast("TrickStarted", 1); Messenger<int, int>.Broadcast("TrickDone", 1, 300); }
		Messenger<int, int>.Broadcast("PlayerLandedWithPoints", 600, 600);
		Messenger<float>.Broadcast("PlayerJumped", 1f);
		Messenger<int>.Broadcast("TrickStarted", 2);
		Messenger<int, int>.Broadcast("PlayerLandedWithPoints", 0, 1000);
		Assert.Equal(600, ScorecardFinal.bestExecutedJump.points);
		Assert.Equal(new[] { 2, 0, 0, 0 }, ScorecardFinal.bestExecutedJump.trickCompletedCounts);
		Assert.Equal(new[] { 2, 0, 0, 0 }, ScorecardFinal.bestExecutedJump.trickAttemptedCounts);
	}

	static TutorialPopups Tutorial()
	{
		var root = new GameObject("Tutorial");
		TutorialPopups tp = root.AddComponent<TutorialPopups>();
		GameObject G(string name, bool renderer = false)
		{
			var go = new GameObject(name);
			go.transform.parent = root.transform;
			if (renderer) go.AddComponent<MeshRenderer>();
			return go;
		}
		tp.popup = G("popup"); tp.popupBig = G("popupBig"); tp.popup_YesButton = G("yes"); tp.popup_NoButton = G("no");
		tp.minimapPointer = G("minimap"); tp.wakeL_Pointer = G("wakeL"); tp.wakeR_Pointer = G("wakeR"); tp.multiplierDisplayTrack = G("multTrack");
		tp.multiplierDisplay = G("mult", true); tp.howToJumpImage = G("howTo", true);
		tp.missionText = G("mission").AddComponent<SpriteText>();
		tp.trickHUD = G("trickHUD").AddComponent<TrickHUD_Manager>(); tp.trickHUD.enabled = false;
		tp.trafficManager = G("traffic").AddComponent<TrafficManager>(); tp.trafficManager.enabled = false;
		tp.chainspans = G("chainspans").AddComponent<Chainspans>(); tp.chainspans.enabled = false;
		new GameObject("gamepad").AddComponent<UIGamepadManager>();
		return tp;
	}

	static void Jump(int flips)
	{
		Messenger<float>.Broadcast("PlayerJumped", 3f);
		for (int i = 0; i < flips; i++) { Messenger<int>.Broadcast("TrickStarted", 1); Messenger<int, int>.Broadcast("TrickDone", 1, 300); }
		Messenger<int, float>.Broadcast("PlayerLandedFromDistanceTime", 40, 3f);
	}

	// From the player: a new player's first ride starts the training with its first popup.
	[Fact]
	public void NewPlayersFirstRideShowsTheTraining()
	{
		string dir = PlayerRun.NewFolder(), song = SongTests.WriteWav(Path.Combine(dir, "s.wav"), SongTests.Noise(8f, t => t % 0.5 < 0.05 ? 0.8 : 0.2));
		string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", "http://127.0.0.1:9", "--song", song, "--launch", "--seconds", "16", "--screen", "15");
		Assert.Contains("  PopupText: Watch how the water is shaped by the music.\n", output.Substring(output.IndexOf("Player: screen at")));
	}

	// A new player's ride starts training at level 0. After its popups, 3 s jumps without a trick meet the jump challenges
	// but not the flip challenge, so the level stays; one landed flip moves it on to level 1.
	[Fact]
	public void TrainingLevelMovesOnWhenItsChallengeIsMet()
	{
		NewTrack();
		Game g = Game.Instance;
		g.skipTutorial = g.settings.basicTrainingDone = false;
		g.settings.trainingLevel = 0;
		Time.timeScale = 1f;
		Tutorial();
		Assert.True(TutorialPopups.useTutorial);
		g.gameplayStarted = true;
		for (int s = 0; s < 64; s += 4)
		{
			EngineLoop.Run(null, 240);
			Jump(0);
		}
		Assert.Equal(0, g.settings.trainingLevel);
		Jump(1);
		EngineLoop.Run(() => g.settings.trainingLevel == 1, 600);
		Assert.Equal(1, g.settings.trainingLevel);
	}
}
