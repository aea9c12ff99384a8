// Stand-in for the Unity engine's Time, Application, PlayerPrefs (kept in a file) and Debug (to standard output).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, PS4 = 25, XboxOne = 27 }

	public static partial class Time
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static double frameStartReal;
		// Each frame takes at least this long in game time; a slower frame takes its real duration.
		public static float minimumFrameTime = 1f / 60f;
		public static float deltaTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float time { get; private set; }
		public static float unscaledTime { get; private set; }
		public static float fixedTime { get { return time; } }
		public static float fixedDeltaTime = 0.02f;
		public static float maximumDeltaTime = 0.3333333f;
		public static float smoothDeltaTime { get { return deltaTime; } }
		public static int frameCount { get; private set; }
		public static float timeScale = 1f;
		public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }
		internal static float levelLoadTime;
		// The wall clock since the start.
		public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

		internal static void BeginFrame()
		{
			double now = clock.Elapsed.TotalSeconds;
			double dt = frameCount == 0 ? 0.0 : Math.Max(minimumFrameTime, now - frameStartReal);
			frameStartReal = now;
			frameCount++;
			unscaledDeltaTime = (float)dt;
			deltaTime = (float)dt * timeScale;
			unscaledTime += unscaledDeltaTime;
			time += deltaTime;
		}
	}

	public static partial class Application
	{
		static string baseFolder = Directory.GetCurrentDirectory();
		public static string dataPath { get { return Path.Combine(baseFolder, "Game_Data").Replace('\\', '/'); } }
		public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets").Replace('\\', '/'); } }
		public static string persistentDataPath { get { return Folder("persistent"); } }
		public static string temporaryCachePath { get { return Folder("temp"); } }
		static string Folder(string n) { string p = Path.Combine(baseFolder, n); Directory.CreateDirectory(p); return p.Replace('\\', '/'); }
		public static void SetBaseFolder(string folder) { baseFolder = Path.GetFullPath(folder); Directory.CreateDirectory(baseFolder); }
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static bool isEditor { get { return false; } }
		public static bool isPlaying { get { return true; } }
		public static bool isFocused { get { return true; } }
		public static bool runInBackground = true;
		public static int targetFrameRate = -1;
		public static string unityVersion { get { return "5.6.0f3"; } }
		public static string version { get { return "1.0"; } }
		public static string productName { get { return "Game"; } }
		public static string[] openedURLs = new string[0];
		public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }
		public static void Quit()
		{
			if (EngineLoop.quitRequested) return;
			EngineLoop.BroadcastToAll("OnApplicationQuit", null);
			EngineLoop.quitRequested = true;
		}
		public static string loadedLevelName { get { return SceneManagement.SceneManager.GetActiveScene().name; } }
		public static int loadedLevel { get { return SceneManagement.SceneManager.GetActiveScene().buildIndex; } }
		public static void LoadLevel(string name) { SceneManagement.SceneManager.LoadScene(name); }
		public static void LoadLevel(int index) { SceneManagement.SceneManager.LoadScene(index); }
		public static AsyncOperation LoadLevelAsync(string name) { return SceneManagement.SceneManager.LoadSceneAsync(name); }
		public static AsyncOperation LoadLevelAsync(int index) { return SceneManagement.SceneManager.LoadSceneAsync(index); }
		public static void LoadLevelAdditive(string name) { SceneManagement.SceneManager.LoadScene(name, SceneManagement.LoadSceneMode.Additive); }
	}

	public static partial class PlayerPrefs
	{
		static Dictionary<string, string> values;
		public static string FilePath { get { return Path.Combine(Directory.GetCurrentDirectory(), "playerprefs.txt"); } }
		static Dictionary<string, string> Values
		{
			get
			{
				if (values == null)
				{
					values = new Dictionary<string, string>();
					if (File.Exists(FilePath))
						foreach (string line in File.ReadAllLines(FilePath))
						{
							int tab = line.IndexOf('\t');
							if (tab > 0) values[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
						}
				}
				return values;
			}
		}
		static void Set(string key, string value) { Values[key] = value; Save(); }
		public static void SetInt(string key, int value) { Set(key, "i" + value.ToString(CultureInfo.InvariantCulture)); }
		public static void SetFloat(string key, float value) { Set(key, "f" + value.ToString("R", CultureInfo.InvariantCulture)); }
		public static void SetString(string key, string value) { Set(key, "s" + value); }
		public static int GetInt(string key, int defaultValue = 0)
		{
			return Values.TryGetValue(key, out string v) && v[0] == 'i' ? int.Parse(v.Substring(1), CultureInfo.InvariantCulture) : defaultValue;
		}
		public static float GetFloat(string key, float defaultValue = 0f)
		{
			return Values.TryGetValue(key, out string v) && v[0] == 'f' ? float.Parse(v.Substring(1), CultureInfo.InvariantCulture) : defaultValue;
		}
		public static string GetString(string key, string defaultValue = "")
		{
			return Values.TryGetValue(key, out string v) && v[0] == 's' ? v.Substring(1) : defaultValue;
		}
		public static bool HasKey(string key) { return Values.ContainsKey(key); }
		public static void DeleteKey(string key) { Values.Remove(key); Save(); }
		public static void DeleteAll() { Values.Clear(); Save(); }
		public static void Save()
		{
			File.WriteAllLines(FilePath, Values.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
		}
		// Drops the cached values so the file is read again (a restart of the player).
		public static void Reload() { values = null; }
	}

	public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

	public static partial class Debug
	{
		public static bool isDebugBuild { get { return false; } }
		public static event Action<string, string, LogType> LogWritten;
		static void Write(LogType type, object message)
		{
			string text = message == null ? "Null" : message.ToString();
			string prefix = type == LogType.Log ? "" : type + ": ";
			Console.Out.WriteLine(prefix + text);
			LogWritten?.Invoke(text, type == LogType.Exception ? Environment.StackTrace : "", type);
		}
		public static void Log(object message) { Write(LogType.Log, message); }
		public static void Log(object message, Object context) { Write(LogType.Log, message); }
		public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
		public static void LogWarning(object message) { Write(LogType.Warning, message); }
		public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
		public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }
		public static void LogError(object message) { Write(LogType.Error, message); }
		public static void LogError(object message, Object context) { Write(LogType.Error, message); }
		public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }
		public static void LogException(Exception exception) { Write(LogType.Exception, exception); }
		public static void LogException(Exception exception, Object context) { Write(LogType.Exception, exception); }
		public static void DrawLine(Vector3 start, Vector3 end, Color color = default(Color), float duration = 0f, bool depthTest = true) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color = default(Color), float duration = 0f, bool depthTest = true) { }
		public static void Break() { }
	}

	// Gives a blank placeholder of the asked type (there is no art); a prefab set up by the player's table gets its scripts.
	public static partial class Resources
	{
		public static readonly Dictionary<string, Action<GameObject>> Prefabs = new Dictionary<string, Action<GameObject>>();
		// Sets up a prefab that the table above does not name (the player gives it the script named like the prefab).
		public static Action<string, GameObject> DefaultPrefab;
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
		public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
		public static Object Load(string path) { return Load(path, typeof(GameObject)); }
		public static Object Load(string path, Type type)
		{
			string key = type.FullName + ":" + path;
			if (loaded.TryGetValue(key, out Object o) && o) return o;
			if (type == typeof(Object)) type = typeof(GameObject);
			string leaf = path.Substring(path.LastIndexOf('/') + 1);
			if (type == typeof(GameObject))
			{
				var go = new GameObject(leaf, true);
				if (Prefabs.TryGetValue(path, out Action<GameObject> setup)) setup(go);
				else DefaultPrefab?.Invoke(path, go);
				o = go;
			}
			else if (typeof(Component).IsAssignableFrom(type)) o = ((GameObject)Load(path, typeof(GameObject))).GetComponent(type);
			else if (type == typeof(TextAsset)) o = new TextAsset("");
			else if (type == typeof(Texture2D) || type == typeof(Texture)) o = new Texture2D(2, 2);
			else o = (Object)Activator.CreateInstance(type, true);
			if (o != null) o.name = leaf;
			loaded[key] = o;
			return o;
		}
		public static T[] LoadAll<T>(string path) where T : Object { return new T[0]; }
		public static Object[] LoadAll(string path) { return new Object[0]; }
		public static void UnloadAsset(Object o) { }
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { isDone = true }; }
	}
}
