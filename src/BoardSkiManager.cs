/*
 * Shows the rider's board or skis: the skis when CharacterManager.useSkis is set (by the mode), else
 * the board. Applied at start and again at each GameplayStart, once the mode has set its options.
 */
using UnityEngine;

public class BoardSkiManager : MonoBehaviour
{
	public GameObject board;
	public GameObject skis;

	void OnEnable()
	{
		Messenger.AddListener("GameplayStart", Apply);
	}

	void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart", Apply);
	}

	void Start()
	{
		Apply();
	}

	void Apply()
	{
		bool useSkis = CharacterManager.Instance.useSkis;
		if (board != null)
			board.SetActive(!useSkis);
		if (skis != null)
			skis.SetActive(useSkis);
	}
}
