/*
 * Hands a Lua script an engine AsyncOperation without the operation itself: the script can watch
 * isDone and progress and set the scene activation and priority; subclasses (LuaAssetBundle's
 * requests) reach the wrapped operation through _ao to filter what it loaded.
 */
using UnityEngine;

public class AsyncOperationWrapper<T> where T : AsyncOperation
{
	protected readonly T _ao;

	public AsyncOperationWrapper(T ao)
	{
		if (ao == null)
		{
			throw new System.ArgumentNullException("ao");
		}
		_ao = ao;
	}

	public bool isDone { get { return _ao.isDone; } }

	public float progress { get { return _ao.progress; } }

	public bool allowSceneActivation { get { return _ao.allowSceneActivation; } set { _ao.allowSceneActivation = value; } }

	public int priority { get { return _ao.priority; } set { _ao.priority = value; } }
}
