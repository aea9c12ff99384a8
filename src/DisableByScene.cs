/*
 * Shows or hides the target each time a scene finishes loading: hidden in GameplayTricky or the
 * scene Game.GetGameplaySceneName returns, and shown in any other scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;



public class DisableByScene : MonoBehaviour
{
	public enum dbstype {
		disable_game_frametester,
		disable_game
	};
	public dbstype mode;
	public GameObject target;



	void OnEnable()
	{
		// The handler is subscribed only while enabled, and OnDisable removes it, so a disabled or
		// destroyed object gets no load events.
		UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading;
	}

	void OnDisable()
	{
		UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;
	}

	void OnLevelFinishedLoading(Scene scene, LoadSceneMode sceneMode)
	{

		switch(mode)
		{
		case dbstype.disable_game_frametester:
			if(Application.loadedLevelName == "GameplayTricky" || Application.loadedLevelName == Game.GetGameplaySceneName())
			{
				target.SetActive( false );
			}
			else
			{
				target.SetActive( true );
			}
			break;
		case dbstype.disable_game:
			if(Application.loadedLevelName == "GameplayTricky" || Application.loadedLevelName == Game.GetGameplaySceneName())
			{
				target.SetActive( false );
			}
			else
			{
				target.SetActive( true );
			}
			break;

		}
	}

}
