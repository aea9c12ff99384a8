/*
 * Passes gamepad input to a Coherent UI web page; while gamepadWebInputActive is set, the gamepad
 * drives the page and UIGamepadManager leaves the menus alone.
 */
using UnityEngine;

public class CoherentGamepadInjector : MonoBehaviour
{
	public static bool gamepadWebInputActive;
}
