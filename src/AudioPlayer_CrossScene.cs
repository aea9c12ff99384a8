/*
 * The audio player that lives through scene changes; UIGamepadManager creates the one instance from
 * its Resources prefab.
 */
using UnityEngine;

public class AudioPlayer_CrossScene : MonoBehaviour
{
	public static AudioPlayer_CrossScene instance;

	void Awake()
	{
		DontDestroyOnLoad(gameObject);
	}
}
