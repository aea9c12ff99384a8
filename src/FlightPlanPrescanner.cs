/*
 * Works out, for each highway ring, how far and how long a jump launched from it would fly, then
 * picks a spaced-out set of rings with peak air time as jump marks. PrecalcAllJumps simulates each
 * ring with the flight calculator. It fills jumpDistances and jumpTimes, writes jumpSeconds onto
 * the rings and tracks the maxima. PrecalcOptimalJumps reads those arrays, so it must run
 * afterwards. PrecalcPossibleJumps starts with a strict air-time threshold and relaxes it when
 * there are fewer marks than whole song minutes.
 */
using UnityEngine;
using System.Collections.Generic;

public class FlightPlanPrescanner {

	//-------------------------------------------- Singleton
	private static FlightPlanPrescanner instance;
	/// <summary>
	/// The constructor stores itself in instance, so the otherwise discarded new expression is what
	/// fills the field.
	/// </summary>
	public static FlightPlanPrescanner Instance { get {
			if (instance == null) {
				new FlightPlanPrescanner();
			}
			return instance;
		}
	}
	public FlightPlanPrescanner() {
		// A second construction only logs an error; the object is not registered and the first
		// instance stays in place.
		if (instance != null) {
			Logger.LogError("FlightPlanPrescanner DOH: tried to create a second singleton");
			return;
		}
		instance = this;
	}
	//-------------------------------------------- Singleton

	public int[] jumpDistances;
	public float[] jumpTimes;
	public Color[] ringColorsByJumpDistance;
	public Color[] ringColorsByJumpTime;
	public int[] bestJumpRings;

	private int maxJumpDist;
	private float maxJumpTime;

	public int GetMaxJumpDist() { return maxJumpDist; }
	public float GetMaxJumpTime() { return maxJumpTime; }

	public struct JUMPNODE {
		public int highwayRing;
		public float airDuration;
		public int ringDist;
	}

	//debug var
	public float veryJumpy_TotalAirTime;
	public float veryJumpy_AverageAirTime;

	public JUMPNODE[] PrecalcPossibleJumps(FlightPathCalculator flightPlan, Color[] colors, float songLength) {
		Debug.Log("PrecalcPossibleJumps");
		// Truncated to whole minutes, e.g. 150 s gives 2, and used as the minimum number of jump
		// marks wanted.
		int songMinutes = (int)(songLength / 60.0f);
		Debug.Log("Song Minutes: "+songMinutes);

		PrecalcAllJumps(Highway.Instance.rings, flightPlan, colors);
		JUMPNODE[] pJumps = PrecalcOptimalJumps(2.0f);

		// These debug totals come from the 2-second pass and are not tied to whichever pass is
		// finally returned.
		veryJumpy_TotalAirTime = 0.0f;
		for (int i = 0; i < pJumps.Length; i++) {
			veryJumpy_TotalAirTime += pJumps[i].airDuration;
		}
		veryJumpy_AverageAirTime = pJumps.Length > 0 ? veryJumpy_TotalAirTime / pJumps.Length : 0f;

		// Thresholds are tried as 3, then 2, then 1.5 seconds; e.g. a 4-minute song with only 3
		// marks at 3 s retries at 2 s. The 1.5 s result is returned even if still short. Each pass
		// overwrites bestJumpRings, so it matches the returned array.
		pJumps = PrecalcOptimalJumps(3.0f);
		if (pJumps.Length < songMinutes) {
			pJumps = PrecalcOptimalJumps(2.0f);
			if (pJumps.Length < songMinutes) {
				pJumps = PrecalcOptimalJumps(1.5f);
			}
		}
	
		return pJumps;
	}

	public float PrecalcBestJumpTime(TrackServer.Node[] rings) {
		FlightPathCalculator.Instance.Init(rings);
		PrecalcAllJumps(rings, FlightPathCalculator.Instance, null);
		return maxJumpTime;
	}

	private void PrecalcAllJumps(TrackServer.Node[] rings, FlightPathCalculator flightPlan, Color[] colors) {

		var hpos = new SongSync.HighwayPosition();
		maxJumpDist = 0;
		maxJumpTime = 0.0f;

		jumpDistances = new int[rings.Length];
		jumpTimes = new float[rings.Length];
		int maxDist = 0;
		float maxTime = 0.0f;
		for (int i = 0; i < rings.Length; i++) {
			// Only rings 6 through Length-11 are simulated; the others record zero distance and
			// zero time.
			if (i > 5 && i < rings.Length - 10) {
				hpos.InitUnsafe(i);
				flightPlan.CalculateJumpHeights(hpos, rings, false);
				maxDist = flightPlan.GetJumpDistanceLocalPlayer();
				if (maxDist > maxJumpDist) {
					maxJumpDist = maxDist;
				}
				// Air time is the song-time gap between the launch ring and the landing ring
				// maxDist rings ahead.
				maxTime = rings[i + maxDist].seconds - rings[i].seconds;
				if (maxTime > maxJumpTime) {
					maxJumpTime = maxTime;
				}
			} else {
				maxDist = 0;
				maxTime = 0.0f;
			}
			jumpDistances[i] = maxDist;
			jumpTimes[i] = maxTime;
			rings[i].jumpSeconds = maxTime;
		}

		// PrecalcBestJumpTime passes null colors, so only the numeric arrays and maxima are
		// produced.
		if (colors == null) return;

		//now convert them into colors
		ringColorsByJumpDistance = new Color[rings.Length];
		ringColorsByJumpTime = new Color[rings.Length];
		for (int i = 0; i < rings.Length; i++) {
			// Both values are normalised to 0..1 against the longest jump found; jumps under 1.5 s
			// are shown black instead.
			float colorLevel = (float)jumpDistances[i] / maxJumpDist;
			ringColorsByJumpDistance[i] = GetColorFrom01Float(colors, colorLevel);
			colorLevel = jumpTimes[i] / maxJumpTime;
			if (jumpTimes[i] < 1.5f) {
				ringColorsByJumpTime[i] = Color.black;	//dont display anything
			} else {
				ringColorsByJumpTime[i] = GetColorFrom01Float(colors, colorLevel);
			}
		}
	}

	private JUMPNODE[] PrecalcOptimalJumps(float minAirTimeForMark) {

		TrackServer.Node[] rings = Highway.Instance.rings;
		List<int> bestRings = new List<int>();
		// Greedy scan: a ring qualifies when its air time reaches the threshold and two checks
		// pass. No earlier ring within maxJumpDist+5 whose jump reaches it may fly longer, and no
		// ring inside its own jump may fly longer.
		for (int i = 5; i < rings.Length-30; i++) {
			bool bestRing = false;
			if (jumpTimes[i] >= minAirTimeForMark) {
				bestRing = true;
				int minDist = i - maxJumpDist - 5;
				minDist = Mathf.Max(0, minDist);
				//check the rings before for itself being bad
				for (int j = minDist; j < i; j++) {
					if ((jumpTimes[j] > jumpTimes[i]) && ((j + jumpDistances[j]) >= i)) {
						bestRing = false;
					}
				}
				//check the rings ahead for itself being bad
				int maxDist = i + jumpDistances[i];	//dont include end, cause we dont care about that
				maxDist = Mathf.Min(rings.Length - 5, maxDist);
				for (int j = i + 1; j < maxDist; j++) {
					if (jumpTimes[j] > jumpTimes[i]) {
						bestRing = false;
					}
				}
			}
			if (bestRing) {
				bestRings.Add(i);
				// Together with the loop's i++, this skips past the landing ring; e.g. accepting
				// ring 100 with distance 40 makes 141 the next candidate, so marks never overlap.
				i += jumpDistances[i];
			}
		}
		bestJumpRings = bestRings.ToArray();

		JUMPNODE[] pJumps = new JUMPNODE[bestJumpRings.Length];
		JUMPNODE pNode;
		for (int i = 0; i < pJumps.Length; i++) {
			pNode = new JUMPNODE();
			pNode.highwayRing = bestJumpRings[i];
			pNode.airDuration = jumpTimes[pNode.highwayRing];
			pNode.ringDist = jumpDistances[pNode.highwayRing];
			pJumps[i] = pNode;
		}
		return pJumps;
	}

	private Color GetColorFrom01Float(Color[] colors, float the01Float) {
		// Scaling by Length-1.001 keeps 1.0 just under the last index; e.g. 5 colors and 0.5 give
		// 1.9995, so index 1 is blended about 0.9995 toward color 2. The clamp keeps index+1 in
		// range for inputs above 1, and at least two colors are needed.
		float linearVal = the01Float * (colors.Length - 1.001f);
		int index = (int)linearVal; //trucate
		float remainder = linearVal-(float)index;
		if (index > colors.Length - 2) {
			index = colors.Length - 2;
			remainder = 0.99f;
		}
		return colors[index] * (1.0f - remainder) + colors[index + 1] * remainder;
	}

}
