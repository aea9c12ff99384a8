/*
 * A menu drawn by a Coherent UI web view; Hide and Show turn its object off and on.
 */
using UnityEngine;

public class CoherentUIMenu : MonoBehaviour
{
	public void Hide()
	{
		gameObject.SetActive(false);
	}

	public void Show()
	{
		gameObject.SetActive(true);
	}
}
