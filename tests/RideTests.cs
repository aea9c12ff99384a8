// The ride: the player's launch to the song's end and the final score; in-process, the gameplay scene of the player's
// table with its surfer, traffic and scoring.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class RideTests : IDisposable
{
	readonly bool youtube = CoherentYoutubeHandler.currentSongIsYoutube, blockRPC = Game.Instance.settings.blockRPC;
	readonly ModeSelect.Mode mode = ModeSelect.selectedModeScript;
	readonly string skin = RingDesignManager.selectedSkinRelativePath;
	readonly bool trainingDone = Game.Instance.settings.basicTrainingDone;

	public void Dispose()
	{
		SongSync.SkinPlayDelay = null;
		ModeSelect.selectedModeScript = mode;
		RingDesignManager.selectedSkinRelativePath = skin;
		CoherentYoutubeHandler.currentSongIsYoutube = youtube;
		Game.Instance.settings.blockRPC = blockRPC;
		Game.Instance.settings.basicTrainingDone = trainingDone;
		LobbyUI.inLobby = true;
		Game.Instance.gameplayStarted = Game.Instance.gameIsRunning = false;
		Time.timeScale = 1f;
		Music.Instance.Stop();
		EngineLoop.Reset();
		LuaMods.instance = null;
	}

	// calm for 3 s, so the track climbs, then loud with a beat every 0.25 s, so it drops away: a long jump at 3 s
	static string Song(string dir, float seconds)
	{
		return SongTests.WriteWav(Path.Combine(dir, "ride.wav"), SongTests.Noise(seconds, t => t < 3 ? 0.05 : t % 0.25 < 0.03 ? 0.9 : 0.3));
	}

	[Fact]
	public void PlayerRidesAShortSongToItsEndAndPrintsTheFinalScore()
	{
		string dir = PlayerRun.TrainedFolder();
		string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", "http://127.0.0.1:9", "--song", Song(dir, 7), "--launch", "--seconds", "25");
		string[] steps = { "Loading scene GameplayTricky", "Ride built: ", "Player: pressing SoloButton", "PLAYPLAYPLAYPLAY", "sending SongEnded message", "Final score: ", "going to Hub from Game.cs", "Loading scene Hub" };
		int at = 0;
		foreach (string step in steps)
		{
			at = output.IndexOf(step, at, StringComparison.Ordinal);
			Assert.True(at >= 0, step + " missing");
		}
		// the surfer stays in the middle lane: the blocks there are hit, those in the side lanes missed
		int blocks = int.Parse(Regex.Match(output, @"Ride built: \d+ rings, (\d+) blocks").Groups[1].Value);
		Match final = Regex.Match(output, @"Final score: (\d+) \(raw \d+, (\d+) colour blocks and (\d+) greys hit\)");
		int hit = int.Parse(final.Groups[2].Value) + int.Parse(final.Groups[3].Value);
		Assert.True(hit > 0 && hit < blocks, final.Value + " of " + blocks + " blocks");
		Assert.Contains("$#$ setting score " + final.Groups[1].Value + " for song", output);
		Assert.Equal(1, File.ReadAllBytes(Path.Combine(dir, "persistent", "user", "settings.bin"))[31]);	// finishedFirstPlay, set by the launch
		Assert.DoesNotContain("\nException:", output);
	}

	// The gameplay scene from the player's table, launched as GameplayLauncher launches it (Game.LaunchGame, then the
	// lobby's play button), on a song of the given length; runs until `done`.
	static void Ride(float seconds, Func<bool> done)
	{
		string dir = PlayerRun.NewFolder();
		SongLoader loader = SongTests.NewLoader(dir);
		UnityEngine.Object.DontDestroyOnLoad(loader.gameObject);
		string content = Path.Combine(AppContext.BaseDirectory, "content");
		foreach (string file in Directory.GetFiles(content, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(dir, Path.GetRelativePath(content, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target);
		}
		ModeSelect.SetModeScript("mono", false);
		RingDesignManager.SetSkinPath("skins/stadium", false);
		UnityEngine.Object.DontDestroyOnLoad(new GameObject("BottomBar"));
		UnityEngine.Object.DontDestroyOnLoad(new GameObject("GameSocket").AddComponent<GameSocket>());
		Music.Instance.SetCurrentSong(new Song(Song(dir, seconds)));
		CoherentYoutubeHandler.currentSongIsYoutube = false;	// as SongLoader sets it for a song file
		Game.Instance.settings.blockRPC = true;	// no mode picked for Discord's presence
		Game.Instance.settings.basicTrainingDone = true;	// no training hides the traffic
		SongSync.SkinPlayDelay = 0.2f;
		Scenes.Register();
		LuaMods.instance = ((GameObject)UnityEngine.Object.Instantiate(Resources.Load("LuaMods"))).GetComponent<LuaMods>();	// as UIGamepadManager makes it
		UnityEngine.SceneManagement.SceneManager.LoadNow("GameplayTricky");
		UnityEngine.Object.DestroyImmediate(UnityEngine.Object.FindObjectOfType<GameplayLauncher>().gameObject);
		loader.StartCoroutine(Game.Instance.LaunchGame());
		Assert.True(SongTests.Until(() => Game.Instance.gameplayStarted));
		UIButton play = UnityEngine.Object.FindObjectsOfType<UIButton>().First(b => b.name == "SoloButton");
		play.OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP });
		Assert.True(SongTests.Until(done, seconds + 10));
	}

	// The first block of the ride is put under the surfer (middle lane, where it stays with no input), the second beside it.
	[Fact]
	public void BlockUnderTheSurferIsCollectedAndOneBesideItMissed()
	{
		var seen = new System.Collections.Generic.List<string>();
		Callback<TrafficGenerator.Block[]> onBuilt = blocks =>
		{
			blocks[0].iLane = 0;
			blocks[0].strafe = Game.Instance.GetStrafeFromLane(0);
			blocks[1].iLane = 1;
			blocks[1].strafe = Game.Instance.GetStrafeFromLane(1);
		};
		Callback<int, int, Vector3> onCollected = (type, lane, pos) => seen.Add("collected " + lane);
		Callback<int, int, Vector3> onMissed = (type, lane, pos) => seen.Add("missed " + lane);
		Messenger<TrafficGenerator.Block[]>.AddListener("TrafficBuilt", onBuilt);
		Messenger<int, int, Vector3>.AddListener("TrafficCollected", onCollected);
		Messenger<int, int, Vector3>.AddListener("TrafficMissed", onMissed);
		try
		{
			Ride(7, () => seen.Count >= 2);
			Assert.Equal(new[] { "collected 0", "missed 1" }, seen.Take(2));
			Assert.Equal(1, ScorecardFinal.colorsHit + ScorecardFinal.greysHit);
		}
		finally
		{
			Messenger<TrafficGenerator.Block[]>.RemoveListener("TrafficBuilt", onBuilt);
			Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", onCollected);
			Messenger<int, int, Vector3>.RemoveListener("TrafficMissed", onMissed);
		}
	}

	// Keys through the game's keyboard profile: RightArrow held until the surfer is in the right lane collects the first
	// block, put there; then Space held while steering across the wake jumps, and trick 1, held at the takeoff, is done.
	[Fact]
	public void KeysSteerIntoTheRightLaneAndJumpWithATrick()
	{
		var collected = new System.Collections.Generic.List<int>();
		bool landed = false;
		Callback<TrafficGenerator.Block[]> onBuilt = blocks => blocks[0].strafe = Game.Instance.GetStrafeFromLane(blocks[0].iLane = 1);
		Callback<int, int, Vector3> onCollected = (type, lane, pos) => collected.Add(lane);
		Callback onLanded = () => landed = true;
		Messenger<TrafficGenerator.Block[]>.AddListener("TrafficBuilt", onBuilt);
		Messenger<int, int, Vector3>.AddListener("TrafficCollected", onCollected);
		Messenger.AddListener("PlayerLanded", onLanded);
		try
		{
			Ride(9, () =>
			{
				if (!UnityEngine.Object.FindObjectOfType<InControl.InControlManager>()) UnityEngine.Object.Instantiate(Resources.Load("InControlManager"));	// as UIGamepadManager makes it
				Surfer surfer = UnityEngine.Object.FindObjectOfType<Surfer>();
				if (!surfer) return false;
				Input.SetKey(KeyCode.Space, collected.Count > 0 && !surfer.isJumping);
				Input.SetKey(KeyCode.RightArrow, collected.Count == 0 ? surfer.strafe < 1.8f : !surfer.isJumping);	// a frame more to the lane (3)
				return landed;
			});
			Assert.Equal(1, collected[0]);
			Assert.Equal(1, ScorecardFinal.numJumps);
			Assert.Equal(1, ScorecardFinal.bestExecutedJump.trickCompletedCounts[0]);
		}
		finally
		{
			Input.SetKey(KeyCode.Space, false);
			Input.SetKey(KeyCode.RightArrow, false);
			Messenger<TrafficGenerator.Block[]>.RemoveListener("TrafficBuilt", onBuilt);
			Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", onCollected);
			Messenger.RemoveListener("PlayerLanded", onLanded);
		}
	}

	// A mode's "JumpNow" at the top of the climb, where the track drops away: 50 air points every 0.3 s after the first 1.1 s
	// in the air, on the score until the landing.
	[Fact]
	public void LongJumpScoresAirPoints()
	{
		ScoreManager score = null;
		int jumpRing = -1, points = 0;
		float airTime = 0f, atJump = -1f, atLanding = -1f;
		Callback<int, bool, double> onPoints = (p, bonus, seconds) => points += p;
		Callback<float> onJumped = t => { airTime = t; atJump = score.GetScore(1); };
		Callback onLanded = () => atLanding = score.GetScore(1);
		Messenger<int, bool, double>.AddListener("AddPoints", onPoints);
		Messenger<float>.AddListener("PlayerJumped", onJumped);
		Messenger.AddListener("PlayerLanded", onLanded);
		try
		{
			Ride(6, () =>
			{
				if (jumpRing < 0)
				{
					score = UnityEngine.Object.FindObjectOfType<ScoreManager>();
					TrackServer.Node[] rings = Highway.Instance.rings;
					jumpRing = Enumerable.Range(0, rings.Length).OrderByDescending(i => rings[i].jumpSeconds).First();
				}
				if (atJump < 0 && SongSync.Playhead.iCurrentRing >= jumpRing) Messenger.Broadcast("JumpNow");
				return atLanding >= 0;
			});
			Assert.True(airTime > 2f, "air time " + airTime);
			Assert.True(points >= 50 * 3, points + " air points");
			Assert.Equal(atJump + points, atLanding);
		}
		finally
		{
			Messenger<int, bool, double>.RemoveListener("AddPoints", onPoints);
			Messenger<float>.RemoveListener("PlayerJumped", onJumped);
			Messenger.RemoveListener("PlayerLanded", onLanded);
		}
	}
}
