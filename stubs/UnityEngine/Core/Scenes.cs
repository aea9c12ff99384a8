// Stand-in for the Unity engine's scene management: a load unloads what is not kept (DontDestroyOnLoad), builds
// the named scene from the player's table, and raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single = 0, Additive = 1 }

	public partial struct Scene
	{
		readonly string sceneName;
		internal Scene(string name) { sceneName = name; }
		public string name { get { return sceneName; } }
		public string path { get { return "Assets/Scenes/" + sceneName + ".unity"; } }
		public int buildIndex { get { return SceneManager.BuildIndex(sceneName); } }
		public bool isLoaded { get { return sceneName != null && SceneManager.loadedScenes.Contains(sceneName); } }
		public bool IsValid() { return sceneName != null; }
		public int rootCount { get { return GetRootGameObjects().Length; } }
		public GameObject[] GetRootGameObjects()
		{
			string n = sceneName;
			return GameObject.All.Where(g => g.transform.parent == null && g.sceneName == n).ToArray();
		}
		public override bool Equals(object o) { return o is Scene s && s.sceneName == sceneName; }
		public override int GetHashCode() { return sceneName == null ? 0 : sceneName.GetHashCode(); }
		public static bool operator ==(Scene a, Scene b) { return a.sceneName == b.sceneName; }
		public static bool operator !=(Scene a, Scene b) { return a.sceneName != b.sceneName; }
	}

	public static partial class SceneManager
	{
		// The player's table: scene name -> what builds it (the objects and the game's scripts it starts with).
		public static readonly List<KeyValuePair<string, Action>> SceneTable = new List<KeyValuePair<string, Action>>();
		internal static readonly List<string> loadedScenes = new List<string>();
		internal static string loadingSceneName;
		static string activeScene;
		static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pending = new List<(string, LoadSceneMode, AsyncOperation)>();
		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
		public static event UnityAction<Scene> sceneUnloaded;
		public static event UnityAction<Scene, Scene> activeSceneChanged;
		public static int sceneCount { get { return loadedScenes.Count; } }
		public static int sceneCountInBuildSettings { get { return SceneTable.Count; } }

		internal static int BuildIndex(string name) { return SceneTable.FindIndex(p => p.Key == name); }
		static string NameOf(int index) { return index >= 0 && index < SceneTable.Count ? SceneTable[index].Key : null; }

		public static Scene GetActiveScene() { return new Scene(activeScene); }
		public static bool SetActiveScene(Scene scene) { activeScene = scene.name; return true; }
		public static Scene GetSceneByName(string name) { return new Scene(loadedScenes.Contains(name) ? name : null); }
		public static Scene GetSceneByPath(string path) { return GetSceneByName(System.IO.Path.GetFileNameWithoutExtension(path)); }
		public static Scene GetSceneAt(int index) { return new Scene(loadedScenes[index]); }

		public static void LoadScene(string name) { LoadScene(name, LoadSceneMode.Single); }
		public static void LoadScene(int index) { LoadScene(NameOf(index), LoadSceneMode.Single); }
		public static void LoadScene(string name, LoadSceneMode mode) { Queue(name, mode); }
		public static AsyncOperation LoadSceneAsync(string name) { return LoadSceneAsync(name, LoadSceneMode.Single); }
		public static AsyncOperation LoadSceneAsync(int index) { return LoadSceneAsync(NameOf(index), LoadSceneMode.Single); }
		public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode) { return Queue(name, mode); }
		public static AsyncOperation UnloadSceneAsync(string name)
		{
			Unload(name);
			return new AsyncOperation { isDone = true };
		}
		static AsyncOperation Queue(string name, LoadSceneMode mode)
		{
			var op = new AsyncOperation();
			if (name == null || BuildIndex(name) < 0)
			{
				Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
				return op;
			}
			pending.Add((name, mode, op));
			return op;
		}

		// Runs the queued loads at the end of a frame, as the engine does.
		internal static void ProcessPendingLoad()
		{
			while (pending.Count > 0)
			{
				var p = pending[0];
				pending.RemoveAt(0);
				if (!p.op.allowSceneActivation) { pending.Add(p); return; }
				Load(p.name, p.mode);
				p.op.isDone = true;
			}
		}
		public static void LoadNow(string name) { Load(name, LoadSceneMode.Single); }
		static void Load(string name, LoadSceneMode mode)
		{
			if (mode == LoadSceneMode.Single)
			{
				foreach (string s in loadedScenes.ToArray()) Unload(s);
			}
			Debug.Log("Loading scene " + name);
			loadingSceneName = name;
			loadedScenes.Add(name);
			Scene previous = GetActiveScene();
			if (mode == LoadSceneMode.Single || activeScene == null) activeScene = name;
			Time.levelLoadTime = Time.time;
			try { SceneTable[BuildIndex(name)].Value?.Invoke(); }
			finally { loadingSceneName = activeScene; }
			if (previous.name != activeScene) activeSceneChanged?.Invoke(previous, GetActiveScene());
			sceneLoaded?.Invoke(new Scene(name), mode);
			EngineLoop.BroadcastToAll("OnLevelWasLoaded", BuildIndex(name));
		}
		static void Unload(string name)
		{
			foreach (GameObject go in GameObject.All.ToArray())
				if (go && go.transform.parent == null && go.sceneName == name && !go.dontDestroyOnLoad) go.DestroyNow();
			foreach (GameObject go in GameObject.All.ToArray())
				if (go && go.transform.parent == null && go.sceneName == name) go.sceneName = "DontDestroyOnLoad";
			loadedScenes.Remove(name);
			sceneUnloaded?.Invoke(new Scene(name));
		}
		internal static void ResetState() { loadedScenes.Clear(); pending.Clear(); activeScene = null; loadingSceneName = null; }
	}

	public static class SceneUtility
	{
		public static string GetScenePathByBuildIndex(int index)
		{
			return index >= 0 && index < SceneManager.SceneTable.Count ? new Scene(SceneManager.SceneTable[index].Key).path : "";
		}
	}
}
