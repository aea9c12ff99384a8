/*
 * Overwrites the shadows, range, intensity and colour of the Light on this object once at start
 * with the inspector values.
 */
using UnityEngine;

public class ChangeLightAtRuntime : MonoBehaviour
{
	public float runtimeRange = 1.0f;
	public float runtimeIntensity = 1.0f;
	public LightShadows runtimeShadows;
	public Color runtimeColor = Color.white;

//	this is kind of a hack, if we need it or not, change the lights a little at runtime.
	//the editor stuff handles this across time and nvidia cards, but still need to have it here
	//to also make it work with ATI cards
	void Start()
	{
		// Needs a Light on the same GameObject; without one these assignments fail.
		Light light = gameObject.GetComponent<Light>();

		light.shadows = runtimeShadows;
		light.range = runtimeRange;
		light.intensity = runtimeIntensity;
		light.color = runtimeColor;
	}

	// Update is called once per frame
	void Update()
	{

	}
}
