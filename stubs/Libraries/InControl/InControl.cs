// Stand-in for the InControl input library: one null device with nothing pressed; attached devices are only listed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InControl
{
	public partial class InputControl
	{
		public bool IsPressed;
		public bool WasPressed;
		public bool WasReleased;
		public float Value;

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

	public static partial class InputManager
	{
		static readonly List<InputDevice> devices = new List<InputDevice>();

		public static event Action OnSetup;

		public static InputDevice ActiveDevice
		{
			get { return InputDevice.Null; }
		}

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
		}
	}

	public partial class InControlManager : MonoBehaviour
	{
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
