// The local command server (+allowcommands) and web songs fetched into the song cache.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class CommandServerTests
{
	static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

	static (int, string) Get(string url)
	{
		HttpResponseMessage r = http.GetAsync(url).Result;
		return ((int)r.StatusCode, r.Content.ReadAsStringAsync().Result);
	}

	// Tries until ok holds (or, with refusedIsOk, the connection is refused), pausing between tries: a connection
	// made while HttpListener.Start runs can make Start throw.
	static bool Poll(Func<bool> ok, bool refusedIsOk)
	{
		for (int i = 0; i < 100; i++)
		{
			try { if (ok()) return true; }
			catch (AggregateException) { if (refusedIsOk) return true; }
			Thread.Sleep(50);
		}
		return false;
	}

	// Waits until the game's listener has its port in the LISTEN state (read from /proc/net/tcp, no connection made), then a
	// moment more: a connection made while HttpListener.Start runs makes Start throw, and one tried before the listen can
	// connect to itself and take the port.
	static void WaitListening(int port)
	{
		string local = ":" + port.ToString("X4");
		for (int i = 0; i < 500; i++)
		{
			foreach (string line in File.ReadAllLines("/proc/net/tcp"))
			{
				string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (f.Length > 3 && f[1].EndsWith(local) && f[3] == "0A") { Thread.Sleep(50); return; }
			}
			Thread.Sleep(20);
		}
	}

	[Fact]
	public void AllowCommandsAnswers503UntilASongIsPickedThenTheSong()
	{
		int port = Net.FreePort();
		string dir = PlayerRun.NewFolder(), song = Path.Combine(dir, "Picked Tune.wav");
		Net.Wav(song, 4f);
		Task<string> player = Task.Run(() => PlayerRun.Run(dir, "+noperformancetest", "+baseurl", "http://127.0.0.1:9", "+allowcommands", "+commandsport", port.ToString(), "--song", song, "--seconds", "12"));
		var codes = new List<int>();
		string current = null;
		WaitListening(port);
		while (!player.IsCompleted && current == null)
		{
			try
			{
				(int code, string body) = Get("http://127.0.0.1:" + port + "/songs/current");
				codes.Add(code);
				if (code == 200) current = body;
			}
			catch (AggregateException) { }
			Thread.Sleep(20);
		}
		Assert.Contains("Player stopped", player.Result);
		Assert.Equal(503, codes[0]);
		Assert.NotNull(current);
		Assert.Equal("Picked Tune", (string)JObject.Parse(current)["Song"]["Name"]);
	}

	[Fact]
	public void RecentListsTheLastRiddenSongsNewestFirstAndTheServerStopsWithItsObject()
	{
		string dir = Net.FreshGame();
		int port = Net.FreePort();
		string url = "http://127.0.0.1:" + port;
		NamedPipeServer.allowCommandServer = true;
		NamedPipeServer.commandServerPort = port.ToString();
		NamedPipeServer.gameReady = false;
		GameObject go = new GameObject("NamedPipeServer");
		NamedPipeServer.instance = go.AddComponent<NamedPipeServer>();
		try
		{
			EngineLoop.Frame();
			WaitListening(port);
			Assert.True(Poll(() => Get(url + "/songs/recent?limit=2").Item1 == 503, false));
			var mode = new ModeSelect.Mode { dir = new DirectoryInfo(Path.Combine(dir, "mods", "Mono")) };
			foreach (string name in new[] { "First", "Second", "Third" })
			{
				string path = Path.Combine(dir, name + ".wav");
				Net.Wav(path, 3f);
				Song s = Music.Instance.GetSongWithMetaData(path);
				Music.Instance.SetCurrentSong(s);
				ASDatabase.instance.RecordRideSettings(s, mode, "skins/Classic");
				if (name != "Third") Thread.Sleep(1100);
			}
			(int code, string body) = Get(url + "/songs/recent?limit=2");
			Assert.Equal(200, code);
			JArray songs = (JArray)JObject.Parse(body)["Songs"];
			Assert.Equal(new[] { "Third", "Second" }, new[] { (string)songs[0]["Name"], (string)songs[1]["Name"] });
			Assert.Equal("Third", (string)JObject.Parse(Get(url + "/songs/current").Item2)["Song"]["Name"]);
			UnityEngine.Object.Destroy(go);
			EngineLoop.Frame();
			Assert.True(Poll(() => { Get(url + "/songs/current"); return false; }, true), "server still answers");
		}
		finally
		{
			NamedPipeServer.allowCommandServer = false;
			if (go) UnityEngine.Object.DestroyImmediate(go);
		}
	}

	[Fact]
	public void WebSongIsDownloadedOnceThenReadFromTheCache()
	{
		string dir = Net.FreshGame();
		Net.Wav(Path.Combine(dir, "served.wav"), 3f);
		byte[] served = File.ReadAllBytes(Path.Combine(dir, "served.wav"));
		int port = Net.FreePort(), hits = 0;
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		Task.Run(() =>
		{
			while (listener.IsListening)
			{
				HttpListenerContext c;
				try { c = listener.GetContext(); } catch (Exception) { return; }
				Interlocked.Increment(ref hits);
				c.Response.OutputStream.Write(served, 0, served.Length);
				c.Response.Close();
			}
		});
		try
		{
			GameObject holder = new GameObject("SongLoader");
			holder.SetActive(false);
			SongLoader loader = holder.AddComponent<SongLoader>();
			loader.launchButton = new GameObject("Launch");
			loader.decodeProgressSlider = new GameObject("Slider").AddComponent<UISlider>();
			loader.bottomTextComposer = new GameObject("Composer").AddComponent<GUITextCoachComposer>();
			holder.SetActive(true);
			EngineLoop.Frame();
			for (int round = 1; round <= 2; round++)
			{
				// A web song as SocialContent makes one from a board row with a stream address.
				var song = new Song { Name = "Web Tune", specialDuration = 3f, Path = "sc:http://someurl", Link = "http://127.0.0.1:" + port + "/page" };
				song.specialPath = "http://127.0.0.1:" + port + "/stream/web.wav";
				song.artist.Name = "Site";
				loader.launchButton.SetActive(false);
				Music.Instance.SetCurrentSong(song);
				Assert.True(Net.Until(() => !SongLoader.busy && loader.launchButton.activeSelf, 30), "song not loaded, round " + round);
				Assert.Equal(1, hits);
				Assert.Equal(served, File.ReadAllBytes(song.specialPath));
				Assert.Equal(3f, song.DurationSeconds, 1);
				Assert.NotEmpty(AshBank.Instance.ashSums);
			}
		}
		finally { listener.Close(); }
	}
}
