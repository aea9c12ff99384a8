/*
 * Keeps frame pacing in line with the scene. It survives scene loads and reapplies on every load.
 * Gameplay scenes take vsync and a frame-rate cap from player prefs; all other scenes force vsync
 * on with no cap.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class vSyncWatcher : MonoBehaviour
{
	public static vSyncWatcher instance;

	private void Awake()
	{
		Object.DontDestroyOnLoad(this);
		DoIt();
	}

	private void OnEnable()
	{
		UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading;
	}

	private void OnDisable()
	{
		UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;
	}

	private void OnLevelFinishedLoading(Scene scene, LoadSceneMode mode)
	{
		DoIt();
	}

	private void DoIt()
	{
		if (Application.loadedLevelName == "GameplayTricky" || Application.loadedLevelName == Game.GetGameplaySceneName())
		{
			if (PlayerPrefs.GetInt("Use Vsync", 0) > 0)
			{
				// Any positive pref value turns vsync on.
				QualitySettings.vSyncCount = 1;
			}
			else
			{
				QualitySettings.vSyncCount = 0;
			}
			// The pref holds an index, not a rate: 0 removes the cap and 3 gives 144. Values above
			// 6 leave the current rate unchanged.
			switch (PlayerPrefs.GetInt("TargetFrameRate", 0))
			{
			case 0:
				Application.targetFrameRate = -1;
				break;
			case 1:
				Application.targetFrameRate = 60;
				break;
			case 2:
				Application.targetFrameRate = 120;
				break;
			case 3:
				Application.targetFrameRate = 144;
				break;
			case 4:
				Application.targetFrameRate = 165;
				break;
			case 5:
				Application.targetFrameRate = 240;
				break;
			case 6:
				Application.targetFrameRate = 360;
				break;
			}
		}
		else
		{
			QualitySettings.vSyncCount = 1;
			Application.targetFrameRate = -1;
		}
	}
}
