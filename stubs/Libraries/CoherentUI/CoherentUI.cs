// Stand-in for the Coherent UI embedded browser: no page is drawn and no sound is made. A view is created on its first
// frame; where the scripts beside it answer the video player page (CoherentMethod "OnIframeReady"), it acts as that page:
// its video gives silent audio data, on a clock that runs from play to the video's length (the --videolength SECONDS
// flag; without it the video plays until stopped), and it reports the player's states.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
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

	// Each view its own listener (a copy of the prefab would otherwise share the prefab's).
	void Awake()
	{
		Listener = new Coherent.UI.UnityViewListener();
	}

	// After the scripts beside the view have started (they subscribe to OnViewCreated in Start).
	void Update()
	{
		if (View != null) return;
		View = new Coherent.UI.View { owner = this };
		OnViewCreated?.Invoke(View);
		View.Call("OnIframeReady");
	}
}

namespace Coherent.UI
{
	public partial class View
	{
		const int Frequency = 44100, BytesPerSecond = Frequency * 4;
		static readonly long videoBytes = VideoLength();
		internal CoherentUIView owner;
		bool streamCreated, playing;
		long played;

		static long VideoLength()
		{
			string[] args = Environment.GetCommandLineArgs();
			int i = Array.IndexOf(args, "--videolength");
			return i < 0 || i + 1 >= args.Length ? long.MaxValue : (long)(double.Parse(args[i + 1], CultureInfo.InvariantCulture) * BytesPerSecond) & ~3L;
		}

		// The page's callbacks: the methods of the scripts beside the view marked with that name.
		internal void Call(string name, params object[] args)
		{
			foreach (MonoBehaviour b in owner.GetComponents<MonoBehaviour>())
				foreach (MethodInfo m in b.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
					if (m.GetCustomAttribute<CoherentMethodAttribute>()?.Name == name) m.Invoke(b, args);
		}

		public void TriggerEvent(string name)
		{
			TriggerEvent<object>(name, null);
		}

		// The video player page's answers to the game's events (player states: 1 playing, 2 paused, 0 ended).
		public void TriggerEvent<T>(string name, T arg)
		{
			if (name == "LoadVideo") Call("OnPlayerReady");
			else if (name == "SeekTo") played = Math.Min((long)(Convert.ToDouble(arg) * BytesPerSecond) & ~3L, videoBytes);
			else if (name == "PauseVideoPlayback" && playing) { playing = false; Call("CurrentVideoState", 2); }
			else if (name == "StopVideoPlayback") playing = false;
			else if ((name == "BeginVideoPlayback" || name == "ResumeVideoPlayback") && !playing && played < videoBytes)
			{
				if (!streamCreated) owner.Listener.Created(Frequency);
				streamCreated = playing = true;
				Call("CurrentVideoState", 1);
			}
		}

		// Silence for as many bytes as the video has left (16-bit stereo); the state goes to ended at its length.
		public int GetAudioData(int streamId, IntPtr buffer, int bytes, int frameIndex)
		{
			if (!playing) return 0;
			int n = (int)Math.Min(bytes, videoBytes - played);
			Marshal.Copy(new byte[n], 0, buffer, n);
			played += n;
			if (played >= videoBytes) { playing = false; Call("CurrentVideoState", 0); }
			return n;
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

		// The page's audio stream: one stereo 16-bit stream, playing from its creation.
		internal void Created(int frequency)
		{
			AudioStreamCreated?.Invoke(0, 2, 16, frequency);
			AudioStreamPlay?.Invoke(0);
		}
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
