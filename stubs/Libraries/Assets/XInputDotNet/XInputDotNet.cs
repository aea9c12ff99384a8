// Stand-in for the XInputDotNet library pieces that src/XInputDotNetPure lacks: no native XInput, every pad reads as not connected.
using System;
using System.Runtime.InteropServices;

namespace XInputDotNetPure
{
	public enum PlayerIndex { One, Two, Three, Four }

	public partial struct GamePadState
	{
		[StructLayout(LayoutKind.Sequential)]
		public partial struct RawState
		{
			public uint dwPacketNumber;
		}

		public bool IsConnected;

		public GamePadState(bool isConnected, RawState rawState)
		{
			IsConnected = isConnected;
		}
	}

	public static partial class Imports
	{
		const uint DeviceNotConnected = 1167;

		public static uint XInputGamePadGetState(uint playerIndex, IntPtr state) { return DeviceNotConnected; }

		public static void XInputGamePadSetState(uint playerIndex, float leftMotor, float rightMotor) { }
	}
}
