/*
 * Ties an object that skin code built to that code. The killswitch stores itself in the Lua global of
 * its name, with the parameters it was built from; when the skin code runs again, an unchanged call
 * keeps the object (its watcher gets the new keep-alive code) and a changed one builds it anew. After
 * the run ("CheckKeepAlive") every watcher whose code is stale sends its object to the DeathRow.
 */
using UnityEngine;
using LuaInterface;

public class Killswitch
{
	public KillswitchWatcher watcher;

	private string globalName;
	private string allParams;
	private GameObject _go;

	public GameObject go
	{
		get { return _go; }
		set
		{
			_go = value;
			if (value != null)
			{
				watcher = value.GetComponent<KillswitchWatcher>() ?? value.AddComponent<KillswitchWatcher>();
				watcher.keepAliveCode = LuaController.keepAliveCode;
			}
		}
	}

	public Killswitch(string globalName, string allParams, Lua lua)
	{
		this.globalName = globalName;
		this.allParams = allParams;
		lua[globalName] = this;
	}

	public bool ParametersChanged(string globalName, string allParams)
	{
		return this.globalName != globalName || this.allParams != allParams;
	}
}
