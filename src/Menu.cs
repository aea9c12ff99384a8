/*
 * Base of the old item menus (settings, pause, help): builds one row per Item, spaced down from the
 * top, keeps the rows in contents (same order as the items) with their gamepad compasses joined up and
 * down, shows and hides them, and opens another menu from Resources in front of itself; onBack closes
 * a menu and re-activates the one that opened it.
 */
using System.Collections.Generic;
using UnityEngine;

public class Menu : MonoBehaviour
{
	public List<GameObject> contents;
	Menu opener;

	public virtual void Start()
	{
		if (contents == null)
			contents = new List<GameObject>();
	}

	// Rows go down from top in steps of spacing; a row that builds nothing keeps its place as null.
	public void setContents(Item[] items, int spacing, float top = 0f)
	{
		if (contents != null)
		{
			foreach (GameObject old in contents)
			{
				if (old != null)
					Destroy(old);
			}
		}
		contents = new List<GameObject>();
		UIGamepadCompass above = null;
		for (int i = 0; i < items.Length; i++)
		{
			GameObject row = items[i].make(this, new Vector3(0f, top - i * spacing, 0f));
			contents.Add(row);
			// Each row's compass is joined to the row above and below, so Up and Down move through the rows.
			UIGamepadCompass compass = row != null ? row.GetComponentInChildren<UIGamepadCompass>() : null;
			if (compass == null)
				continue;
			if (above != null)
			{
				above.nextDown = compass;
				compass.nextUp = above;
			}
			above = compass;
		}
	}

	// Shows the rows and drops the gamepad glow left on whatever had focus before.
	public virtual void activate()
	{
		SetRowsActive(true);
		if (UIGamepadManager.Exists())
			UIGamepadManager.instance.ClearHoverFocus();
	}

	public void deactivate()
	{
		SetRowsActive(false);
	}

	void SetRowsActive(bool show)
	{
		if (contents == null)
			return;
		foreach (GameObject row in contents)
		{
			if (row != null)
				row.SetActive(show);
		}
	}

	// Opens the menu prefab menuName depth units in front of this one and hides this one until it comes back.
	public void startOtherMenu(string menuName, int depth = 1)
	{
		GameObject go = instantubate(Resources.Load(menuName));
		if (go == null)
			return;
		go.transform.position = transform.position - new Vector3(0f, 0f, depth);
		Menu other = go.GetComponent<Menu>();
		if (other != null)
			other.opener = this;
		deactivate();
	}

	public virtual void onBack()
	{
		deactivate();
		if (opener != null)
			opener.activate();
		Destroy(gameObject);
	}

	public GameObject instantubate(Object prefab)
	{
		return Instantiate(prefab) as GameObject;
	}
}
