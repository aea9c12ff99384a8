// Stand-in for the Unity engine's math types: Random (seedable xorshift128 generator).
using System;

namespace UnityEngine
{
	public static partial class Random
	{
		static uint s0, s1, s2, s3;
		static int seedValue;
		static readonly object gate = new object();

		static Random() { InitState(Environment.TickCount); }

		public static void InitState(int seed)
		{
			lock (gate)
			{
				seedValue = seed;
				s0 = (uint)seed;
				s1 = s0 * 1812433253u + 1u;
				s2 = s1 * 1812433253u + 1u;
				s3 = s2 * 1812433253u + 1u;
			}
		}

		public static int seed
		{
			get { return seedValue; }
			set { InitState(value); }
		}

		static uint Next()
		{
			lock (gate)
			{
				uint t = s0 ^ (s0 << 11);
				s0 = s1; s1 = s2; s2 = s3;
				s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
				return s3;
			}
		}

		public static float value => (Next() & 0x7FFFFFu) / 8388607f;

		public static float Range(float min, float max) => min + (max - min) * value;

		public static int Range(int min, int max)
		{
			if (min == max) return min;
			if (max > min) return min + (int)(Next() % (uint)(max - min));
			return max + 1 + (int)(Next() % (uint)(min - max));
		}

		public static float RandomRange(float min, float max) => Range(min, max);

		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 v;
				do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
				return v;
			}
		}

		public static Quaternion rotation
		{
			get
			{
				float u = value, v = value * 2f * Mathf.PI, w = value * 2f * Mathf.PI;
				float a = Mathf.Sqrt(1f - u), b = Mathf.Sqrt(u);
				return new Quaternion(a * Mathf.Sin(v), a * Mathf.Cos(v), b * Mathf.Sin(w), b * Mathf.Cos(w));
			}
		}
	}
}
