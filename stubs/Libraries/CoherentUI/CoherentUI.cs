// Stand-in for the Coherent UI embedded browser: no page is ever loaded, so views are never created and give no audio.
using System;
using UnityEngine;

public partial class CoherentUIView : MonoBehaviour
{
	public string Page;
	public bool ReceivesInput;
	public bool ClickToFocus;
	public bool FlipY;
	public Coherent.UI.UnityViewListener Listener = new Coherent.UI.UnityViewListener();
	public Coherent.UI.View View;

	public event Action<Coherent.UI.View> OnViewCreated;
	public event Action OnViewDestroyed;
}

namespace Coherent.UI
{
	public partial class View
	{
		public void TriggerEvent(string name)
		{
		}

		public void TriggerEvent<T>(string name, T arg)
		{
		}

		public int GetAudioData(int streamId, IntPtr buffer, int bytes, int frameIndex)
		{
			return 0;
		}

		public void SetFocus()
		{
		}

		public void InterceptURLRequests(bool intercept)
		{
		}
	}

	public partial class UnityViewListener
	{
		public event Action<int, int, int, int> AudioStreamCreated;
		public event Action<int> AudioStreamPlay;
		public event Action<int> AudioStreamPause;
		public event Action<int> AudioStreamClose;
		public event Action<string> NavigateTo;
		public event Action StartLoading;
		public event Action StopLoading;
	}

	[AttributeUsage(AttributeTargets.Method)]
	public partial class CoherentMethodAttribute : Attribute
	{
		public readonly string Name;

		public CoherentMethodAttribute(string name)
		{
			Name = name;
		}
	}
}

namespace Coherent.UI.Binding
{
	public enum PropertyBindingFlags
	{
		None,
		All,
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public partial class CoherentTypeAttribute : Attribute
	{
		public readonly PropertyBindingFlags Flags;

		public CoherentTypeAttribute(PropertyBindingFlags flags = PropertyBindingFlags.None)
		{
			Flags = flags;
		}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
	public partial class CoherentPropertyAttribute : Attribute
	{
		public readonly string Name;

		public CoherentPropertyAttribute(string name = null)
		{
			Name = name;
		}
	}
}

namespace CoherentUI
{
	internal static class NamespaceMarker
	{
	}
}
