// Stand-in for the Unity engine's math types: AnimationCurve (Hermite keys), Keyframe, Gradient.
using System;

namespace UnityEngine
{
	public partial struct Keyframe
	{
		public float time, value, inTangent, outTangent;
		public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
	}

	public partial class AnimationCurve
	{
		Keyframe[] k;
		public AnimationCurve(params Keyframe[] keys)
		{
			k = (Keyframe[])keys.Clone();
			Array.Sort(k, (p, q) => p.time.CompareTo(q.time));
		}
		public float Evaluate(float t)
		{
			if (k.Length == 0) return 0f;
			if (t <= k[0].time) return k[0].value;
			if (t >= k[k.Length - 1].time) return k[k.Length - 1].value;
			int i = 1;
			while (k[i].time < t) i++;
			Keyframe a = k[i - 1], b = k[i];
			float dt = b.time - a.time;
			if (dt <= 0f) return b.value;
			if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
			float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
			return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt + (3f * s2 - 2f * s3) * b.value + (s3 - s2) * b.inTangent * dt;
		}
	}

	public partial class Gradient
	{
	}
}
