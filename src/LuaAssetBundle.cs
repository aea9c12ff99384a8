using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;

public class LuaAssetBundle
{
	public sealed class LuaAssetBundleRequest : AsyncOperationWrapper<AssetBundleRequest>
	{
		public UnityEngine.Object asset { get { return LuaAssetBundle._Filter (_ao.asset); } }

		public UnityEngine.Object[] allAssets { get { return LuaAssetBundle._Filter (_ao.allAssets); } }

		public LuaAssetBundleRequest (AssetBundleRequest r)
			: base (r)
		{
		}
	}

	public sealed class LuaSceneRequest : AsyncOperationWrapper<AsyncOperation>
	{
		private readonly string _path;

		public string path { get { return _path; } }

		public Scene scene { get { return UnityEngine.SceneManagement.SceneManager.GetSceneByPath (_path); } }

		public LuaSceneRequest (AsyncOperation ao, string path)
			: base (ao)
		{
			if (path == null) {
				throw new ArgumentNullException ("path");
			}
			_path = path;
		}
	}

	public LuaAssetBundle (AssetBundle ab)
	{
		if (ab == null) {
			throw new ArgumentNullException ("ab");
		}
		_ab = ab;
	}

	#region Accessors
	private readonly AssetBundle _ab;

	public string name { get { return _ab.name; } set { _ab.name = value; } }

	public HideFlags hideFlags { get { return _ab.hideFlags; } set { _ab.hideFlags = value; } }

	public bool isStreamedSceneAssetBundle { get { return _ab.isStreamedSceneAssetBundle; } }

	public UnityEngine.Object mainAsset { get { return _Filter (_ab.mainAsset); } }
	#endregion Accessors

	#region Proxies
	private static T _Filter<T> (T o) where T : UnityEngine.Object
	{
		if (LuaSandbox.CheckLoadedObject (o)) {
			return o;
		}
		return default(T);
	}

	private static T[] _Filter<T> (T[] o) where T : UnityEngine.Object
	{
		if (LuaSandbox.CheckLoadedObjects (o)) {
			return o;
		}
		return null;
	}

	private static LuaAssetBundleRequest _Filter (AssetBundleRequest o)
	{
		return new LuaAssetBundleRequest (o);
	}
	#endregion Proxies

	public LuaSceneRequest LoadScene (string path)
	{
		if (path == null) {
			throw new ArgumentNullException ("path");
		}

		if (Array.IndexOf (_ab.GetAllScenePaths (), path) == -1) {
			throw new KeyNotFoundException ("Asset bundle does not contain the specified path: " + path);
		}

		return new LuaSceneRequest (UnityEngine.SceneManagement.SceneManager.LoadSceneAsync (path, LoadSceneMode.Additive), path);
	}

	#region Pass-throughs
	public int GetInstanceID ()
	{
		return _ab.GetInstanceID ();
	}

	public bool Contains (string name)
	{
		return _ab.Contains (name);
	}

	public void Unload (bool unloadAllLoadedObjects)
	{
		_ab.Unload (unloadAllLoadedObjects);
	}

	public string[] GetAllAssetNames ()
	{
		return _ab.GetAllAssetNames ();
	}

	public string[] GetAllScenePaths ()
	{
		return _ab.GetAllScenePaths ();
	}

	public UnityEngine.Object LoadAsset (string name)
	{
		return _Filter (_ab.LoadAsset (name));
	}

	public T LoadAsset<T> (string name) where T : UnityEngine.Object
	{
		return _Filter (_ab.LoadAsset<T> (name));
	}

	public UnityEngine.Object LoadAsset (string name, Type type)
	{
		return _Filter (_ab.LoadAsset (name, type));
	}

	public UnityEngine.Object[] LoadAssetWithSubAssets (string name)
	{
		return _Filter (_ab.LoadAssetWithSubAssets (name));
	}

	public T[] LoadAssetWithSubAssets<T> (string name) where T : UnityEngine.Object
	{
		return _Filter (_ab.LoadAssetWithSubAssets<T> (name));
	}

	public UnityEngine.Object[] LoadAssetWithSubAssets (string name, System.Type type)
	{
		return _Filter (_ab.LoadAssetWithSubAssets (name, type));
	}

	public UnityEngine.Object[] LoadAllAssets ()
	{
		return _Filter (_ab.LoadAllAssets ());
	}

	public T[] LoadAllAssets<T> () where T : UnityEngine.Object
	{
		return _Filter (_ab.LoadAllAssets<T> ());
	}

	public UnityEngine.Object[] LoadAllAssets (Type type)
	{
		return _Filter (_ab.LoadAllAssets (type));
	}

	public LuaAssetBundleRequest LoadAssetAsync (string name)
	{
		return _Filter (_ab.LoadAssetAsync (name));
	}

	public LuaAssetBundleRequest LoadAssetAsync<T> (string name)
	{
		return _Filter (_ab.LoadAssetAsync<T> (name));
	}

	public LuaAssetBundleRequest LoadAssetAsync (string name, Type type)
	{
		return _Filter (_ab.LoadAssetAsync (name, type));
	}

	public LuaAssetBundleRequest LoadAssetWithSubAssetsAsync (string name)
	{
		return _Filter (_ab.LoadAssetWithSubAssetsAsync (name));
	}

	public LuaAssetBundleRequest LoadAssetWithSubAssetsAsync<T> (string name)
	{
		return _Filter (_ab.LoadAssetWithSubAssetsAsync<T> (name));
	}

	public LuaAssetBundleRequest LoadAssetWithSubAssetsAsync (string name, Type type)
	{
		return _Filter (_ab.LoadAssetWithSubAssetsAsync (name, type));
	}

	public LuaAssetBundleRequest LoadAllAssetsAsync ()
	{
		return _Filter (_ab.LoadAllAssetsAsync ());
	}

	public LuaAssetBundleRequest LoadAllAssetsAsync<T> ()
	{
		return _Filter (_ab.LoadAllAssetsAsync<T> ());
	}

	public LuaAssetBundleRequest LoadAllAssetsAsync (Type type)
	{
		return _Filter (_ab.LoadAllAssetsAsync (type));
	}
	#endregion Pass-throughs
}
