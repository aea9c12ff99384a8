// The console player: builds the first scene (the object holding PrePreLoader), runs the frame loop headless until
// Application.Quit or a limit, and builds each scene that the game loads from the table in Scenes.cs.
// Its own flags: --frames N, --seconds S (limits; all times here count from the start, on the
// frames' clock, which goes on while the game is paused), --fast (frames not paced to 60 a second),
// --folder DIR (the working folder), --song PATH (picks that song in the hub, as the song browser does),
// --launch [N] (then presses the hub's launch button, at each of the first N visits to the hub; 1 without N), --at SECONDS KEY (presses a key at that
// time), --screen SECONDS (prints the texts and the buttons that show on the screen at that time),
// --click SECONDS NAME[#N] (clicks the button of that name or label, the N-th of them that shows), --type SECONDS TEXT (types
// the text on the keyboard), --host NAME=http://127.0.0.1:PORT (the engine's WWW sends that host's requests to the address given).
// Every argument is also passed on to the game's command line.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		bool realtime = true;
		int launches = 0;
		string song = null;
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == "--frames" && i + 1 < args.Length) EngineLoop.frameLimit = int.Parse(args[++i]);
			else if (args[i] == "--seconds" && i + 1 < args.Length) EngineLoop.timeLimit = Seconds(args[++i]);
			else if (args[i] == "--fast") realtime = false;
			else if (args[i] == "--song" && i + 1 < args.Length) song = Path.GetFullPath(args[++i]);
			else if (args[i] == "--launch")
			{
				launches = 1;
				if (i + 1 < args.Length && int.TryParse(args[i + 1], out int n)) { launches = n; i++; }
			}
			else if (args[i] == "--at" && i + 2 < args.Length)
			{
				var key = (KeyCode)Enum.Parse(typeof(KeyCode), args[i + 2], true);
				EngineLoop.Schedule(Seconds(args[i + 1]), () => Input.SetKey(key, true));
				EngineLoop.Schedule(Seconds(args[i + 1]) + 0.1f, () => Input.SetKey(key, false));
				i += 2;
			}
			else if (args[i] == "--screen" && i + 1 < args.Length)
				EngineLoop.Schedule(Seconds(args[++i]), PrintScreen);
			else if (args[i] == "--click" && i + 2 < args.Length)
			{
				string name = args[i + 2];
				EngineLoop.Schedule(Seconds(args[i + 1]), () => Click(name));
				i += 2;
			}
			else if (args[i] == "--type" && i + 2 < args.Length)
			{
				string text = args[i + 2];
				EngineLoop.Schedule(Seconds(args[i + 1]), () => Input.inputString = text);
				i += 2;
			}
			else if (args[i] == "--host" && i + 1 < args.Length && args[i + 1].Contains('='))
			{
				string[] host = args[++i].Split('=', 2);
				WWW.hosts[host[0]] = host[1];
			}
			else if (args[i] == "--folder" && i + 1 < args.Length)
			{
				Directory.CreateDirectory(args[++i]);
				Directory.SetCurrentDirectory(args[i]);
				Application.SetBaseFolder(Directory.GetCurrentDirectory());
			}
		}
		InstallContent(Path.Combine(AppContext.BaseDirectory, "content"), Directory.GetCurrentDirectory());
		Scenes.Register();
		UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
		{
			if (scene.name != "Hub" || song == null) return;
			string path = song;
			bool launch = launches-- > 0;
			if (launches <= 0) song = null;
			EngineLoop.Schedule(1f, () =>
			{
				Debug.Log("Player: picking song " + path);
				Song picked = SongBrowser_FileSystem.GetSong(path);
				if (picked == null) { Debug.Log("Player: no song file at " + path); return; }
				Music.Instance.SetCurrentSong(picked);
				if (launch) EngineLoop.Schedule(0.5f, () => NavFrame.instance.GoToScene_Gameplay());
			});
		};
		UnityEngine.SceneManagement.SceneManager.LoadNow(Scenes.First);
		var pace = System.Diagnostics.Stopwatch.StartNew();
		int frames = 0;
		while (EngineLoop.Frame())
		{
			frames++;
			if (realtime)
			{
				double wait = frames / 60.0 - pace.Elapsed.TotalSeconds;
				if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
			}
		}
		Console.Out.WriteLine("Player stopped after " + Time.frameCount + " frames, " + Time.unscaledTime.ToString("0.00") + " s.");
		Console.Out.Flush();
		return 0;
	}

	static float Seconds(string arg) { return float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture); }

	// What a renderer would draw as text: each active text element with its object's name.
	static void PrintScreen()
	{
		Console.Out.WriteLine("Player: screen at " + Time.unscaledTime.ToString("0.00") + " s:");
		foreach (Component c in UnityEngine.Object.FindObjectsOfType<Component>())
		{
			string text = Text(c);
			if (!string.IsNullOrEmpty(text)) Console.Out.WriteLine("  " + c.name + ": " + text.Replace("\n", " | "));
		}
		Console.Out.WriteLine("  buttons: " + string.Join(", ", Buttons().Select(b => (b.gameObject.name, label: Label(b))).Select(b => b.name + (b.label == null ? "" : " \"" + b.label + "\""))));
	}

	static string Text(Component c)
	{
		return c is GUIText g ? g.text : c is TextMesh m ? m.text : c is SpriteText s ? s.Text : c is UnityEngine.UI.Text t ? t.text : null;
	}

	// The first text that shows on the button.
	static string Label(IUIObject button)
	{
		return button.gameObject.GetComponentsInChildren<Component>().Select(Text).FirstOrDefault(t => !string.IsNullOrEmpty(t));
	}

	static IUIObject[] Buttons()
	{
		return UnityEngine.Object.FindObjectsOfType<Component>().OfType<IUIObject>().ToArray();
	}

	// What a mouse click on a button does: a tap on the N-th showing button of that name or label (the first without #N).
	static void Click(string name)
	{
		int n = 1, hash = name.LastIndexOf('#');
		if (hash > 0 && int.TryParse(name.Substring(hash + 1), out n)) name = name.Substring(0, hash);
		IUIObject button = Buttons().Where(b => b.gameObject.name == name || Label(b) == name).Skip(n - 1).FirstOrDefault();
		Console.Out.WriteLine("Player: clicking " + name + (button == null ? ": not showing" : ""));
		if (button != null) button.OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP });
	}

	// The game's default mode and skin ship beside it (mods/, skins/ in the install folder): copy what is missing.
	static void InstallContent(string from, string to)
	{
		if (!Directory.Exists(from)) return;
		foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(to, Path.GetRelativePath(from, file));
			if (File.Exists(target)) continue;
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target);
		}
	}
}
