/*
 * Spawns the ModeSelect prefab from Resources and starts its Init coroutine, placing the list at
 * modeListPosition; later calls reuse the instance while its scroll list root still exists.
 */
using UnityEngine;

public class ModeSelectorLoader : MonoBehaviour
{
	public bool loadOnStart = true;

	public Vector3 modeListPosition;

	[HideInInspector]
	public ModeSelect modeSelect;

	private void Start()
	{
		if (loadOnStart)
		{
			InitIfNeeded();
		}
	}

	public void InitIfNeeded()
	{
		if (modeSelect == null || modeSelect.scrollListRootGO == null)
		{
			// The shared static position is set before the prefab is created and before its Init
			// coroutine starts.
			ModeSelect.listPosition = modeListPosition;
			GameObject gameObject = (GameObject)Object.Instantiate(Resources.Load("ModeSelect"));
			modeSelect = gameObject.GetComponentInChildren<ModeSelect>();
			StartCoroutine(modeSelect.Init());
		}
	}
}
