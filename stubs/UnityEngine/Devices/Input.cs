// Stand-in for the Unity engine's input and display devices: Input (driven by setters), KeyCode, Screen, Cursor, SystemInfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public enum KeyCode
	{
		Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Period = 46, Slash = 47,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		Semicolon = 59, LeftBracket = 91, RightBracket = 93, BackQuote = 96,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad8 = 264, KeypadEnter = 271,
		UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, LeftControl = 306, LeftAlt = 308
	}

	public static partial class Input
	{
		class Switches<T>
		{
			public readonly HashSet<T> held, down, up;
			public Switches(IEqualityComparer<T> cmp = null) { held = new HashSet<T>(cmp); down = new HashSet<T>(cmp); up = new HashSet<T>(cmp); }
			public void Set(T k, bool pressed)
			{
				if (pressed ? held.Add(k) : held.Remove(k)) (pressed ? down : up).Add(k);
			}
			public void EndFrame() { down.Clear(); up.Clear(); }
		}

		static readonly Switches<KeyCode> keys = new Switches<KeyCode>();
		static readonly Switches<int> mouse = new Switches<int>();
		static readonly Switches<string> buttons = new Switches<string>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, float> axes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, KeyCode> keyNames = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
		{
			{ "space", KeyCode.Space }, { "return", KeyCode.Return }, { "escape", KeyCode.Escape },
			{ "up", KeyCode.UpArrow }, { "down", KeyCode.DownArrow }, { "left", KeyCode.LeftArrow }, { "right", KeyCode.RightArrow }
		};

		public static Vector3 mousePosition { get; set; }
		public static string inputString { get; set; } = "";
		public static int touchCount { get { return 0; } }
		public static bool anyKey { get { return keys.held.Count > 0 || mouse.held.Count > 0 || buttons.held.Count > 0; } }

		public static void SetKey(KeyCode key, bool pressed) { keys.Set(key, pressed); }
		public static void SetMouseButton(int button, bool pressed) { mouse.Set(button, pressed); }
		public static void SetButton(string buttonName, bool pressed) { buttons.Set(buttonName, pressed); }
		public static void SetAxis(string axisName, float value) { axes[axisName] = value; }

		public static void EndFrame()
		{
			keys.EndFrame();
			mouse.EndFrame();
			buttons.EndFrame();
			inputString = "";
		}

		static KeyCode KeyByName(string name)
		{
			if (keyNames.TryGetValue(name, out KeyCode k)) return k;
			if (name.Length == 1) return (KeyCode)char.ToLowerInvariant(name[0]);
			throw new ArgumentException("Input Key named: " + name + " is unknown");
		}

		public static bool GetKey(KeyCode key) { return keys.held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return keys.down.Contains(key); }
		public static bool GetKeyDown(string name) { return keys.down.Contains(KeyByName(name)); }
		public static bool GetKeyUp(KeyCode key) { return keys.up.Contains(key); }
		public static bool GetMouseButton(int button) { return mouse.held.Contains(button); }
		public static bool GetMouseButtonDown(int button) { return mouse.down.Contains(button); }
		public static bool GetMouseButtonUp(int button) { return mouse.up.Contains(button); }
		public static bool GetButtonDown(string buttonName) { return buttons.down.Contains(buttonName); }
		public static bool GetButtonUp(string buttonName) { return buttons.up.Contains(buttonName); }
		public static float GetAxis(string axisName) { return axes.TryGetValue(axisName, out float v) ? v : 0f; }
		public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }
		public static string[] GetJoystickNames() { return new string[0]; }
	}

	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
	}

	public static partial class Screen
	{
		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;
		public static bool fullScreen { get; set; } = true;
		public static bool lockCursor { get; set; }
		public static Resolution currentResolution { get { return new Resolution { width = 1920, height = 1080 }; } }
		public static Resolution[] resolutions
		{
			get { return new[] { (1280, 720), (1366, 768), (1600, 900), (1920, 1080) }.Select(r => new Resolution { width = r.Item1, height = r.Item2 }).ToArray(); }
		}

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}
	}

	public static partial class Cursor
	{
		public static bool visible { get; set; } = true;
	}

	public static partial class SystemInfo
	{
		public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
		public static int processorCount { get { return Environment.ProcessorCount; } }
		public static string processorType
		{
			get
			{
				try
				{
					string line = File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name")) : null;
					if (line != null) return line.Substring(line.IndexOf(':') + 1).Trim();
				}
				catch (IOException) { }
				return RuntimeInformation.ProcessArchitecture.ToString();
			}
		}
		public static string graphicsDeviceVersion { get { return "Stand-in 1.0"; } }
		public static int graphicsMemorySize { get { return 1024; } }
		public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20); } }
		public static bool supportsImageEffects { get { return true; } }
		public static bool SupportsTextureFormat(TextureFormat format) { return true; }
	}
}
