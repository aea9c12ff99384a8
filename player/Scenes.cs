// The player's scene table: for each scene name that the game loads, the game's own scripts that the scene
// starts with, as far as the code shows them. Art, cameras and lights of a scene are not rebuilt.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Scenes
{
	public const string First = "Boot";

	static void Add(string name, Action build) { UnityEngine.SceneManagement.SceneManager.SceneTable.Add(new System.Collections.Generic.KeyValuePair<string, Action>(name, build)); }
	static GameObject Make(string name, params Type[] scripts)
	{
		var go = new GameObject(name);
		foreach (Type t in scripts) go.AddComponent(t);
		return go;
	}

	public static void Register()
	{
		if (UnityEngine.SceneManagement.SceneManager.SceneTable.Count > 0) return;
		Add(First, () => Make("PrePreLoader", typeof(PrePreLoader)));
		Add("FramerateQualityChecker", () => Make("FramerateQualityChecker", typeof(FramerateQualityChecker)));
		Add("PreTitleScreen", () => { });
		Add("LocalnameEntry", () => { });
		Add("TitleScreen", () => { });
		Add("Hub", () => { });
	}
}
