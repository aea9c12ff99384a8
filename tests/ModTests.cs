// Lua mods: the selected mode's script runs at launch and its callbacks reshape the track and set the final score.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Base of the mod and skin tests: a ride with a mode and a skin written by the test; puts the picked ones back after.
public abstract class LuaRide : IDisposable
{
	readonly ModeSelect.Mode mode = ModeSelect.selectedModeScript;
	readonly string liveCode = ModeSelect.liveCode, skin = RingDesignManager.selectedSkinRelativePath;
	protected readonly List<string> errors = new List<string>();
	readonly Callback<string> onMod, onSkin;
	readonly Loader previousLoader = Loader.instance;

	protected LuaRide()
	{
		onMod = e => errors.Add("LuaModError: " + e);
		onSkin = e => errors.Add("LuaSkinError: " + e);
	}

	public void Dispose()
	{
		Messenger<string>.RemoveListener("LuaModError", onMod);
		Messenger<string>.RemoveListener("LuaSkinError", onSkin);
		ModeSelect.selectedModeScript = mode;
		ModeSelect.liveCode = liveCode;
		RingDesignManager.selectedSkinRelativePath = skin;
		// The Loader listens for good (it lives as long as the game): drop the listeners of the ride's one.
		if (!ReferenceEquals(Loader.instance, previousLoader))
			foreach (string m in new[] { "EndCleanup", "AboutToLoadGameplayScene" })
				Messenger.RemoveListener(m, (Callback)Delegate.CreateDelegate(typeof(Callback), Loader.instance, "On" + m));
		Loader.instance = previousLoader;
	}

	// A ride in-process: the gameplay scene's Lua objects, mods/<mode>/<mode>.lua and skins/<skin>/<skin>.lua written
	// in a fresh folder (and what `files` adds), a 4 s song, Game.LaunchGame until GameplayStart. The errors reported go to
	// `errors`, "kind: text".
	protected void Launch(string mode, string modeCode, string skin, string skinCode, Action<string> files = null)
	{
		string dir = PlayerRun.NewFolder();
		SongLoader loader = SongTests.NewLoader(dir);
		foreach (var (folder, name, code) in new[] { ("mods", mode, modeCode), ("skins", skin, skinCode) })
		{
			Directory.CreateDirectory(Path.Combine(dir, folder, name));
			File.WriteAllText(Path.Combine(dir, folder, name, name + ".lua"), code);
		}
		files?.Invoke(dir);
		ModeSelect.SetModeScript(mode, false);
		RingDesignManager.SetSkinPath("/skins/" + skin, false);
		Music.Instance.SetCurrentSong(new Song(SongTests.WriteWav(Path.Combine(dir, "song.wav"), SongTests.Noise(4f, t => t % 0.5 < 0.05 ? 0.8 : 0.2))));

		var lgo = new GameObject("Loader");
		Loader.instance = lgo.AddComponent<Loader>();
		lgo.AddComponent<ObjReader>();
		SceneManager sm = new GameObject("SceneManager").AddComponent<SceneManager>();
		sm.closeCam = Camera("CloseCam", true);
		sm.closeCamBlitter = Camera("Blitter", true);
		sm.theMainCamera = Camera("Main", false);
		sm.defaultPrefabs = new GameObject[0];
		sm.defaultLight = new GameObject("DefaultLight").AddComponent<Light>();
		sm.defaultHotloadHolder = new GameObject("Hotload");
		sm.setMaterialColorHolder = new GameObject("SetMaterialColors");
		sm.skyscreenSetter = new GameObject("Skyscreen").AddComponent<SkyscreenSetter>();
		var lc = new GameObject("LuaController");
		lc.AddComponent<LuaController>().sm = sm;
		CodeEditor ce = lc.AddComponent<CodeEditor>();
		ce.controller = lc.GetComponent<LuaController>();
		ce.outputMarker = new GameObject("outputMarker");
		ce.outputText = new GameObject("outputText");
		ce.outputTextMod = new GameObject("outputTextMod");
		ce.lobbyWebWindow = new GameObject("lobbyWebWindow");
		ce.skinDevOutputText = new GameObject("skinDevOutputText");
		ce.skinDevOutputText.AddComponent<GUIText>();
		ce.skinDevOutputText.AddComponent<GUITextCoach>();
		LuaMods.instance = new GameObject("LuaMods").AddComponent<LuaMods>();

		int start = 0;
		var log = new List<string>();
		Callback onStart = () => start++;
		Action<string, string, LogType> onLog = (text, trace, type) => { if (type != LogType.Log) log.Add(text); };
		Messenger<string>.AddListener("LuaModError", onMod);
		Messenger<string>.AddListener("LuaSkinError", onSkin);
		Messenger.AddListener("GameplayStart", onStart);
		Debug.LogWritten += onLog;
		loader.StartCoroutine(Game.Instance.LaunchGame());
		bool started = SongTests.Until(() => start > 0);
		Messenger.RemoveListener("GameplayStart", onStart);
		Debug.LogWritten -= onLog;
		Assert.True(started, "no GameplayStart; " + string.Join("\n", errors.Concat(log)));
	}

	static Camera Camera(string name, bool effects)
	{
		var go = new GameObject(name);
		if (effects) go.AddComponent<PostEffects>();
		return go.AddComponent<Camera>();
	}

	// The first steps of Game.OnSongEnded: the mode is asked for the final score, then "EndCleanup" (the rest sends the
	// score to the scoreboard and goes back to the hub).
	protected static void EndSong()
	{
		ScorecardFinal.scoreFinalizedByLua = false;
		Messenger.Broadcast("RequestFinalScoring");
		Messenger.Broadcast("EndCleanup");
		EngineLoop.Frame();
	}
}

public class ModTests : LuaRide
{
	// The shipped casual puzzle mode: its settings give the ride's blocks several colours besides the grey ones.
	[Fact]
	public void CasualPuzzleModeGivesBlocksOfSeveralColours()
	{
		TrafficGenerator.Block[] blocks = null;
		Callback<TrafficGenerator.Block[]> onTraffic = b => blocks = b;
		Messenger<TrafficGenerator.Block[]>.AddListener("TrafficBuilt", onTraffic);
		try
		{
			Launch("casual puzzle", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content", "mods", "casual puzzle", "casual puzzle.lua")), "plain", "");
		}
		finally
		{
			Messenger<TrafficGenerator.Block[]>.RemoveListener("TrafficBuilt", onTraffic);
		}
		Assert.Empty(errors);
		Assert.True(blocks.Select(b => b.iType).Where(t => t != CharacterManager.Instance.greyBlockType).Distinct().Count() >= 2, string.Join(" ", blocks.Select(b => b.iType)));
	}

	// From the player: the mode picked last time (playerprefs) is ridden on a 4 s song; at GameplayStart the mode reads the
	// track back and prints what it finds, at the song's end the game logs the score the mode gave.
	[Fact]
	public void RideFromThePlayerTakesTheModesTrackShapeAndFinalScore()
	{
		string dir = PlayerRun.NewFolder();
		Directory.CreateDirectory(Path.Combine(dir, "mods", "flat"));
		File.WriteAllText(Path.Combine(dir, "mods", "flat", "flat.lua"), @"
function OnRequestTrackReshaping(track)
	local shaped = {}
	for i = 1, #track do shaped[i] = { pan = 0, tilt = 0, roll = 7, funkyrot = true } end
	return shaped
end
function OnSkinLoaded()
	local track, rolled, low, high = GetTrack(), 0, math.huge, -math.huge
	for i = 1, #track do
		if track[i].roll == 7 and track[i].funkyrot then rolled = rolled + 1 end
		low, high = math.min(low, track[i].pos.y), math.max(high, track[i].pos.y)
	end
	print('flat: ' .. rolled .. ' of ' .. #track .. ' rings rolled, heights within ' .. (high - low))
end
function OnRequestFinalScoring()
	return { rawscore = 321, finalscore = 4321, bonuses = { 'flat out' } }
end");
		File.WriteAllLines(Path.Combine(dir, "playerprefs.txt"), new[] { "Audiosurf2PreviousMode\tsflat", "Audiosurf2PreviousSkin\ts%2Fskins%2Fstadium" });
		string wav = SongTests.WriteWav(Path.Combine(dir, "song.wav"), SongTests.Noise(4f, t => t % 0.5 < 0.05 ? 0.8 : 0.2));
		string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", "http://127.0.0.1:9", "--song", wav, "--launch", "--seconds", "18");
		int rings = int.Parse(Regex.Match(output, @"Ride built: (\d+) rings").Groups[1].Value);
		Assert.True(rings > 100);
		Assert.Contains("flat: " + rings + " of " + rings + " rings rolled, heights within 0\n", output);
		Assert.Contains("Final score from the mode: 4321 (raw 321)", output);
		Assert.DoesNotMatch("LuaMod .*error", output);
	}

	// A mode that does not compile: the error is reported, the ride starts on the built track with the default rules (traffic
	// on, whatever the mode before left) and the game scores it.
	[Fact]
	public void BrokenModeReportsLuaModErrorAndTheRideGoesOn()
	{
		CharacterManager.Instance.useTraffic = false;
		Launch("broken", "function OnRequestFinalScoring(\n  return 1\n", "plain", "");
		Assert.True(CharacterManager.Instance.useTraffic);
		Assert.Contains(errors, e => e.StartsWith("LuaModError: ") && e.Contains("broken.lua"));
		Assert.DoesNotContain(errors, e => e.StartsWith("LuaSkinError"));
		Assert.Contains(Highway.Instance.rings, r => Math.Abs(r.rotVector.y) > 1f);

		EndSong();
		Assert.False(ScorecardFinal.scoreFinalizedByLua);
	}
}
