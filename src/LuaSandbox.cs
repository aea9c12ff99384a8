/*
 * Makes the Lua states that mods ("Mod") and skins ("Skin") run in. Sandboxify takes away the file,
 * process, module and debug libraries; loadfile and dofile stay, but only read scripts inside the
 * current skin or mod folder. NewLua then registers the game's API as globals: the public methods of
 * SceneManager for both (a mod loads its own objects through them) and, for a mod, those of LuaMods
 * over them, under the method name or its [LuaGlobal] name. On* methods are the script's own callbacks
 * and are left to it, as are the runner's own entry points (DoCode, ...). print goes to the runner's
 * console, and wakeUpWaitingThreads(dt) resumes the coroutines that called wait(seconds) once that much
 * ride time has passed.
 * CheckLoadedObject(s) screens what a Lua asset bundle hands out: art only, no scripts.
 */
using System;
using System.IO;
using System.Reflection;
using LuaInterface;
using UnityEngine;
using Object = UnityEngine.Object;

public static class LuaSandbox
{
	private const string SandboxCode = @"return function(read)
		local load, pcall, assert = load, pcall, assert
		io, debug, package, require = nil, nil, nil, nil
		os = { time = os.time, clock = os.clock, date = os.date, difftime = os.difftime }
		function loadfile(file)
			local ok, text = pcall(read, file)
			if not ok then return nil, text end
			return load(text, '=' .. file)
		end
		function dofile(file)
			return assert(loadfile(file))()
		end
	end";

	private const string ThreadCode = @"
		local waiting, now = {}, 0
		local running, yield, resume = coroutine.running, coroutine.yield, coroutine.resume
		function wait(seconds)
			local co, main = running()
			if co == nil or main then error('wait can only be called from a coroutine', 2) end
			waiting[co] = now + (seconds or 0)
			return yield()
		end
		function wakeUpWaitingThreads(dt)
			now = now + dt
			local ready = {}
			for co, t in pairs(waiting) do
				if t <= now then ready[#ready + 1] = co end
			end
			for _, co in ipairs(ready) do
				waiting[co] = nil
				local ok, err = resume(co)
				if not ok then error(err, 0) end
			end
		end";

	private static readonly string[] RunnerMethods = { "DoCode", "LateLateUpdate", "ResetForNextScriptRun" };

	public static Lua NewLua(string name)
	{
		Lua lua = new Lua();
		Sandboxify(lua);
		SceneManager sm = SceneManager.Exists() ? SceneManager.instance : null;
		if (sm != null)
		{
			RegisterApi(lua, sm);
		}
		if (name == "Mod")
		{
			LuaMods mods = LuaMods.instance != null ? LuaMods.instance : Object.FindObjectOfType<LuaMods>();
			if (mods != null)
			{
				RegisterApi(lua, mods);
				lua.RegisterFunction("print", mods, typeof(LuaMods).GetMethod("printFromLua"));
			}
		}
		else
		{
			LuaController controller = Object.FindObjectOfType<LuaController>();
			if (controller != null)
			{
				lua.RegisterFunction("print", controller, typeof(LuaController).GetMethod("write"));
			}
		}
		lua.DoString(ThreadCode);
		return lua;
	}

	public static void Sandboxify(Lua lua)
	{
		LuaFunction read = lua.RegisterFunction("readscript", null, typeof(LuaSandbox).GetMethod("ReadScript", BindingFlags.NonPublic | BindingFlags.Static));
		lua["readscript"] = null;
		((LuaFunction)lua.DoString(SandboxCode)[0]).Call(read);
	}

	private static string ReadScript(string file)
	{
		string folder = CodeEditor.assetsPath;
		string path = Path.Combine(folder, file);
		CodeEditor.VerifyPathContains(folder, path);
		return File.ReadAllText(path);
	}

	private static void RegisterApi(Lua lua, object target)
	{
		foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
		{
			if (m.IsSpecialName || m.IsGenericMethodDefinition || m.Name.StartsWith("On", StringComparison.Ordinal) || Array.IndexOf(RunnerMethods, m.Name) >= 0)
			{
				continue;
			}
			LuaGlobalAttribute a = m.GetCustomAttribute<LuaGlobalAttribute>();
			lua.RegisterFunction(a != null && a.Name != null ? a.Name : m.Name, target, m);
		}
	}

	public static bool CheckLoadedObject<T>(T o) where T : Object
	{
		if (o == null || o is MonoBehaviour || o is ScriptableObject)
		{
			return false;
		}
		GameObject go = o as GameObject;
		if (go == null && o is Component)
		{
			go = (o as Component).gameObject;
		}
		return go == null || go.GetComponentsInChildren<MonoBehaviour>(true).Length == 0;
	}

	public static bool CheckLoadedObjects<T>(T[] objects) where T : Object
	{
		if (objects == null)
		{
			return false;
		}
		foreach (T o in objects)
		{
			if (!CheckLoadedObject(o))
			{
				return false;
			}
		}
		return true;
	}
}
