/*
 * A menu row with an on/off box: built from the shared "MenuCheckbox" resource under the menu, labelled
 * by SetText, showing "on" or "off" by SetText2. A click flips it and hands 1 or 0 to the callback.
 * The checked state is kept in Item.state.
 */
using UnityEngine;

public class CheckItem : Item
{
	public delegate void Callback(float state);
	public string name;
	Callback callback;
	GameObject go;
	static Object prefab;

	// Settings gives a fourth true for Autofind Music; nothing reads it.
	public CheckItem(string _name, Callback _callback, bool startChecked, bool _unused = false)
	{
		name = _name;
		callback = _callback;
		state = startChecked ? 1f : 0f;
	}

	public override GameObject make(Menu menu, Vector3 pos)
	{
		if (prefab == null)
			prefab = Resources.Load("MenuCheckbox");
		go = menu.instantubate(prefab);
		go.transform.parent = menu.transform;
		go.transform.localPosition = pos;
		go.layer = menu.gameObject.layer;
		go.BroadcastMessage("SetText", name, SendMessageOptions.DontRequireReceiver);
		UIButton button = go.GetComponentInChildren<UIButton>();
		if (button != null)
			button.AddValueChangedDelegate(onClick);
		ShowState();
		return go;
	}

	void onClick(IUIObject x)
	{
		state = state > 0f ? 0f : 1f;
		ShowState();
		callback(state);
	}

	void ShowState()
	{
		go.BroadcastMessage("SetText2", state > 0f ? "on" : "off", SendMessageOptions.DontRequireReceiver);
	}
}
