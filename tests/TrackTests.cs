// The ride: TrackServer builds the crude track from the sums, Highway finishes it, TrafficGenerator places the blocks.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class TrackTests
{
	// Game.BuildTrack, then TrafficGenerator.Build, as Game.LaunchGame calls them.
	static (TrackServer.Node[] rings, TrafficGenerator.Block[] blocks) Ride(float[] sums, float seconds)
	{
		Game.Instance.BuildTrack(new Song("song.wav") { DurationSeconds = seconds }, sums, FlightPathCalculator.Instance);
		TrackServer.Node[] rings = (TrackServer.Node[])Highway.Instance.rings.Clone();
		return (rings, TrafficGenerator.Build(Highway.Instance.rings));
	}

	// 43 sums a second around 1 with a seeded wobble; from the second `from` on, louder by `loud` with a beat every 11 sums.
	static float[] Sums(float seconds, float from, float loud)
	{
		var rnd = new System.Random(2);
		return Enumerable.Range(0, (int)(seconds * 43)).Select(i => (float)(1 + 0.1 * rnd.NextDouble()) * (i >= from * 43 ? loud * (i % 11 == 0 ? 2 : 1) : 1)).ToArray();
	}

	// A 6 s song, calm for 3 s, then loud with a beat every 0.25 s; two frequency bands of traffic as a mod can ask.
	[Fact]
	public void LaunchBuildsTheRideFromTheCurrentSong()
	{
		string dir = PlayerRun.NewFolder();
		SongLoader loader = SongTests.NewLoader(dir);
		string wav = SongTests.WriteWav(Path.Combine(dir, "song.wav"), SongTests.Noise(6f, t => t < 3 ? 0.05 : t % 0.25 < 0.03 ? 0.9 : 0.3));
		Music.Instance.SetCurrentSong(new Song(wav));
		Game.Instance.numSeperateFrequenncyBinsToCalculateTrafficFor = 2;
		int highway = 0, start = 0;
		TrafficGenerator.Block[] blocks = null;
		string ride = null;
		Callback<TrackServer.Node[]> onHighway = r => highway++;
		Callback<TrafficGenerator.Block[]> onTraffic = b => blocks = b;
		Callback onStart = () => start++;
		Action<string, string, LogType> onLog = (text, trace, type) => { if (text.StartsWith("Ride built")) ride = text; };
		Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt", onHighway);
		Messenger<TrafficGenerator.Block[]>.AddListener("TrafficBuilt", onTraffic);
		Messenger.AddListener("GameplayStart", onStart);
		Debug.LogWritten += onLog;
		loader.StartCoroutine(Game.Instance.LaunchGame());
		bool started = SongTests.Until(() => start > 0);
		Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt", onHighway);
		Messenger<TrafficGenerator.Block[]>.RemoveListener("TrafficBuilt", onTraffic);
		Messenger.RemoveListener("GameplayStart", onStart);
		Debug.LogWritten -= onLog;
		Game.Instance.numSeperateFrequenncyBinsToCalculateTrafficFor = 0;

		Assert.True(started, "no GameplayStart");
		Assert.Equal(1, highway);
		TrackServer.Node[] rings = Highway.Instance.rings;
		Assert.Equal(6 * 44100 / 1024, rings.Length);
		Assert.StartsWith("Ride built: " + rings.Length + " rings, " + blocks.Length + " blocks, " + Game.Instance.bestJumps.Length + " best jumps", ride);
		Assert.True(blocks.Length >= 3);
		Assert.All(blocks, b => Assert.True(rings[b.impactNode].seconds > 2.9f));
		Assert.Contains(Game.Instance.bestJumps, j => Math.Abs(rings[j.highwayRing].seconds - 3f) < 0.5f && j.airDuration > 1f);
		Assert.Equal(2, Game.Instance.freqBlocks.Count);
		Assert.All(Game.Instance.freqBlocks, band => Assert.Contains(band, b => b.strafe == 0 && rings[b.impactNode].seconds > 2.9f));
	}

	[Fact]
	public void SameSumsGiveTheSameRide()
	{
		float[] sums = Sums(20, 10, 3);
		var a = Ride(sums, 20);
		string jumpsA = string.Join(" ", Game.Instance.bestJumps.Select(j => j.highwayRing + ":" + j.airDuration));
		var b = Ride((float[])sums.Clone(), 20);
		Assert.Equal(a.rings.Select(r => (r.pos, r.rotVector, r.hasBlock, r.trafficStrength, r.trafficChainEnd, r.jumpSeconds)), b.rings.Select(r => (r.pos, r.rotVector, r.hasBlock, r.trafficStrength, r.trafficChainEnd, r.jumpSeconds)));
		Assert.Equal(a.blocks.Select(k => (k.impactNode, k.iLane, k.fStrength)), b.blocks.Select(k => (k.impactNode, k.iLane, k.fStrength)));
		Assert.Equal(jumpsA, string.Join(" ", Game.Instance.bestJumps.Select(j => j.highwayRing + ":" + j.airDuration)));
	}

	// Calm first half, intense second half: the intense half tilts downhill and falls, the calm half climbs; blocks come with the beats.
	[Fact]
	public void IntenseSumsGiveASteeperTrackAndMoreBlocks()
	{
		var (rings, blocks) = Ride(Sums(20, 10, 3), 20);
		int mid = rings.Length / 2;
		Assert.True(rings.Skip(mid).Average(r => r.physicalTilt) > rings.Take(mid).Average(r => r.physicalTilt) + 15f);
		Assert.True(rings[mid].pos.y - rings[^1].pos.y > 100f);
		Assert.True(rings[mid].pos.y - rings[0].pos.y > 100f);
		Assert.Equal(0, blocks.Count(k => k.impactNode < mid));
		Assert.True(blocks.Count(k => k.impactNode >= mid) >= 20);
	}

	// The same 430 sums over 10 s or over 20 s: one ring per sum, timed by the song's own sums per second.
	[Fact]
	public void RingCountAndLastRingTimeFollowTheDuration()
	{
		float[] sums = Sums(10, 5, 2);
		foreach (float seconds in new[] { 10f, 20f })
		{
			var (rings, blocks) = Ride(sums, seconds);
			Assert.Equal(sums.Length, rings.Length);
			Assert.Equal(seconds * (sums.Length - 1) / sums.Length, rings[^1].seconds, 3);
			Assert.Equal(seconds / 2, rings[sums.Length / 2].seconds, 2);
		}
	}
}
