/*
 * Builds one screen from screenPrefab for each viewport definition, placed by its position,
 * rotation and scale under this transform. Every new definition replaces all earlier screens. At
 * gameplay start, stored definitions are reused when cameras render to texture.
 */
using System.Collections.Generic;
using static LuaMods;
using UnityEngine;

public class VisualizerScreens : MonoBehaviour
{
	public GameObject screenPrefab;

	private List<GameObject> screens;

	private void OnEnable()
	{
		Messenger<List<NOTATRANSFORM>>.AddListener("DefineVisualizerViewports", OnDefineVisualizerViewports);
		Messenger.AddListener("GameplayStart", OnGameplayStart);
	}

	private void OnDisable()
	{
		Messenger<List<NOTATRANSFORM>>.RemoveListener("DefineVisualizerViewports", OnDefineVisualizerViewports);
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
	}

	private void OnGameplayStart()
	{
		if (Game.Instance.visualizerTransforms != null && Game.Instance.renderGameCamerasToTexture)
		{
			OnDefineVisualizerViewports(Game.Instance.visualizerTransforms);
		}
	}

	private void OnDefineVisualizerViewports(List<NOTATRANSFORM> tables)
	{
		if (screens != null)
		{
			foreach (GameObject screen in screens)
			{
				// Clears earlier screens before rebuilding, so repeated definitions never stack
				// screens; an empty list leaves none.
				Object.Destroy(screen);
			}
		}
		screens = new List<GameObject>();
		foreach (NOTATRANSFORM table in tables)
		{
			GameObject gameObject = Object.Instantiate(screenPrefab);
			gameObject.transform.parent = base.transform;
			gameObject.transform.localPosition = table.pos;
			gameObject.transform.localRotation = table.rot;
			gameObject.transform.localScale = table.scale;
			screens.Add(gameObject);
		}
	}
}
