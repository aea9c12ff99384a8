// Stand-in for the Unity engine's Animator, Animation, TextAsset and AssetBundle: plain holders; a bundle holds no assets.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public partial class Animator : Behaviour
	{
		readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
		public float speed { get; set; } = 1f;
		public void SetBool(string name, bool value) { bools[name] = value; }
		public bool GetBool(string name) { return bools.TryGetValue(name, out bool v) && v; }
		public void Play(string stateName) { Play(stateName, -1, 0f); }
		public void Play(string stateName, int layer, float normalizedTime) { }
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return default(AnimatorStateInfo); }
		public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return default(AnimatorStateInfo); }
		public bool IsInTransition(int layerIndex) { return false; }
	}

	public struct AnimatorStateInfo
	{
		public float normalizedTime { get { return 0f; } }
		public bool IsTag(string tag) { return false; }
	}

	public partial class Animation : Behaviour
	{
		public bool Play(string animation) { return false; }
		public void Stop() { }
	}

	public partial class TextAsset : Object
	{
		byte[] data = new byte[0];
		public TextAsset() { }
		public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
		public string text { get { return System.Text.Encoding.UTF8.GetString(data); } }
		public byte[] bytes { get { return data; } }
	}

	public partial class AssetBundleRequest : AsyncOperation
	{
		internal AssetBundleRequest() { isDone = true; }
		public Object asset { get { return null; } }
		public Object[] allAssets { get { return new Object[0]; } }
	}

	public partial class AssetBundle : Object
	{
		public static AssetBundle LoadFromFile(string path)
		{
			return File.Exists(path) ? new AssetBundle { name = Path.GetFileNameWithoutExtension(path) } : null;
		}

		public static AssetBundle LoadFromMemory(byte[] binary)
		{
			return binary == null || binary.Length == 0 ? null : new AssetBundle();
		}

		public bool isStreamedSceneAssetBundle { get { return false; } }
		public Object mainAsset { get { return null; } }
		public bool Contains(string name) { return false; }
		public string[] GetAllAssetNames() { return new string[0]; }
		public string[] GetAllScenePaths() { return new string[0]; }
		public void Unload(bool unloadAllLoadedObjects) { }
		public Object LoadAsset(string name) { return null; }
		public Object LoadAsset(string name, Type type) { return null; }
		public T LoadAsset<T>(string name) where T : Object { return null; }
		public Object[] LoadAssetWithSubAssets(string name) { return new Object[0]; }
		public Object[] LoadAssetWithSubAssets(string name, Type type) { return new Object[0]; }
		public T[] LoadAssetWithSubAssets<T>(string name) where T : Object { return new T[0]; }
		public Object[] LoadAllAssets() { return new Object[0]; }
		public Object[] LoadAllAssets(Type type) { return new Object[0]; }
		public T[] LoadAllAssets<T>() where T : Object { return new T[0]; }
		public AssetBundleRequest LoadAssetAsync(string name) { return new AssetBundleRequest(); }
		public AssetBundleRequest LoadAssetAsync(string name, Type type) { return new AssetBundleRequest(); }
		public AssetBundleRequest LoadAssetAsync<T>(string name) { return new AssetBundleRequest(); }
		public AssetBundleRequest LoadAssetWithSubAssetsAsync(string name) { return new AssetBundleRequest(); }
		public AssetBundleRequest LoadAssetWithSubAssetsAsync(string name, Type type) { return new AssetBundleRequest(); }
		public AssetBundleRequest LoadAssetWithSubAssetsAsync<T>(string name) { return new AssetBundleRequest(); }
		public AssetBundleRequest LoadAllAssetsAsync() { return new AssetBundleRequest(); }
		public AssetBundleRequest LoadAllAssetsAsync(Type type) { return new AssetBundleRequest(); }
		public AssetBundleRequest LoadAllAssetsAsync<T>() { return new AssetBundleRequest(); }
	}
}
