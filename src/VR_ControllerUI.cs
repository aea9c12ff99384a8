/*
 * The VR hand-controller menu: which hub panel it is driving. The hub, loaders and pause menu set
 * currentState; NavFrame writes _currentState directly.
 */
using UnityEngine;

public class VR_ControllerUI : MonoBehaviour
{
	public enum ShieldHubState
	{
		songs,
		shields,
		modesskins,
		scores,
		videopreloading,
		finishingsongload
	}

	public static ShieldHubState _currentState;

	public static ShieldHubState currentState
	{
		get { return _currentState; }
		set { _currentState = value; }
	}
}
