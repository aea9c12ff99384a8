// The player's scene table: for each scene name that the game loads, the game's own scripts that the scene
// starts with, as far as the code shows them, and the objects their scene fields point at. Art, meshes and
// sounds of a scene are not rebuilt. Prefabs loaded from Resources get the script named like the prefab.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class Scenes
{
	public const string First = "Boot";

	static void Add(string name, Action build) { UnityEngine.SceneManagement.SceneManager.SceneTable.Add(new KeyValuePair<string, Action>(name, build)); }
	static GameObject Make(string name, params Type[] scripts)
	{
		var go = new GameObject(name);
		foreach (Type t in scripts) go.AddComponent(t);
		return go;
	}
	static GameObject Child(GameObject parent, string name, params Type[] scripts)
	{
		GameObject go = Make(name, scripts);
		go.transform.SetParent(parent.transform, false);
		return go;
	}
	static GameObject Inactive(string name, params Type[] scripts)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		foreach (Type t in scripts) go.AddComponent(t);
		return go;
	}

	public static void Register()
	{
		if (UnityEngine.SceneManagement.SceneManager.SceneTable.Count > 0) return;
		Resources.DefaultPrefab = (path, go) =>
		{
			Type t = EngineLoop.FindType(path.Substring(path.LastIndexOf('/') + 1));
			if (t != null && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract) go.AddComponent(t);
		};
		Resources.Prefabs["Loader"] = go => { go.AddComponent<Loader>(); go.AddComponent<ObjReader>(); };
		Resources.Prefabs["__NavFrameTop"] = go => Child(go, "NavFrame", typeof(NavFrame));

		Add(First, () => Make("PrePreLoader", typeof(PrePreLoader)));
		Add("FramerateQualityChecker", () =>
		{
			var checker = Make("FramerateQualityChecker", typeof(FramerateQualityChecker)).GetComponent<FramerateQualityChecker>();
			checker.message1 = Label(checker.gameObject, "Message1");
			checker.message11 = Label(checker.gameObject, "Message11");
			checker.message2 = Label(checker.gameObject, "Message2");
			checker.message21 = Label(checker.gameObject, "Message21");
			checker.substratumSky = Make("SubstratumSky");
			checker.substratumSkyLow = Make("SubstratumSkyLow");
			var raymarching = new Material(Shader.Find("Raymarching"));
			checker.raymarchingRails = new GameObject[4];
			for (int i = 0; i < 4; i++)
			{
				checker.raymarchingRails[i] = Drawn(null, "RaymarchingRail" + (i + 1));
				checker.raymarchingRails[i].GetComponent<Renderer>().sharedMaterial = raymarching;
			}
		});
		RegisterMenus();
		RegisterGameplay();
	}
}
