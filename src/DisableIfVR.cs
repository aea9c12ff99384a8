/*
 * Exposes a targets array for the Inspector; Start leaves everything unchanged.
 */
using UnityEngine;
using UnityEngine.SceneManagement;



public class DisableIfVR : MonoBehaviour
{
	public GameObject[] targets;

	void Start()
	{
	}
}
