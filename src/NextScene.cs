/*
 * Loads named scenes on request, and when autoLoadAfterDelay is set, loads nextSceneName once,
 * delay seconds after Start.
 */
using UnityEngine;

public class NextScene : MonoBehaviour
{
	public bool autoLoadAfterDelay;

	public float delay;

	public string nextSceneName;

	public string previousSceneName;

	public void LoadNextScene()
	{
		Application.LoadLevel(nextSceneName);
	}

	public void LoadPreviousScene()
	{
		Application.LoadLevel(previousSceneName);
	}

	private void Start()
	{
		if (autoLoadAfterDelay)
		{
			Invoke("LoadNextScene", delay);
		}
	}
}
