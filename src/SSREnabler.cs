/*
 * Holds the screen-space reflection object of a camera rig; PostEffects.AddSSR activates it when a
 * skin asks for SSR.
 */
using UnityEngine;

public class SSREnabler : MonoBehaviour
{
	public GameObject ssr;
}
