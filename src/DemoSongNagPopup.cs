/*
 * Shows a reminder popup that gives gamepad focus to its starting control and destroys its root
 * object on an OK click or a broadcast close message.
 */
using UnityEngine;

public class DemoSongNagPopup : MonoBehaviour
{
	public GameObject popupRootParent;
	public UIGamepadCompass startingHover;

	/// <summary>
	/// Static, so other code can check whether a popup is showing; it is set in OnEnable and
	/// cleared on disable or close.
	/// </summary>
	public static bool isOpen = false;

	void OnEnable()
	{
		isOpen = true;
		Messenger.AddListener("ClosePopups_DemoSOTDReminderComingThrough", OnClosePopups_DemoSOTDReminderComingThrough);
	}
	
	void OnDisable()
	{
		isOpen = false;
		Messenger.RemoveListener("ClosePopups_DemoSOTDReminderComingThrough", OnClosePopups_DemoSOTDReminderComingThrough);
	}

	void OnClosePopups_DemoSOTDReminderComingThrough()
	{
		CloseMe();
	}

	// Use this for initialization
	void Start () {

		UIGamepadManager.instance.HoverFocusTo( startingHover.gameObject, false );

	}

	void CloseMe()
	{
		isOpen = false;
		popupRootParent.SetActive(false);
		GameObject.Destroy(popupRootParent);
	}

	public void Clicked_OK()
	{
		CloseMe();
	}
}
