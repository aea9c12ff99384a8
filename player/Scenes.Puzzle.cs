// The player's scene table, the puzzle grid of the ride scene: the grid (rows on the track, match overlay, clone) with the
// blocks flying into it on the same object, and the score fly-ups; and the visualizer screens. The ride scene sets the
// surfer, camera and traffic fields (PuzzleRenderer.surfer/camTricky, PuzzleTransitionBlocks.surfer/trafficManager,
// Flyups.mainCam).
using UnityEngine;

public static partial class Scenes
{
	static GameObject Sprites(GameObject parent, string name, params System.Type[] scripts)
	{
		GameObject go = parent == null ? Make(name) : Child(parent, name);
		go.AddComponent<MeshFilter>();
		go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/Transparent"));
		go.AddComponent<SpriteCache>();
		foreach (System.Type t in scripts) go.AddComponent(t);
		return go;
	}

	public static Puzzle PuzzleGrid()
	{
		GameObject go = Sprites(null, "Puzzle", typeof(SetMaterialRenderQueue), typeof(Puzzle), typeof(PuzzleRenderer), typeof(PuzzleTransitionBlocks));
		Puzzle puzzle = go.GetComponent<Puzzle>();
		PuzzleRenderer r = go.GetComponent<PuzzleRenderer>();
		r.puzzle = puzzle;
		r.spriteCache = go.GetComponent<SpriteCache>();
		r.gridMatchRenderer = Sprites(go, "PuzzleMatches", typeof(SetMaterialRenderQueue));
		r.spriteCacheMatches = r.gridMatchRenderer.GetComponent<SpriteCache>();
		r.puzzleClone = Sprites(go, "PuzzleClone", typeof(PuzzleCloneOffsetter));
		r.gridMaterialBlack = new Material(Shader.Find("PuzzleGrid"));
		r.gridMaterialWhite = new Material(Shader.Find("PuzzleGridWhite"));
		r.gridMatchMaterialBlack = new Material(Shader.Find("PuzzleGridMatch"));
		r.gridMatchMaterialWhite = new Material(Shader.Find("PuzzleGridMatchWhite"));
		r.prefabPuzzleRow = Asset("PuzzleRow", p => p.AddComponent<AttachToHighway_ManualUpdate>());
		r.laneSpacing = 3f;
		r.cellWidth = 1.2f;
		r.cellHeight = 0.425f;
		r.cellWidthMatched = 1.5f;
		r.cellHeightMatched = 0.5f;
		r.rowSpacing = 1f;
		r.ringOffsetFar = 10f;
		r.ringOffsetClose = 4f;
		r.ringOffsetFirst = 6f;
		Flyups flyups = Sprites(null, "Flyups", typeof(Flyups)).GetComponent<Flyups>();
		flyups.puzzle = puzzle;
		flyups.puzzleRenderer = r;
		flyups.spriteCache = flyups.GetComponent<SpriteCache>();
		flyups.flyupWithNumber = new Material(Shader.Find("FlyupWithNumber"));
		r.flyups = flyups.gameObject;
		puzzle.flyups = flyups;
		go.GetComponent<PuzzleTransitionBlocks>().puzzle = puzzle;
		return puzzle;
	}

	// The screens that a mode's SetRenderViewports places (Lua "DefineVisualizerViewports").
	public static VisualizerScreens VisualizerViewports()
	{
		VisualizerScreens screens = Make("VisualizerScreens", typeof(VisualizerScreens)).GetComponent<VisualizerScreens>();
		screens.screenPrefab = Asset("VisualizerScreen", p => { p.AddComponent<MeshFilter>(); p.AddComponent<MeshRenderer>(); });
		return screens;
	}
}
