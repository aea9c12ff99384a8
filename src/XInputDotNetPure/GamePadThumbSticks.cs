/*
 * Read-only struct holding the left and right stick values. Each StickValue wraps one Vector2 and
 * exposes it whole or as X and Y. The constructors are internal, so only code in the same assembly
 * can build these values.
 */
using UnityEngine;

namespace XInputDotNetPure
{
	/// <summary>
	/// Provides state of thumb sticks of GamePad.
	/// </summary>
	public struct GamePadThumbSticks
	{
		GamePadThumbSticks.StickValue left, right;

		/// <summary>
		/// Gets all axis values of left thumb stick.
		/// </summary>
		public GamePadThumbSticks.StickValue Left { get { return left; } }
		/// <summary>
		/// Gets all axis values of right thumb stick.
		/// </summary>
		public GamePadThumbSticks.StickValue Right { get { return right; } }

		/// <summary>
		/// Internal, so code outside the assembly cannot build a stick state.
		/// </summary>
		internal GamePadThumbSticks(GamePadThumbSticks.StickValue left, GamePadThumbSticks.StickValue right)
		{
			this.left = left;
			this.right = right;
		}

		/// <summary>
		/// Provides axis values of thumb stick.
		/// </summary>
		public struct StickValue
		{
			Vector2 vector;
			/// <summary>
			/// Gets X axis value of the thumb stick.
			/// </summary>
			public float X { get { return vector.x; } }
			/// <summary>
			/// Gets Y axis value of the thumb stick.
			/// </summary>
			public float Y { get { return vector.y; } }
			/// <summary>
			/// Gets all axis values of the thumb stick.
			/// </summary>
			public Vector2 Vector { get { return vector; } }

			/// <summary>
			/// X and Y are stored as given, with no dead-zone or range change.
			/// </summary>
			internal StickValue(float x, float y)
			{
				vector = new Vector2(x, y);
			}
		}

	}
}
