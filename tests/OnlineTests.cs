// Scoreboards against the game-server stand-in (stubs/GameServer), started by the test on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Xunit;

// The game-server stand-in as a process on a free port; its log is what it printed (one line per request).
sealed class StandInServer : IDisposable
{
	readonly Process process;
	readonly List<string> lines = new List<string>();
	public readonly string Url;

	public StandInServer(params string[] args)
	{
		string tests = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(tests, "Tests.csproj"))) tests = Path.GetDirectoryName(tests.TrimEnd('/'));
		string dll = Path.Combine(tests, "..", "stubs", "GameServer", Path.GetRelativePath(tests, AppContext.BaseDirectory), "GameServer.dll");
		var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
		psi.ArgumentList.Add(dll);
		psi.ArgumentList.Add("0");
		foreach (string a in args) psi.ArgumentList.Add(a);
		process = Process.Start(psi);
		process.OutputDataReceived += (s, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); Monitor.PulseAll(lines); } };
		process.BeginOutputReadLine();
		lock (lines)
			if (lines.Count == 0) Monitor.Wait(lines, 30000);
		Assert.True(lines.Count > 0 && lines[0].StartsWith("listening on "), "server did not start");
		Url = lines[0].Substring("listening on ".Length);
	}

	public string Log { get { Thread.Sleep(200); lock (lines) return string.Join("\n", lines); } }

	public void Dispose()
	{
		if (!process.HasExited) process.Kill(true);
		process.WaitForExit(5000);
		process.Dispose();
	}
}

static class Net
{
	public static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	// A mono 16-bit PCM wav of the given length.
	public static void Wav(string path, float seconds)
	{
		int rate = 22050, n = (int)(rate * seconds);
		using (var w = new BinaryWriter(File.Create(path)))
		{
			w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
			w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
			w.Write("data".ToCharArray()); w.Write(n * 2);
			for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(i * 0.05) * 8000 * (i / 4000 % 2 == 0 ? 1 : 0.2)));
		}
	}

	// A fresh working folder with the engine reset, as for a new start of the game.
	public static string FreshGame()
	{
		string dir = PlayerRun.NewFolder();
		Directory.SetCurrentDirectory(dir);
		Application.SetBaseFolder(dir);
		EngineLoop.Reset();
		PlayerPrefs.Reload();
		return dir;
	}

	public static bool Until(Func<bool> done, double seconds = 20)
	{
		var clock = Stopwatch.StartNew();
		while (clock.Elapsed.TotalSeconds < seconds)
		{
			EngineLoop.Frame();
			if (done()) return true;
			Thread.Sleep(2);
		}
		return false;
	}
}

public class OnlineTests : IDisposable
{
	readonly string baseUrl = AS2.Globals.BaseUrl, liveCode = ModeSelect.liveCode;
	readonly ModeSelect.Mode mode = ModeSelect.selectedModeScript;

	public void Dispose()
	{
		AS2.Globals.BaseUrl = baseUrl;
		ModeSelect.liveCode = liveCode;
		ModeSelect.selectedModeScript = mode;
	}

	// Steam login against the server, the singletons UIGamepadManager makes for the boards, and a chosen song and mode.
	static Song OnlineGame(string url)
	{
		string dir = Net.FreshGame();
		AS2.Globals.BaseUrl = url;
		GameObject steam = new GameObject("SteamManager");
		steam.AddComponent<SteamManagerAS2>();
		steam.AddComponent<SteamUserFriends>();
		LeaderboardContents.instance = new GameObject("LeaderboardContents").AddComponent<LeaderboardContents>();
		LiveScoreboardRivals.instance = new GameObject("LiveScoreboardRivals").AddComponent<LiveScoreboardRivals>();
		LeaderboardData.instance = new LeaderboardData();
		Net.Until(() => SteamUserFriends.instance.hasCheckedIfLoggonOn, 5);
		Net.Until(() => false, 0.2);
		string path = Path.Combine(dir, "Ride Song.wav");
		Net.Wav(path, 4f);
		Song song = Music.Instance.GetSongWithMetaData(path);
		Music.Instance.SetCurrentSong(song);
		ModeSelect.selectedModeScript = new ModeSelect.Mode { dir = new DirectoryInfo(Path.Combine(dir, "mods", "Mono")) };
		ModeSelect.liveCode = "-- the ridden mode";
		LeaderboardData.instance.setSong(song.Path, song.artist.Name, song.Name, (int)song.durationMilliseconds, "Mono", ModeSelect.liveCode, 11, null, song.Link);
		return song;
	}

	// As Game.OnSongEnded sends a finished ride.
	static void SendRide(Song song, int score)
	{
		int parsed = LeaderboardContents.instance.numTimesParsedLeaderboards;
		LeaderboardData.instance.setScore(SteamUserFriends.instance.username, song.Name, song.artist.Name, score, 0, 1, (int)(song.DurationSeconds * 1000), 2,
			new byte[256], new float[] { 0f, score / 2f, score }, song.Link, null, song.pictureUrl);
		Assert.True(Net.Until(() => LeaderboardContents.instance.numTimesParsedLeaderboards > parsed), "no reply to the ride");
	}

	// The song's public board as a fresh start of the game fetches it (LeaderboardBoard asks getNmEntries, then each row).
	static List<LeaderboardBoard.LeaderboardEntry> FetchBoard()
	{
		UnityEngine.Object.Destroy(LeaderboardContents.instance.gameObject);
		LeaderboardContents.instance = new GameObject("LeaderboardContents").AddComponent<LeaderboardContents>();
		Assert.Equal(-1, LeaderboardData.instance.getNmEntries(0));
		Assert.True(Net.Until(() => LeaderboardContents.instance.numTimesParsedLeaderboards > 0), "no board fetched");
		var rows = new List<LeaderboardBoard.LeaderboardEntry>();
		for (int i = 0, n = LeaderboardData.instance.getNmEntries(0); i < n; i++) rows.Add(LeaderboardContents.instance.leaderboardGetEntry(i, 0));
		return rows;
	}

	[Fact]
	public void TwoRidesOfASongComeBackBestFirstOnItsBoard()
	{
		using (var server = new StandInServer())
		{
			Song song = OnlineGame(server.Url);
			Assert.NotEqual("", SteamUserFriends.instance.sessionToken);
			SendRide(song, 1200);
			SendRide(song, 3400);
			List<LeaderboardBoard.LeaderboardEntry> board = FetchBoard();
			Assert.Equal(new[] { 3400, 1200 }, board.ConvertAll(e => e.score));
			Assert.Equal(SteamUserFriends.instance.steamid, board[0].steamid);
			Assert.Equal(SteamUserFriends.instance.username, board[0].name);
			Assert.Equal(new[] { 0f, 1700f, 3400f }, board[0].scoreHistory);
			Assert.Contains("POST /as/airgame_rides20.php 200", server.Log);
		}
	}

	[Fact]
	public void WithTheServerDownARideAndAFetchEndInTheErrorPath()
	{
		var log = new List<string>();
		Action<string, string, LogType> hook = (line, trace, type) => { lock (log) log.Add(line); };
		Debug.LogWritten += hook;
		try
		{
			Song song = OnlineGame("http://127.0.0.1:" + Net.FreePort());
			SendRide(song, 5000);
			var clock = Stopwatch.StartNew();
			Assert.Empty(FetchBoard());
			Assert.True(clock.Elapsed.TotalSeconds < 10, "the fetch waited on the failed ride");
			Assert.Contains(log, l => l.Contains("WWW error:"));
			Assert.Contains(log, l => l.Contains("error parsing scores from xml"));
		}
		finally { Debug.LogWritten -= hook; }
	}

	// The login, then the picked song's board from the hub, go to the server named by +baseurl.
	[Fact]
	public void BaseUrlFlagSendsLoginAndTheSongsBoardFetchToTheServer()
	{
		using (var server = new StandInServer())
		{
			string dir = PlayerRun.NewFolder(), song = Path.Combine(dir, "Hub Tune.wav");
			Net.Wav(song, 4f);
			string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", server.Url, "--song", song, "--seconds", "9");
			Assert.Contains("Player stopped", output);
			Assert.Contains("POST /as/airgame_steamAuthenticate4.php 200", server.Log);
			Assert.Contains("POST /as/airgame_rides20.php 200", server.Log);
		}
	}

	// The next ride of a song replays the last one's score history, sent with it, as the live "Personal Best" rival.
	[Fact]
	public void NextRideOfASongShowsTheLastRideAsTheLivePersonalBest()
	{
		using (var server = new StandInServer("--sotd", "Daily|Nobody|6000|file:///nowhere.wav"))
		{
			string dir = PlayerRun.TrainedFolder(), song = Path.Combine(dir, "Rival Tune.wav");
			Net.Wav(song, 6f);
			string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", server.Url, "--song", song, "--launch", "2", "--seconds", "31", "--screen", "26");
			Assert.Contains("Text_Name: Personal Best", output.Substring(output.IndexOf("Player: screen at")));
			Assert.DoesNotContain("\nException:", output);
		}
	}

	// With the profile host pointed at the server, the ride's board row shows the rider's name, and the region worked out from
	// the language (no location: english gives 400) is sent to the server's account.
	[Fact]
	public void HostFlagGivesBoardRowsTheRidersNameAndTheAccountItsRegion()
	{
		string dir = PlayerRun.NewFolder(), song = Path.Combine(dir, "Named Tune.wav");
		using (var server = new StandInServer("--data", dir, "--sotd", "Daily|Nobody|6000|file:///nowhere.wav"))
		{
			Net.Wav(song, 4f);
			string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", server.Url, "--host", "steamcommunity.com=" + server.Url,
				"--song", song, "--launch", "--seconds", "20", "--screen", "19");
			Assert.Contains("Text_Username: " + Steamworks.SteamFriends.GetPersonaName(), output);
			Assert.Contains("\"RegionId\":400", File.ReadAllText(Path.Combine(dir, "state.json")));
		}
	}

	// The server's state: the local user's ride of the song (title, length in ms) with the mono mode, and a rival's
	// dethrone of it.
	static string ServerData(string title, int ms)
	{
		string dir = PlayerRun.NewFolder();
		ulong me = 76561197970265729UL, rival = 76561197960000002UL;
		var history = new byte[12];
		Buffer.BlockCopy(new[] { 0f, 500f, 1000f }, 0, history, 0, 12);
		File.WriteAllText(Path.Combine(dir, "state.json"), System.Text.Json.JsonSerializer.Serialize(new
		{
			Accounts = new[] { new { SteamId = rival, UserId = 1, Username = "Rival Rider" } },
			Songs = new[] { new { Id = 1, Title = title, Artist = "", DurationMs = ms } },
			Modes = new[] { new { Id = 1, Source = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content", "mods", "mono", "mono.lua")), Name = "mono" } },
			Rides = new[] { new { SongId = 1, ModeId = 1, SteamId = me, Score = 1000, Shape = Convert.ToBase64String(new byte[256]), ScoreHistory = Convert.ToBase64String(history), When = DateTime.UtcNow } },
			Alerts = new[] { new { To = me, From = rival, Type = 0, SongId = 1, ModeId = 1, When = DateTime.UtcNow } },
		}));
		return dir;
	}

	// A comment typed on the user's row of the hub's board is sent, and the board shows the fetched rows with it.
	[Fact]
	public void ACommentOnTheBoardShowsWithTheFetchedRows()
	{
		using (var server = new StandInServer("--data", ServerData("Board Tune", 4000)))
		{
			string dir = PlayerRun.NewFolder(), song = Path.Combine(dir, "Board Tune.wav");
			Net.Wav(song, 4f);
			string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", server.Url, "--song", song, "--seconds", "15",
				"--click", "10", "COMMENT Button", "--type", "11", "Nice ride", "--at", "12", "Return", "--screen", "14");
			string screen = output.Substring(output.IndexOf("Player: screen at"));
			Assert.Contains("Text: Nice ride", screen);
			Assert.DoesNotContain("Loading...", screen);
		}
	}

	// The hub's Dethrones tab lists the rival's dethrone.
	[Fact]
	public void DethronesTabListsTheRivalsDethrone()
	{
		using (var server = new StandInServer("--data", ServerData("Lost Tune", 4000)))
		{
			string output = PlayerRun.Run(PlayerRun.NewFolder(), "+noperformancetest", "+baseurl", server.Url, "--seconds", "11", "--click", "8", "DethronesTab", "--screen", "10");
			Assert.Contains("Rival: Rival Rider dethroned you!", output);
			Assert.DoesNotContain("\nException:", output);
		}
	}

	// The nav frame's songs tab opens the songs-and-scores browser, whose popular board keeps its rows beside the others.
	[Fact]
	public void SongsTabOpensTheBrowserWithThePopularBoardsRows()
	{
		using (var server = new StandInServer("--data", ServerData("Popular Tune", 4000)))
		{
			string output = PlayerRun.Run(PlayerRun.NewFolder(), "+noperformancetest", "+baseurl", server.Url, "--seconds", "14",
				"--click", "8", "2.Songs", "--click", "11", "PopularTab", "--screen", "13");
			Assert.Contains("SetText: Popular Tune", output.Substring(output.IndexOf("Player: screen at")));
		}
	}

	// A song of the day without a stream URL, which the library holds, shows in the hub at the start though another song was ridden
	// since: the free version (the demo's last ride used on the other song) refuses the other song and rides the song of the day.
	[Fact]
	public void FreeVersionRidesTheLibrarysSongOfTheDayFromTheHubAndRefusesAnother()
	{
		using (var server = new StandInServer("--sotd", "Daily Tune||6000"))
		{
			string dir = PlayerRun.NewFolder(), daily = Path.Combine(dir, "Daily Tune.wav"), other = Path.Combine(dir, "Other Tune.wav");
			Net.Wav(daily, 6f);
			Net.Wav(other, 6f);
			File.WriteAllText(Path.Combine(dir, "playerprefs.txt"), "specialpurpose\ti3\n");
			PlayerRun.Run(dir, "+noperformancetest", "+baseurl", server.Url, "--song", daily, "--seconds", "4");
			PlayerRun.Run(dir, "+noperformancetest", "+baseurl", server.Url, "--song", other, "--launch", "--seconds", "7");
			string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", server.Url, "--song", other, "--launch", "--screen", "10",
				"--click", "11", "Launch", "--click", "16", "SoloButton", "--seconds", "26");
			Assert.Contains("shall not pass", output);
			Assert.Contains("Heading: SONG OF THE DAY", output);
			Assert.Contains("sending score. title:Daily Tune", output);
		}
	}

	// A video song of the day whose beat data the server holds is picked in the hub, launched and ridden on the video's clock
	// (autoplay on, as the options set it) through its traffic to its end, and scored.
	[Fact]
	public void VideoSongRidesOnTheVideosClockToItsEndAndIsScored()
	{
		string dir = PlayerRun.TrainedFolder(), yash = Path.Combine(dir, "video.yash");
		using (var w = new BinaryWriter(File.Create(yash)))
		{
			w.Write(1); w.Write(6f); w.Write(258);
			for (int i = 0; i < 258; i++) w.Write(i % 20 == 0 ? 4f : 1f);
		}
		File.WriteAllText(Path.Combine(dir, "playerprefs.txt"), "AutoPlay Youtube\ti1\n");
		using (var server = new StandInServer("--sotd", "Video Tune|Someone|6000|youtube:abcdefghijk", "--yash", "abcdefghijk=" + yash))
		{
			string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", server.Url, "--host", "www.youtube.com=" + server.Url, "--videolength", "6",
				"--seconds", "40", "--click", "14", "Launch", "--click", "22", "SoloButton");
			Assert.Contains("sending SongEnded message", output);
			Assert.Contains("sending score. title:Video Tune duration:6000", output);
			Assert.DoesNotContain("0 colour blocks and 0 greys hit", output);
		}
	}
}
