/*
 * Builds the crude ride track from a song's intensity sums: one node per sum, at the sums' own rate.
 * Intensity is the sums smoothed over a second (raw: over the song's peak, normalised: stretched to 0..1).
 * The track tilts downhill where the music is louder than the song's median and climbs where it is
 * quieter; nodes are 3 units apart along it, so positions and rotations are integrated from the tilt.
 * Airtime and peak height of a jump from each node come from FlightPathCalculator. Blocks sit where the
 * raw sums peak over their local level (strength = the excess); if the sums stay that far above the level
 * before the peak for a while (a held note), the block is a chain.
 * With CharacterManager.calculateAntiJumpsAndAntiTraffic, downward jumps and dips are measured too.
 */
using System;
using UnityEngine;

namespace TrackServer
{
	public struct Node
	{
		public int index;
		public int origOrder;
		public float seconds;
		public Vector3 pos;
		public Vector3 straightPos;
		public Quaternion rot;
		public Quaternion straightRot;
		public Vector3 rotVector;	// x pan, y tilt (downhill positive), z roll; degrees
		public Vector3 trackScale;
		public Color color;
		public float intensity;
		public float intensityNormalized;
		public float physicalY;
		public float physicalTilt;
		public float guardrailHeight;
		public float maxAir;
		public float jumpSeconds;
		public float antiJumpSeconds;
		public float veryBestJumps_JumpHeight;
		public bool isOptimalJump;
		public bool showAsJumpHint;
		public bool funkyrot;
		public bool hasBlock;
		public float trafficStrength;
		public float antiTrafficStrength;
		public int trafficChainStart;
		public int trafficChainEnd;
	}

	public static class Instance
	{
		const float DefaultSumsPerSecond = 43.066406f;
		const float NodeSpacing = 3f;
		const float IntensityWindowSeconds = 1f;
		const float BaseTilt = 5f, TiltPerLogLevel = 25f, MinTilt = -20f, MaxTilt = 35f;
		const float LevelWindowSeconds = 0.5f, PeakSpacingSeconds = 0.1f, PeakContrast = 0.2f, SilenceLevel = 0.25f;
		const float MinChainSeconds = 0.25f, MaxChainSeconds = 2f;

		static Node[] track;

		public static Node[] GetTrack()
		{
			return track;
		}

		public static Node[] BuildAll(float[] sums, float durationSeconds)
		{
			int n = sums.Length;
			Node[] nodes = new Node[n];
			track = nodes;
			if (n == 0)
				return nodes;
			float sumsPerSecond = durationSeconds > 0f ? n / durationSeconds : DefaultSumsPerSecond;

			float[] raw = new float[n];
			double[] prefix = new double[n + 1];
			for (int i = 0; i < n; i++)
			{
				raw[i] = Mathf.Max(0f, sums[i]);
				prefix[i + 1] = prefix[i] + raw[i];
			}
			float[] smooth = MovingAverage(prefix, Mathf.Max(1, Mathf.RoundToInt(sumsPerSecond * IntensityWindowSeconds * 0.5f)));
			float[] level = MovingAverage(prefix, Mathf.Max(1, Mathf.RoundToInt(sumsPerSecond * LevelWindowSeconds * 0.5f)));
			float max = 0f, min = float.MaxValue;
			for (int i = 0; i < n; i++)
			{
				max = Mathf.Max(max, smooth[i]);
				min = Mathf.Min(min, smooth[i]);
			}
			float[] sorted = (float[])smooth.Clone();
			Array.Sort(sorted);
			float median = sorted[n / 2];
			float eps = 1e-4f * max + 1e-6f;

			Vector3 pos = Vector3.zero;
			Vector3 step = new Vector3(0f, 0f, NodeSpacing);
			for (int i = 0; i < n; i++)
			{
				float tilt = Mathf.Clamp(BaseTilt + TiltPerLogLevel * (float)Math.Log((smooth[i] + eps) / (median + eps)), MinTilt, MaxTilt);
				Quaternion rot = Quaternion.Euler(tilt, 0f, 0f);
				pos += rot * step;
				Node node = new Node();
				node.index = i;
				node.origOrder = i;
				node.seconds = i / sumsPerSecond;
				node.intensity = max > 0f ? smooth[i] / max : 0f;
				node.intensityNormalized = max > min ? (smooth[i] - min) / (max - min) : 0f;
				node.rotVector = new Vector3(0f, tilt, 0f);
				node.physicalTilt = tilt;
				node.rot = rot;
				node.straightRot = rot;
				node.pos = pos;
				node.straightPos = pos;
				node.physicalY = pos.y;
				node.guardrailHeight = pos.y;
				node.trackScale = Vector3.one;
				float c = node.intensityNormalized;
				node.color = new Color(c, c, c, 1f);
				node.trafficChainStart = i;
				node.trafficChainEnd = i;
				nodes[i] = node;
			}

			bool anti = CharacterManager.Instance.calculateAntiJumpsAndAntiTraffic;
			MeasureJumps(nodes, anti);
			FindPeaks(nodes, raw, prefix, level, median, sumsPerSecond, anti);
			return nodes;
		}

		static float[] MovingAverage(double[] prefix, int half)
		{
			int n = prefix.Length - 1;
			float[] avg = new float[n];
			for (int i = 0; i < n; i++)
			{
				int a = Math.Max(0, i - half), b = Math.Min(n, i + half + 1);
				avg[i] = (float)((prefix[b] - prefix[a]) / (b - a));
			}
			return avg;
		}

		static void MeasureJumps(Node[] nodes, bool anti)
		{
			FlightPathCalculator fp = FlightPathCalculator.Instance;
			fp.Init(nodes);
			SongSync.HighwayPosition hpos = new SongSync.HighwayPosition();
			for (int i = 6; i < nodes.Length - 10; i++)
			{
				hpos.InitUnsafe(i);
				int count = fp.CalculateJumpHeights(hpos, nodes, false);
				nodes[i].jumpSeconds = nodes[i + count].seconds - nodes[i].seconds;
				float[] heights = fp.jumpHeightsLocalPlayer;
				for (int k = 0; k < count; k++)
					nodes[i].maxAir = Mathf.Max(nodes[i].maxAir, heights[k] - nodes[i + k].pos.y);
				if (anti)
				{
					count = fp.CalculateJumpHeights(hpos, nodes, true);
					nodes[i].antiJumpSeconds = nodes[i + count].seconds - nodes[i].seconds;
				}
			}
		}

		static void FindPeaks(Node[] nodes, float[] raw, double[] prefix, float[] level, float median, float sumsPerSecond, bool anti)
		{
			int n = nodes.Length;
			int spacing = Mathf.Max(1, Mathf.RoundToInt(sumsPerSecond * PeakSpacingSeconds));
			int before = Mathf.Max(1, Mathf.RoundToInt(sumsPerSecond * LevelWindowSeconds * 0.5f));
			int minChain = Mathf.RoundToInt(sumsPerSecond * MinChainSeconds);
			int maxChain = Mathf.RoundToInt(sumsPerSecond * MaxChainSeconds);
			float reference = Mathf.Max(median, 1e-6f);
			for (int i = 1; i < n - 1; i++)
			{
				float contrast = PeakContrast * (1.5f - nodes[i].intensityNormalized);
				if (raw[i] > level[i] * (1f + contrast) && raw[i] >= SilenceLevel * median && IsExtreme(raw, i, spacing, 1f))
				{
					int a = Math.Max(0, i - before);
					float hold = (float)((prefix[i] - prefix[a]) / (i - a)) * (1f + contrast);
					int end = i;
					while (end + 1 < n && end - i < maxChain && raw[end + 1] >= hold)
						end++;
					if (end - i < minChain)
						end = i;
					nodes[i].hasBlock = true;
					nodes[i].trafficStrength = (raw[i] - level[i]) / reference;
					nodes[i].trafficChainStart = i;
					nodes[i].trafficChainEnd = end;
					i = end;
				}
				else if (anti && raw[i] < level[i] * (1f - contrast) && IsExtreme(raw, i, spacing, -1f))
				{
					nodes[i].antiTrafficStrength = (level[i] - raw[i]) / reference;
				}
			}
		}

		// a peak (sign 1) or dip (sign -1) over spacing nodes on either side; a plateau counts at its first node
		static bool IsExtreme(float[] raw, int i, int spacing, float sign)
		{
			for (int k = Math.Max(0, i - spacing); k <= Math.Min(raw.Length - 1, i + spacing); k++)
			{
				if (k < i ? sign * raw[k] >= sign * raw[i] : k > i && sign * raw[k] > sign * raw[i])
					return false;
			}
			return true;
		}
	}
}
