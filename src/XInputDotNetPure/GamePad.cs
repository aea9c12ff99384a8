/*
 * Static wrappers over native XInput imports. GetState sizes an unmanaged buffer to RawState and
 * has the native call fill it. It then copies the buffer into a managed struct and frees it, so no
 * unmanaged memory outlives the call.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace XInputDotNetPure
{
	/// <summary>
	/// Provides access of state and vibration for Xbox 360 Controller.
	/// </summary>
	public class GamePad
	{
		/// <summary>
		/// Gets state of Xbox 360 Controller.
		/// </summary>
		/// <param name="playerIndex">
		///		Player index that the controller is assigned.
		/// </param>
		/// <returns>State of the controller.</returns>
		public static GamePadState GetState(PlayerIndex playerIndex)
		{
			// The buffer is freed right after PtrToStructure copies it, so the returned value
			// refers to no unmanaged memory.
			IntPtr rawStatePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(GamePadState.RawState)));
			UInt32 result = Imports.XInputGamePadGetState((uint)playerIndex, rawStatePtr);
			GamePadState.RawState rawState = (GamePadState.RawState)Marshal.PtrToStructure(rawStatePtr, typeof(GamePadState.RawState));
			Marshal.FreeHGlobal(rawStatePtr);
			// A native result of 0 is passed as the first constructor argument; any other code
			// passes false.
			return new GamePadState(result == 0, rawState);
		}

		/// <summary>
		/// Sets vibration of Xbox 360 Controller.
		/// </summary>
		/// <param name="playerIndex">
		///		Player index that the controller is assigned.
		///	</param>
		/// <param name="leftMotor">
		///		Vibration of left motor. Can be set to from 0.0f to 1.0f.
		///	</param>
		/// <param name="rightMotor">
		///		Vibration of right motor. Can be set to from 0.0f to 1.0f.
		///	</param>
		public static void SetVibration(PlayerIndex playerIndex, float leftMotor, float rightMotor)
		{
			// The motor values go straight to the native call without clamping here.
			Imports.XInputGamePadSetState((uint)playerIndex, leftMotor, rightMotor);
		}
	}
}
