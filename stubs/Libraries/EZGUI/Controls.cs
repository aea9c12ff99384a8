// Stand-in for the EZ GUI asset's controls: buttons, list items, slider, scroll list; OnInput drives hover/press states and runs the click (methodToInvoke, value-changed delegates).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public struct POINTER_INFO
{
	public enum INPUT_EVENT
	{
		NO_CHANGE,
		PRESS,
		RELEASE,
		TAP,
		MOVE,
		MOVE_OFF,
	}

	public INPUT_EVENT evt;

	public void Reset()
	{
		evt = INPUT_EVENT.NO_CHANGE;
	}
}

public struct EZDragDropParams
{
}

public interface IEZDragDrop
{
}

public interface IKeyFocusable
{
}

public interface IUIObject
{
	GameObject gameObject { get; }
	void OnInput(POINTER_INFO ptr);
}

public interface IUIListObject : IUIObject
{
	Transform transform { get; }
	int Index { get; set; }
	int Index2 { get; set; }
	void SetValueChangedDelegate(EZValueChangedDelegate del);
}

public partial class UIManager : MonoBehaviour
{
	public bool blockInput;
}

public partial class AutoSpriteControlBase : SpriteRoot, IUIObject
{
	public string text = "";
	public float textOffsetZ;
	public SpriteText spriteText;
	protected EZValueChangedDelegate changeDelegate;

	public virtual string Text
	{
		get { return text; }
		set
		{
			text = value;
			if (spriteText != null)
			{
				spriteText.Text = value;
			}
		}
	}

	public virtual void OnInput(POINTER_INFO ptr)
	{
	}

	public void SetValueChangedDelegate(EZValueChangedDelegate del)
	{
		changeDelegate = del;
	}

	public void AddValueChangedDelegate(EZValueChangedDelegate del)
	{
		changeDelegate += del;
	}

	protected void ValueChanged()
	{
		if (changeDelegate != null)
		{
			changeDelegate(this);
		}
	}
}

public partial class UIButton : AutoSpriteControlBase
{
	public enum CONTROL_STATE
	{
		NORMAL,
		OVER,
		ACTIVE,
	}

	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodToInvoke = "";
	public POINTER_INFO.INPUT_EVENT whenToInvoke = POINTER_INFO.INPUT_EVENT.TAP;
	public AudioSource soundOnClick;
	public bool repeat;
	public Color hoverColor = Color.white;
	public ulong steamid;
	public string songURL;
	public Texture2D storedTexture;
	CONTROL_STATE state;
	bool forceHover;

	public CONTROL_STATE controlState
	{
		get { return forceHover ? CONTROL_STATE.OVER : state; }
	}

	public CONTROL_STATE GetControlState()
	{
		return controlState;
	}

	public void SetControlState(CONTROL_STATE s)
	{
		state = s;
	}

	public void SetForceDisplayState_Hover(bool tf)
	{
		forceHover = tf;
	}

	public void ForceUpdateColor(Color c)
	{
		color = c;
	}

	public override void OnInput(POINTER_INFO ptr)
	{
		switch (ptr.evt)
		{
			case POINTER_INFO.INPUT_EVENT.MOVE: state = CONTROL_STATE.OVER; break;
			case POINTER_INFO.INPUT_EVENT.MOVE_OFF: state = CONTROL_STATE.NORMAL; break;
			case POINTER_INFO.INPUT_EVENT.PRESS: state = CONTROL_STATE.ACTIVE; break;
			case POINTER_INFO.INPUT_EVENT.TAP:
			case POINTER_INFO.INPUT_EVENT.RELEASE: state = CONTROL_STATE.OVER; break;
		}
		if (ptr.evt == whenToInvoke)
		{
			if (soundOnClick != null)
			{
				soundOnClick.PlayOneShot(soundOnClick.clip, 1f);
			}
			if (scriptWithMethodToInvoke != null && !string.IsNullOrEmpty(methodToInvoke))
			{
				for (Type t = scriptWithMethodToInvoke.GetType(); t != null; t = t.BaseType)
				{
					MethodInfo m = t.GetMethod(methodToInvoke, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
					if (m != null)
					{
						// The engine logs an exception from the invoked script and goes on.
						try { m.Invoke(scriptWithMethodToInvoke, null); }
						catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
						break;
					}
				}
			}
			ValueChanged();
		}
	}
}

public partial class UIListButton : UIButton, IUIListObject
{
	public int Index { get; set; }
	public int Index2 { get; set; }
}

public partial class UIListItem : UIListButton
{
}

public partial class UISlider : AutoSpriteControlBase
{
	public int steps;
	public float defaultValue;
	float value;
	bool valueSet;

	public float Value
	{
		get { return value; }
		set
		{
			float v = Mathf.Clamp01(value);
			valueSet = true;
			if (v != this.value)
			{
				this.value = v;
				ValueChanged();
			}
		}
	}

	void Start()
	{
		if (!valueSet)
		{
			value = Mathf.Clamp01(defaultValue);
		}
	}
}

public partial class UIScrollList : MonoBehaviour
{
	public float scrollWheelFactor = 100f;
	public UISlider slider;
	// The item list is not copied by Instantiate, as in the engine: a clone (a new instance id) starts its own.
	List<IUIListObject> itemList;
	int itemListOf;
	List<IUIListObject> items
	{
		get
		{
			if (itemListOf != GetInstanceID()) { itemList = new List<IUIListObject>(); itemListOf = GetInstanceID(); }
			return itemList;
		}
	}
	float scrollPos;

	public int Count
	{
		get { return items.Count; }
	}

	public float ScrollPosition
	{
		get { return scrollPos; }
		set { scrollPos = Mathf.Clamp01(value); }
	}

	public IUIListObject GetItem(int index)
	{
		return index >= 0 && index < items.Count ? items[index] : null;
	}

	public IUIListObject CreateItem(GameObject prefab)
	{
		GameObject go = (GameObject)Instantiate(prefab);
		go.transform.parent = transform;
		IUIListObject item = null;
		foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
		{
			if (mb is IUIListObject)
			{
				item = (IUIListObject)mb;
				break;
			}
		}
		if (item == null)
		{
			item = go.AddComponent<UIListItem>();
		}
		item.Index = items.Count;
		items.Add(item);
		return item;
	}

	public void RemoveItem(int index, bool destroy)
	{
		if (index < 0 || index >= items.Count)
		{
			return;
		}
		IUIListObject item = items[index];
		items.RemoveAt(index);
		for (int i = index; i < items.Count; i++)
		{
			items[i].Index = i;
		}
		if (destroy)
		{
			Destroy(item.gameObject);
		}
	}

	public void ClearList(bool destroy)
	{
		while (items.Count > 0)
		{
			RemoveItem(items.Count - 1, destroy);
		}
		scrollPos = 0f;
	}

	public void PositionItems()
	{
	}

	public void ScrollToItem(IUIListObject item, float scrollTime, EZAnimation.EASING_TYPE easing)
	{
		int i = items.IndexOf(item);
		if (i >= 0)
		{
			ScrollPosition = items.Count > 1 ? (float)i / (items.Count - 1) : 0f;
		}
	}
}
