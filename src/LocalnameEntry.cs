/*
 * Copies the name entered at boot into HotseatPlayerNames as the local score username, then starts
 * loading the PreTitleScreen scene asynchronously. The static fields let other code share the
 * keyboard text and the boot-time name.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine;

public class LocalnameEntry : MonoBehaviour
{
	public Text entryDisplay;
	public bool dirtyText = true;
	public Transform keyboardTransform;

	public static string vrKeyboardText = string.Empty;
	public static string localNameEnteredAtBootup;
	public static bool busyEnteringKeyboardText = false;

	void Awake() {
	}

	void OnEnable() {
	}

	void OnDisable() {
	}

	IEnumerator Start() {
		HotseatPlayerNames.currentLocalScoreUsername = LocalnameEntry.localNameEnteredAtBootup;
		UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("PreTitleScreen");
		yield break;
	}

    public bool CaptureGamepadTextInput(string description, uint maxCharCount, bool isPassword = false, bool multiLine = false)
	{
		string existing_text = string.Empty;
		return false;
    }
}
