// Stand-in for the InControl input library: the manager makes a device of each custom profile named in customProfiles,
// whose controls follow the keys and mouse buttons (UnityEngine.Input) that the profile maps; the device last used is
// the active one (the null device, nothing pressed, while there is none).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace InControl
{
	public partial class InputControl
	{
		public bool IsPressed;
		public bool WasPressed;
		public bool WasReleased;
		public float Value;

		internal void Set(bool pressed)
		{
			WasPressed = pressed && !IsPressed;
			WasReleased = IsPressed && !pressed;
			IsPressed = pressed;
			Value = pressed ? 1f : 0f;
		}

		public static implicit operator bool(InputControl c)
		{
			return c != null && c.IsPressed;
		}

		public static implicit operator float(InputControl c)
		{
			return c == null ? 0f : c.Value;
		}
	}

	public partial class TwoAxisInputControl
	{
		public float X;
		public float Y;
	}

	public partial class InputDevice
	{
		public static readonly InputDevice Null = new InputDevice { Name = "None" };

		public string Name = "";
		public bool IsSupportedOnThisPlatform = true;
		public bool MenuWasPressed;
		public TwoAxisInputControl Direction = new TwoAxisInputControl();
		public InputControl Action1 = new InputControl(), Action2 = new InputControl(), Action3 = new InputControl(), Action4 = new InputControl();
		public InputControl LeftBumper = new InputControl(), RightBumper = new InputControl();
		public InputControl LeftTrigger = new InputControl(), RightTrigger = new InputControl();
		public InputControl LeftStickX = new InputControl(), LeftStickY = new InputControl();
		public InputControl RightStickX = new InputControl(), RightStickY = new InputControl();
		public InputControl AnyButton = new InputControl();
	}

	// A device of a custom profile; Update reads the profile's keys and mouse buttons, true when any of its controls changed.
	public partial class UnityInputDevice : InputDevice
	{
		readonly CustomInputDeviceProfile profile;

		public UnityInputDevice(CustomInputDeviceProfile profile)
		{
			this.profile = profile;
			Name = profile.Name;
		}

		internal bool Update()
		{
			var held = new HashSet<InputControlType>(profile.ButtonMappings.Concat(profile.AnalogMappings).Where(m => m.Source.MouseButton >= 0
				? Input.GetMouseButton(m.Source.MouseButton) : m.Source.Keys.Any(Input.GetKey)).Select(m => m.Target));
			InputControl[] actions = { Action1, Action2, Action3, Action4 };
			for (int i = 0; i < 4; i++) actions[i].Set(held.Contains(InputControlType.Action1 + i));
			float x = Axis(held, InputControlType.LeftStickRight, InputControlType.LeftStickLeft), y = Axis(held, InputControlType.LeftStickUp, InputControlType.LeftStickDown);
			bool changed = actions.Any(a => a.WasPressed || a.WasReleased) || x != Direction.X || y != Direction.Y;
			LeftStickX.Value = Direction.X = x;
			LeftStickY.Value = Direction.Y = y;
			AnyButton.Set(actions.Any(a => a.IsPressed));
			return changed;
		}

		static float Axis(HashSet<InputControlType> held, InputControlType plus, InputControlType minus)
		{
			return (held.Contains(plus) ? 1f : 0f) - (held.Contains(minus) ? 1f : 0f);
		}
	}

	public static partial class InputManager
	{
		static readonly List<InputDevice> devices = new List<InputDevice>();

		public static event Action OnSetup;

		public static InputDevice ActiveDevice { get; private set; } = InputDevice.Null;

		public static IList<InputDevice> Devices
		{
			get { return devices.AsReadOnly(); }
		}

		public static void AttachDevice(InputDevice device)
		{
			if (device != null && !devices.Contains(device))
			{
				devices.Add(device);
			}
		}

		public static void DetachDevice(InputDevice device)
		{
			devices.Remove(device);
			if (ActiveDevice == device) ActiveDevice = InputDevice.Null;
		}

		internal static void Setup(IEnumerable<string> customProfiles)
		{
			foreach (string name in customProfiles)
			{
				Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
				if (type == null) Debug.LogError("InControl: no custom profile " + name);
				else AttachDevice(new UnityInputDevice((CustomInputDeviceProfile)Activator.CreateInstance(type)));
			}
			if (OnSetup != null) OnSetup();
		}

		internal static void Update()
		{
			foreach (InputDevice device in devices)
				if (device is UnityInputDevice u && u.Update() || ActiveDevice == InputDevice.Null) ActiveDevice = device;
		}
	}

	// The manager of the scene: sets up the devices of the custom profiles (class names) once and updates them every frame.
	public partial class InControlManager : MonoBehaviour
	{
		public List<string> customProfiles = new List<string>();
		static bool isSetup;

		void OnEnable()
		{
			DontDestroyOnLoad(gameObject);
			if (!isSetup) InputManager.Setup(customProfiles);
			isSetup = true;
		}

		void Update()
		{
			InputManager.Update();
		}
	}

	public enum InputControlType
	{
		None,
		LeftStickUp,
		LeftStickDown,
		LeftStickLeft,
		LeftStickRight,
		Action1,
		Action2,
		Action3,
		Action4,
	}

	public partial class InputControlSource
	{
		public KeyCode[] Keys;
		public int MouseButton = -1;
	}

	public partial class InputControlMapping
	{
		public string Handle;
		public InputControlType Target;
		public InputControlSource Source;
	}

	public partial class CustomInputDeviceProfile
	{
		public string Name;
		public string Meta;
		public string[] SupportedPlatforms;
		public float Sensitivity = 1f;
		public float LowerDeadZone;
		public float UpperDeadZone = 1f;
		public InputControlMapping[] ButtonMappings;
		public InputControlMapping[] AnalogMappings;

		protected static InputControlSource MouseButton0
		{
			get { return new InputControlSource { MouseButton = 0 }; }
		}

		protected static InputControlSource MouseButton1
		{
			get { return new InputControlSource { MouseButton = 1 }; }
		}

		protected static InputControlSource MouseButton2
		{
			get { return new InputControlSource { MouseButton = 2 }; }
		}

		protected static InputControlSource KeyCodeButton(params KeyCode[] keys)
		{
			return new InputControlSource { Keys = keys };
		}
	}
}

namespace VirtualDeviceExample
{
	public partial class VirtualDevice : InControl.InputDevice
	{
	}
}
