/*
 * Finds the selected skin's and mode's folders, loads the skin's Lua script, and hands it to the
 * LuaController when track reshaping completes. Init builds the static paths once, from Start or
 * from the reshaping handler, and the static path helpers depend on it having run. Lua errors and
 * printed text arrive as messages and go to on-screen text objects. Backquote or Ctrl+F toggles a
 * console that shows the buffered skin output.
 */
using UnityEngine;
using System.IO;
using System.Linq;
using System.Collections.Generic;

public class CodeEditor : MonoBehaviour
{
	public LuaController controller;
	public TextAsset luaScript;

	public GameObject outputMarker;
	public GameObject outputText;
	public GameObject outputTextMod;
	public GameObject lobbyWebWindow;

	public GameObject skinDevOutputText;
	public GameObject modDevOutputText;
	private GUITextCoach skinDevOutputCoach;

	string liveCode;
	string filePath;
	string output = string.Empty;
	string prevLoadedCode = string.Empty;
	
	System.DateTime luaWriteTime;
	
	bool hasRun = false;
	static string _skinPath;
	static string _modPath;
	public static bool editorOpen = false;
	
	bool initialized = false;

	public static bool highwayBuilt = false;
	float reloadTicker = 0f;
	
	//determines if lua has thrown an error - don't print another error if it has
	string luaModError1;
	/// <summary>
	/// Each error field stays null until the first error, after which later errors of that kind are
	/// ignored.
	/// </summary>
	string luaSkinError1;

	int maxNumskinConsoleTexts = 40;
	Queue<string> skinConsoleTexts = new Queue<string>();
	
	Vector2 scrollPosition;

	public static string skinPath
	{
		get{
			return _skinPath;
		}

	}

	public static string modPath
	{
		get{
			return _modPath;
		}

	}

	/// <summary>
	/// The mod folder while the scene loads from it, otherwise the skin folder; both end in a slash
	/// after Init.
	/// </summary>
	public static string assetsPath
	{
		get{

			if (SceneManager.isLoadingFromModFolder)
				return _modPath;

			return _skinPath;
		}
	}

	public static string absoluteAssetPath(string path, bool accept_www = true)
	{
		if (accept_www)
		{
			if (path.StartsWith("https://"))
				return path;
		}

		path = assetsPath + path;

		return path;
	}

	/// <summary>
	/// Both paths are normalised, and the base gets a trailing separator so a sibling folder
	/// sharing its prefix does not match. Example: base "/game/skin" and path "/game/skin/../x"
	/// give "/game/skin/" and "/game/x", so it throws.
	/// </summary>
	public static void VerifyPathContains(string base_folder, string path)
	{
		base_folder = Path.GetFullPath(base_folder + Path.DirectorySeparatorChar);
		path = Path.GetFullPath(path);

		if (!path.StartsWith(base_folder, System.StringComparison.Ordinal))
		{
			throw new FileNotFoundException("Path is outside the main folder.", path);
		}
	}
	
	void Start()
	{
		Init();
	}

	// had to use something dumb to remove issues where the path had multiple slashes
	public static string CleanupPath_RemoveExtraSlashes(string path)
	{
		// Replace leaves a pair when three slashes run together, so it loops: "a///b" becomes
		// "a//b" then "a/b".
		string cleaned_path = string.Copy(path);
		while(cleaned_path.Contains(@"\\"))
		{
			cleaned_path = cleaned_path.Replace(@"\\", @"\");
		}
		while(cleaned_path.Contains(@"//"))
		{
			cleaned_path = cleaned_path.Replace(@"//", @"/");
		}
		return cleaned_path;
	}
	

	/// <summary>
	/// The initialized flag lets Start and OnTrackReshapingComplete both call this without
	/// recomputing paths.
	/// </summary>
	void Init()
	{
		if (initialized)
			return;

		int skinString_lastSlashLocation = RingDesignManager.selectedSkinRelativePath.Length;

		// obtain file details
		skinString_lastSlashLocation = RingDesignManager.selectedSkinRelativePath.LastIndexOf('/');

		// crop skin after the last slash to fetch skin name

		string skinName = RingDesignManager.selectedSkinRelativePath.Substring(skinString_lastSlashLocation + 1);

		//What is the last slash in this instance of the game? we need to crop it out
		int currentPath_lastSlashLocation = Application.dataPath.LastIndexOf('/');
		
		// create final skinPath (where lua skins are)
		_skinPath = Application.dataPath.Substring(0, currentPath_lastSlashLocation) + "/" + RingDesignManager.selectedSkinRelativePath + "/";
		// Cutting dataPath at its last slash gives the folder holding the data folder, e.g.
		// "/games/X/X_Data" gives "/games/X".
		_modPath = Application.dataPath.Substring(0, currentPath_lastSlashLocation) + "/mods/" + ModeSelect.selectedModeScript.relativePath + "/";
		// On macOS the folder is taken two directories above the data folder instead.
		if(Application.platform == RuntimePlatform.OSXPlayer){

			_skinPath
				= new DirectoryInfo(Application.dataPath).Parent.Parent.FullName + "/" + RingDesignManager.selectedSkinRelativePath + "/";
			_modPath
				= new DirectoryInfo(Application.dataPath).Parent.Parent.FullName + "/mods/" + ModeSelect.selectedModeScript.relativePath + "/";
		}

		_skinPath = CleanupPath_RemoveExtraSlashes(_skinPath);
		_modPath = CleanupPath_RemoveExtraSlashes(_modPath);

		// final path join
		filePath = absoluteAssetPath(skinName + ".lua", false).Replace ("\\", "/");

		// On these platforms the file name is looked up case-insensitively.
		if (Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.Android)
		{
			filePath = Loader.FindLocalFilePath_SearchCaseInsensitive(filePath);
		}

		if (!File.Exists(filePath))
		{
			Debug.LogError("skin script not found:" + filePath);
			// A missing script leaves empty code, which ReloadCode still passes on the first run.
			liveCode = string.Empty;
		}
		else
		{
			luaWriteTime = File.GetLastWriteTime(filePath);
			liveCode = File.ReadAllText(filePath);
		}
		
		if(Game.Instance.loopGameplay){
			editorOpen = true;
		}
		
		initialized = true;
	}
	
	void OnEnable()
	{
		Messenger<TrackServer.Node[]>.AddListener ("TrackReshapingComplete", OnTrackReshapingComplete);
		Messenger<string>.AddListener("LuaModError", OnLuaModError);
		Messenger<string>.AddListener("LuaSkinError", OnLuaSkinError);
		Messenger<string>.AddListener("LuaSkinPrintText", OnLuaSkinPrintText);
	}


	void OnDisable()
	{
		Messenger<TrackServer.Node[]>.RemoveListener ("TrackReshapingComplete", OnTrackReshapingComplete);
		Messenger<string>.RemoveListener("LuaModError", OnLuaModError);
		Messenger<string>.RemoveListener("LuaSkinError", OnLuaSkinError);
		Messenger<string>.RemoveListener("LuaSkinPrintText", OnLuaSkinPrintText);
	}

	void OnTrackReshapingComplete(TrackServer.Node[] rings)
	{
		Init ();
		highwayBuilt = true;
		hasRun = true;
		
		bool run_as_first_run = true;
		// PROFILE PERFORMANCE
		float t0 = Time.realtimeSinceStartup;
		ReloadCode(liveCode, filePath, run_as_first_run);
		float t1 = Time.realtimeSinceStartup;
		Debug.Log("Lua, time spent CodeEditor.ReloadCode:" + (t1 - t0).ToString());
	}
	
	void Update ()
	{
		if (!string.IsNullOrEmpty(controller.syntaxError))
			output = controller.syntaxError;
		else if (!string.IsNullOrEmpty(controller.runtimeError))
			output = controller.runtimeError;
		
		bool previous_editorOpen = editorOpen;
		// && binds before ||, so backquote alone or Ctrl+F toggles.
		if(Input.GetKeyDown(KeyCode.BackQuote) || Input.GetKeyDown(KeyCode.F) && Input.GetKey(KeyCode.LeftControl))
		{
			// toggle the editor
			editorOpen = !editorOpen;

			if (Application.isEditor)
				Screen.lockCursor = !editorOpen;


			Game.Instance.loopGameplay = editorOpen;
		}
		
		// Perform the print
		if(previous_editorOpen != editorOpen)
		{
			PrintSkinOutputTextToConsole(editorOpen);
		}

		ShowOutput();
	}

	/// <summary>
	/// isFirstRun is set on SceneManager before the Lua runs; later calls skip DoCode when the text
	/// matches the last loaded code.
	/// </summary>
	void ReloadCode (string code, string path, bool isFirstRun)
	{
		Debug.Log("ReloadCode");

		// the first run requires special considerations as in the track isn't loaded
		SceneManager.instance.isFirstRun = isFirstRun;

		// only reload this part if something has changed
		if(isFirstRun || string.Compare(code, prevLoadedCode) != 0){
			prevLoadedCode = string.Copy(code);

			controller.DoCode (code, path);
		}
	}

	/// <summary>
	/// Only the first mod error is shown; it hides the lobby web window and shows the mod output
	/// text.
	/// </summary>
	void OnLuaModError(string luaModError)
	{
		if(luaModError1 == null){
			lobbyWebWindow.SetActive(false);
			luaModError1 = luaModError;
			outputTextMod.SetActive(true);
			outputTextMod.BroadcastMessage("SetText", "mod error:" + luaModError, SendMessageOptions.DontRequireReceiver);
		}
	}

	void OnLuaSkinPrintText(string txt)
	{
		// Keeps the newest 40 lines, dropping the oldest.
		skinConsoleTexts.Enqueue(txt);
		while(skinConsoleTexts.Count > maxNumskinConsoleTexts)
		{
			skinConsoleTexts.Dequeue();
		}

		PrintSkinOutputTextToConsole(editorOpen);
	}

	void PrintSkinOutputTextToConsole(bool showText)
	{
		// Print skin output texts
		// upon opening:
		if(showText)
		{
			skinDevOutputText.SetActive(true);

			if(skinDevOutputCoach == null)
			{
				skinDevOutputCoach = skinDevOutputText.GetComponent<GUITextCoach>();
			}

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Reversed so the newest line is printed first.
			foreach (string txt in skinConsoleTexts.Reverse())
			{
				sb.Append(txt);
				sb.Append("\n");
			}
			skinDevOutputCoach.SetTheText(sb.ToString());
		}
		// upon closing:
		else
		{
			skinDevOutputText.SetActive(false);
		}
	}
	
	void OnLuaSkinError(string luaSkinError)
	{
		if(luaSkinError1 == null){
			lobbyWebWindow.SetActive(false);
			luaSkinError1 = luaSkinError;
			outputMarker.SetActive(true);
			outputText.SetActive(true);
			outputText.BroadcastMessage("SetText", "skin error:" + luaSkinError, SendMessageOptions.DontRequireReceiver);
		}
	}
	
	/// <summary>
	/// Called every frame, so the marker that OnLuaSkinError turns on stays visible only while the
	/// editor is open.
	/// </summary>
	void ShowOutput()
	{
		if (!editorOpen)
		{
			outputMarker.SetActive(false);
			return;
		}
		
		outputMarker.SetActive(true);
	}
}
