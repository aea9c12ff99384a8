// Stand-in for the Unity engine's UI system: UnityEngine.Events, UnityEngine.UI controls, CanvasGroup, RectTransform; draws nothing.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	public abstract partial class UnityEvent<T0>
	{
		readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
		public void RemoveListener(UnityAction<T0> call) { listeners.Remove(call); }
		public void RemoveAllListeners() { listeners.Clear(); }
		public void Invoke(T0 arg0)
		{
			foreach (UnityAction<T0> call in listeners.ToArray())
				call(arg0);
		}
	}
}

namespace UnityEngine.EventSystems
{
	public abstract partial class UIBehaviour : MonoBehaviour
	{
	}
}

namespace UnityEngine.UI
{
	public abstract partial class Graphic : UIBehaviour
	{
	}

	public abstract partial class MaskableGraphic : Graphic
	{
	}

	public partial class Text : MaskableGraphic
	{
		public string text { get; set; } = "";
	}

	public partial class Selectable : UIBehaviour
	{
	}

	public partial class InputField : Selectable
	{
		public partial class SubmitEvent : UnityEvent<string> { }

		public string text { get; set; } = "";
		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

		public void ActivateInputField() { }
	}

	public partial class Dropdown : Selectable
	{
		public partial class OptionData
		{
			public string text { get; set; }
			public Sprite image { get; set; }

			public OptionData() { }
			public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
		}

		public partial class DropdownEvent : UnityEvent<int> { }

		int selected;
		public List<OptionData> options { get; set; } = new List<OptionData>();
		public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

		public int value
		{
			get { return selected; }
			set
			{
				int v = System.Math.Clamp(value, 0, System.Math.Max(0, options.Count - 1));
				if (v == selected)
					return;
				selected = v;
				onValueChanged.Invoke(v);
			}
		}
	}
}

namespace UnityEngine
{
	public sealed partial class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
	}

	public partial class RectTransform : Transform
	{
		public Vector2 anchoredPosition { get; set; }
		public Vector2 sizeDelta { get; set; }
		public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
		public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }
	}
}
