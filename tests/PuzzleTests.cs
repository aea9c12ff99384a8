// The puzzle grid of the ride scene: blocks land in columns, matches are collected and fly up
// as points, an overfilled column ends in PuzzleOverfill. Blocks are launched and landed the way a mode's Lua does.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class PuzzleTests : IDisposable
{
	readonly Puzzle puzzle;

	// The grid as the ride scene holds it: grid, renderer and flying blocks on one object, the match overlay, the clone,
	// the fly-ups; the surfer and camera asleep.
	public PuzzleTests()
	{
		EngineLoop.Reset();
		CharacterManager.Instance.SetCharacter();
		Game.Instance.SetMode(Game.Modes.Puzzle);
		var asleep = new GameObject("Player");
		asleep.SetActive(false);
		GameObject go = Sprites("Puzzle", typeof(SetMaterialRenderQueue), typeof(Puzzle), typeof(PuzzleRenderer), typeof(PuzzleTransitionBlocks));
		puzzle = go.GetComponent<Puzzle>();
		PuzzleRenderer r = go.GetComponent<PuzzleRenderer>();
		r.puzzle = go.GetComponent<PuzzleTransitionBlocks>().puzzle = puzzle;
		r.spriteCache = go.GetComponent<SpriteCache>();
		r.gridMatchRenderer = Sprites("Matches", typeof(SetMaterialRenderQueue));
		r.spriteCacheMatches = r.gridMatchRenderer.GetComponent<SpriteCache>();
		r.puzzleClone = Sprites("Clone");
		r.gridMaterialBlack = r.gridMatchMaterialBlack = new Material(Shader.Find("Grid"));
		r.prefabPuzzleRow = new GameObject("Row", typeof(AttachToHighway_ManualUpdate));
		r.laneSpacing = 3f;
		r.surfer = asleep.AddComponent<Surfer>();
		r.camTricky = asleep.AddComponent<CameraTricky>();
		puzzle.flyups = Sprites("Flyups", typeof(Flyups)).GetComponent<Flyups>();
		puzzle.flyups.puzzle = puzzle;
		puzzle.flyups.puzzleRenderer = r;
		puzzle.flyups.spriteCache = puzzle.flyups.GetComponent<SpriteCache>();
		puzzle.flyups.mainCam = new GameObject("Main").AddComponent<Camera>();
		new GameObject("Score").AddComponent<ScoreManager>();
		Messenger<TrackServer.Node[]>.Broadcast("HighwayBuilt_EarlyOne", new TrackServer.Node[0]);
		Messenger.Broadcast("GameplayStart");
		EngineLoop.Frame();
	}

	static GameObject Sprites(string name, params Type[] scripts)
	{
		var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(SpriteCache));
		foreach (Type t in scripts) go.AddComponent(t);
		return go;
	}

	public void Dispose()
	{
		EngineLoop.Reset();
		Game.Instance.SetMode(Game.Modes.Tricky);
	}

	// Frames as the ride runs them: the camera tells the fly-ups where it is after each one.
	static bool Frames(Func<bool> until)
	{
		for (int i = 0; i < 600 && !until(); i++)
		{
			EngineLoop.Frame();
			Messenger.Broadcast("CameraTransformUpdated");
		}
		return until();
	}

	// Three bursts of beats, 2.5 s apart: the blocks hit in the middle lane stack up in the middle column and are collected
	// once no block has come for the collection time; the fly-ups bring their points to the final score.
	[Fact]
	public void PlayerRidesAndCollectsTheMatchesOfTheGridIntoTheScore()
	{
		string dir = PlayerRun.TrainedFolder();
		string song = SongTests.WriteWav(Path.Combine(dir, "puzzle.wav"), SongTests.Noise(19f, t => t < 3 ? 0.05 : t < 15.5 && (t - 3) % 5 < 2.5 && t % 0.25 < 0.03 ? 0.9 : 0.3));
		string output = PlayerRun.Run(dir, "+noperformancetest", "+baseurl", "http://127.0.0.1:9", "--song", song, "--launch", "--seconds", "50");
		var matches = Regex.Matches(output, @"Puzzle: (\d+) matched blocks collected, (\d+) points");
		Assert.NotEmpty(matches);
		Assert.All(matches, m => Assert.True(int.Parse(m.Groups[1].Value) >= 3));
		Assert.Contains("Final score: " + matches.Sum(m => int.Parse(m.Groups[2].Value)) + " (raw", output);
	}

	[Fact]
	public void RowOfThreeSameColouredBlocksIsCollectedAndScores()
	{
		float collected = 0;
		Callback<float> onCollected = f => collected = f;
		Messenger<float>.AddListener("PuzzleMatchesCollected", onCollected);
		for (int col = 0; col < 3; col++) puzzle.LaunchTransitionBlock(2, 0f, col, false);
		Assert.Equal(1, puzzle.GetNumPendingBlocks(0));
		puzzle.LandAllTransitionBlocksNow();
		Assert.Equal(3, puzzle.GetNumMatchedCells());
		bool scored = Frames(() => Game.Instance.theScoreManager.GetScore(1) > 0);
		Messenger<float>.RemoveListener("PuzzleMatchesCollected", onCollected);

		Assert.True(scored, "no points");
		Assert.Equal(3f / 21, collected, 4);
		Assert.Equal(0, puzzle.numFilledCells);
		// each of 3 cells: match size 3 x (colour 2 + 1), then x3
		Assert.Equal(81f, Game.Instance.theScoreManager.GetScore(1));
	}

	[Fact]
	public void OverfilledColumnEndsInPuzzleOverfill()
	{
		while (Time.realtimeSinceStartup < 1.1f) EngineLoop.Frame(); // past the landing grace time
		int overfill = -2;
		bool forced = false;
		Callback<int> onOverfill = c => overfill = c;
		Callback<bool> onCollecting = f => forced |= f;
		Messenger<int>.AddListener("PuzzleOverfill", onOverfill);
		Messenger<bool>.AddListener("PuzzleCollectingMatches", onCollecting);
		for (int i = 0; i < 7; i++) puzzle.LaunchTransitionBlock(i % 2, 0f, 1, false);
		puzzle.LandAllTransitionBlocksNow();
		Assert.Equal(7, puzzle.numFilledCells);
		Assert.Equal(-2, overfill);
		puzzle.LaunchTransitionBlock(0, 0f, 1, false);
		puzzle.LandAllTransitionBlocksNow();
		Messenger<int>.RemoveListener("PuzzleOverfill", onOverfill);
		Messenger<bool>.RemoveListener("PuzzleCollectingMatches", onCollecting);

		Assert.Equal(1, overfill);
		Assert.True(forced, "the mode was not told the collection is forced");
		Assert.Equal(0, puzzle.numFilledCells);

		// a crash landing empties the grid as an overfill, also after the puzzle was disabled and enabled again
		puzzle.gameObject.SetActive(false);
		puzzle.gameObject.SetActive(true);
		Messenger<int>.AddListener("PuzzleOverfill", onOverfill);
		Messenger.Broadcast("PlayerCrashLanded");
		Messenger<int>.RemoveListener("PuzzleOverfill", onOverfill);
		Assert.Equal(-1, overfill);
	}
}
