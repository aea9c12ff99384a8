/*
 * Keeps the single shared array of track nodes (rings) and everything derived from it: guardrail
 * heights, colors from tilt, bounds, an intensity ranking and jump markings. It also answers
 * per-frame lookups that turn playhead time or fractional ring positions into ring indices,
 * intensity and water height. FinishTrackFromTrackServer has to run first, because most other
 * methods index rings without a null check. The shape methods (cork and circle twists, loop
 * insertion, a Lua-supplied shape) rebuild positions in 3-unit steps along each ring's pitch and
 * heading, then rerun CalcGuardrailHeights so the guardrails follow the new heights.
 * ApplyLoopiness reads the jump heights that MarkOptimalJumps writes, so loops only appear after
 * that call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Highway
{
    /// <summary>
    /// The track nodes, in track order. Assigned in FinishTrackFromTrackServer and reshaped in
    /// place by the twist, loop and Lua methods.
    /// </summary>
    public TrackServer.Node[] rings;

    /// <summary>
    /// Ring indices sorted from highest intensity to lowest, so entry 0 is the index of the most
    /// intense ring.
    /// </summary>
    public int[] ringIndicesByIntensity;

    /// <summary>
    /// Second output of GetWavingWaterHeight: the intensity interpolated at the queried position.
    /// It is written only on the water path.
    /// </summary>
    public float extraReturn_WavingWaterIntensity;

    /// <summary>
    /// Number of jumps whose heights MarkOptimalJumps wrote into veryBestJumps_JumpHeight on its
    /// last run.
    /// </summary>
    public int veryBestJumpsRecorded;

    /// <summary>
    /// ApplyCorkTwist rescales heights only when this is below 99999, so the default of 1E+09
    /// leaves heights as integrated.
    /// </summary>
    public static float maxAllowedTrackHeight = 1E+09f;

    private float fTiltSmoother;

    private bool bExtremeSteep;

    private float maxTilt = 0.7f;

    /// <summary>
    /// Scratch position shared by CalcWavingWaterHeights and GetWavingWaterHeight. Each call
    /// re-Inits it before reading, because the other call may have moved it.
    /// </summary>
    private SongSync.HighwayPosition mPlayHead;

    private static Highway instance;

    /// <summary>
    /// Cached result of GetCurrentIntensity, valid while currentIntensityUpdateFrame equals
    /// Time.frameCount.
    /// </summary>
    private float currentIntensity;

    private int currentIntensityUpdateFrame;

    /// <summary>
    /// Buffer of numWavingWaterHeights water heights. Entry k belongs to ring wavingWater_StartRing
    /// + k.
    /// </summary>
    private float[] wavingWaterHeights;

    private int numWavingWaterHeights = 200;

    private int wavingWater_StartRing = 0;

    /// <summary>
    /// Starts at -1 so it never matches a real frame count, which forces the buffer to be built on
    /// the first water query.
    /// </summary>
    private int wavingWaterUpdateFrame = -1;

    /// <summary>
    /// Axis-aligned box around all ring positions, filled by GetTrackBounds.
    /// </summary>
    public Vector3 trackBounds_Min;
    public Vector3 trackBounds_Max;

    /// <summary>
    /// Smallest and largest physicalTilt over all rings. GetColorFromSlope uses them to map a tilt
    /// onto 0..1.
    /// </summary>
    public float minSlope;
    public float maxSlope;

    /// <summary>
    /// Creates the singleton lazily on first access. The constructor registers itself, so the
    /// result of new is not kept here.
    /// </summary>
    public static Highway Instance
    {
        get
        {
            if (instance == null)
            {
                new Highway();
            }
            return instance;
        }

    }
    /// <summary>
    /// Only the first construction becomes the singleton. A later one logs an error and returns
    /// early, so Instance keeps returning the first object and the extra object never gets a play
    /// head.
    /// </summary>
    public Highway()
    {
        if (instance != null)
        {
            Logger.LogError("Highway.cs DOH: tried to create a second singleton");
            return;
        }
        instance = this;
        this.mPlayHead = new SongSync.HighwayPosition();
    }

    /// <summary>
    /// Interpolates intensityNormalized between the ring under the global playhead and the next
    /// one, computing it at most once per frame. Example: ringPos 12.25 gives ring 12, nextRing 13
    /// and t 0.25, so the result is 0.75·I12 + 0.25·I13. At the last ring, nextRing clamps to the
    /// same ring and its value is returned unchanged.
    /// </summary>
    public float GetCurrentIntensity()
    {
        if (this.currentIntensityUpdateFrame == Time.frameCount)
        {
            return this.currentIntensity;
        }
        float ringPos = SongSync.Playhead.ringPos;
        float ringFloor = Mathf.Floor(ringPos);
        float t = Mathf.Clamp01(ringPos - ringFloor);
        int ring = Mathf.Max(0, (int)ringFloor);
        int nextRing = Mathf.Min(this.rings.Length - 1, ring + 1);
        this.currentIntensity = Mathf.Lerp(this.rings[ring].intensityNormalized, this.rings[nextRing].intensityNormalized, t);
        this.currentIntensityUpdateFrame = Time.frameCount;
        return this.currentIntensity;
    }

    /// <summary>
    /// Returns the last ring whose seconds is at or before elapsedTime, or 0 if the time is earlier
    /// than every ring. Ring seconds must not decrease along the array. A coarse pass samples every
    /// 40th ring and a fine pass scans at most 40 rings from there. Example with rings 0.1 s apart
    /// and 5.03 s: the coarse pass stops at ring 80 (8.0 s) and keeps ring 40, then the fine pass
    /// stops at ring 51 (5.1 s) and returns 50.
    /// </summary>
    public int GetRingFromElapsedTime(float elapsedTime)
    {
        int ring = 0;
        int searchEnd;
        for (int i = 0; i < this.rings.Length; i+=40)
        {
            if (this.rings[i].seconds > elapsedTime)
            {
                break;
            }
            ring = i;
        }
        {
            // The next coarse sample, ring + 40, was already past the time (or past the array
            // end), so the fine scan never needs to go beyond it. Clamping to Length covers the
            // tail.
            searchEnd = Mathf.Min(this.rings.Length, ring + 40);
            int i = ring;
            for (; i < searchEnd; i++)
            {
                if (this.rings[i].seconds > elapsedTime)
                {
                    break;
                }
                ring = i;
            }
        }
        return ring;
    }

    /// <summary>
    /// A pair of ring indices, both inclusive, as returned by FindStartEndSpanForDuration.
    /// </summary>
    public struct TwoInts
    {
        public int start;

        public int end;

        public TwoInts(int start, int end)
        {
            this.start = start;
            this.end = end;
        }


    }

    /// <summary>
    /// Both offsets are added to the current ring's time. The backward walk takes the first ring at
    /// or before current + prescanTime, so only a negative prescanTime moves start before the
    /// current ring. The forward walk takes the first ring at or after current + postscanTime. If
    /// no ring qualifies, that bound stays at iCurrentRing. Example: the current ring at 10 s with
    /// -1 and 2 gives the last ring at or before 9 s and the first ring at or after 12 s.
    /// </summary>
    public TwoInts FindStartEndSpanForDuration(int iCurrentRing, float prescanTime, float postscanTime)
    {
        int start = iCurrentRing;
        int end = iCurrentRing;
        float startSeconds = this.rings[iCurrentRing].seconds + prescanTime;
        for (int i = iCurrentRing; i >= 0; i--)
        {
            if (this.rings[i].seconds <= startSeconds)
            {
                start = i;
                break;
            }
        }
        float endSeconds = this.rings[iCurrentRing].seconds + postscanTime;
        for (int i = iCurrentRing; i < this.rings.Length; i++)
        {
            if (this.rings[i].seconds >= endSeconds)
            {
                end = i;
                break;
            }
        }
        return new TwoInts(start, end);
    }

    /// <summary>
    /// Within the time span, and within a window of ±10 rings when any ring in that window is
    /// marked optimal, picks the ring whose jumpSeconds is closest to targetAirTime. On a tie the
    /// earlier ring wins, because only a strictly smaller difference replaces the best.
    /// </summary>
    public TrackServer.Node FindBestJumpRing(int iCurrentRing, float prescanTime, float postscanTime, float targetAirTime)
    {
        TwoInts twoInts = this.FindStartEndSpanForDuration(iCurrentRing, prescanTime, postscanTime);
        int start = twoInts.start;
        int end = twoInts.end;
        bool optimalJumpNearby = false;
        int nearStart = Mathf.Max(0, iCurrentRing - 10);
        int nearEnd = Mathf.Min(this.rings.Length - 1, iCurrentRing + 10);
        for (int i = nearStart; i <= nearEnd; i++)
        {
            if (this.rings[i].isOptimalJump)
            {
                optimalJumpNearby = true;
            }
        }
        if (optimalJumpNearby)
        {
            start = Mathf.Min(start, nearStart);
            end = Mathf.Max(end, nearEnd);
        }
        // The search always covers at least the current ring, so the first ring with a difference
        // below 9999 becomes the best. Ring 0 is returned only if every difference is 9999 or
        // more.
        float bestAirTimeDiff = 9999f;
        int bestRing = 0;
        for (int i = start; i <= end; i++)
        {
            float airTimeDiff = Mathf.Abs(targetAirTime - this.rings[i].jumpSeconds);
            if (airTimeDiff < bestAirTimeDiff)
            {
                bestAirTimeDiff = airTimeDiff;
                bestRing = i;
            }
        }
        return this.rings[bestRing];
    }

    /// <summary>
    /// Clears the jump flags on every ring, flags each jump ring and its hint window, and then
    /// writes flight-path heights above the track for the longest jumps. Jumps are taken in order
    /// of descending airDuration. Because flag stays false, the loop stops at the first jump
    /// shorter than 5 s once 3 have been recorded. Example: durations 9, 7, 4, 3 record 9, 7 and 4,
    /// then stop at 3. Durations 8, 6, 5, 1 record 8, 6 and 5, then stop at 1.
    /// </summary>
    public void MarkOptimalJumps(FlightPlanPrescanner.JUMPNODE[] bestJumps)
    {
        for (int i = 0; i < this.rings.Length; i++)
        {
            this.rings[i].isOptimalJump = false;
            this.rings[i].veryBestJumps_JumpHeight = 0f;
            this.rings[i].showAsJumpHint = false;
        }
        int iEndRing = 0;
        for (int j = 0; j < bestJumps.Length; j++)
        {
            this.rings[bestJumps[j].highwayRing].isOptimalJump = true;
            int num = Mathf.Max(0, bestJumps[j].highwayRing - 5);
            // The hint window is [ring-5, ring+5). The end is exclusive and clamped to Length, and
            // the start is clamped to 0.
            iEndRing = Mathf.Min(this.rings.Length, bestJumps[j].highwayRing + 5);
            for (int k = num; k < iEndRing; k++)
            {
                this.rings[k].showAsJumpHint = true;
            }
        }
        List<FlightPlanPrescanner.JUMPNODE> list = new List<FlightPlanPrescanner.JUMPNODE>();
        for (int j = 0; j < bestJumps.Length; j++)
        {
            list.Add(bestJumps[j]);
        }
        // Sorts a copy so the caller's array keeps its order. p2 is compared to p1, which gives
        // descending airDuration.
        list.Sort((FlightPlanPrescanner.JUMPNODE p1, FlightPlanPrescanner.JUMPNODE p2) => p2.airDuration.CompareTo(p1.airDuration));
        bool flag = false;
        int num2 = 3;
        this.veryBestJumpsRecorded = 0;
        float num3 = 5f;
        for (int l = 0; l < list.Count; l++)
        {
            if (!flag && (list[l].airDuration < num3 && this.veryBestJumpsRecorded >= num2))
            {
                break;
            }
            SongSync.HighwayPosition highwayPosition = new SongSync.HighwayPosition();
            // A position placed exactly on the jump ring. The count returned by
            // CalculateJumpHeights bounds how many consecutive rings from there read
            // jumpHeightsLocalPlayer.
            highwayPosition.InitUnsafe(list[l].highwayRing);
            int jumpPointCount = FlightPathCalculator.Instance.CalculateJumpHeights(highwayPosition, this.rings, false);
            float[] jumpHeightsLocalPlayer = FlightPathCalculator.Instance.jumpHeightsLocalPlayer;
            int num4 = 0;
            for (int k = list[l].highwayRing; k < list[l].highwayRing + jumpPointCount; k++)
            {
                // Stores the height of the flight path above the ring's own surface, not its world
                // height.
                this.rings[k].veryBestJumps_JumpHeight = jumpHeightsLocalPlayer[num4] - this.rings[k].pos.y;
                num4++;
            }
            this.veryBestJumpsRecorded++;
        }
    }

    /// <summary>
    /// Fills the buffer from startRing with up to numWavingWaterHeights values. Without water, each
    /// value is the ring's pos.y. With water, each value is the guardrail height at the ring minus
    /// the guardrail-to-surface offset sampled at a position stretched away from the playhead by
    /// waterCompression. Example: compression 0.5, playhead 100, ring 110 takes its offset from
    /// position 115, while ring 90 takes it from 85. Near the track end fewer values are written,
    /// and the remaining slots keep their earlier contents.
    /// </summary>
    private void CalcWavingWaterHeights(int startRing)
    {
        float waterCompression = CharacterManager.Instance.waterCompression;
        // Allocated once. Later calls overwrite the same buffer.
        if (this.wavingWaterHeights == null)
        {
            this.wavingWaterHeights = new float[this.numWavingWaterHeights];
        }
        this.wavingWater_StartRing = startRing;
        int num = 0;
        float num2 = (float)startRing;
        if (Game.Instance.useWater)
        {
            for (int i = startRing; i < this.rings.Length; i++)
            {
                // The offset is sampled at the stretched position. The play head is then re-Init'd
                // at the unstretched position for the guardrail term.
                this.mPlayHead.Init(num2 + waterCompression * (num2 - SongSync.Playhead.ringPos));
                float num3 = this.rings[this.mPlayHead.iCurrentRing].guardrailHeight - this.rings[this.mPlayHead.iCurrentRing].pos.y;
                float num4 = this.rings[this.mPlayHead.iNextRing].guardrailHeight - this.rings[this.mPlayHead.iNextRing].pos.y;
                float num5 = num3 + this.mPlayHead.fRingLerp * (num4 - num3);
                this.mPlayHead.Init(num2);
                float guardrailHeight = this.rings[this.mPlayHead.iCurrentRing].guardrailHeight;
                float guardrailHeight2 = this.rings[this.mPlayHead.iNextRing].guardrailHeight;
                float num6 = guardrailHeight + this.mPlayHead.fRingLerp * (guardrailHeight2 - guardrailHeight);
                this.wavingWaterHeights[num++] = num6 - num5;
                if (num >= this.numWavingWaterHeights)
                {
                    break;
                }
                num2 += 1f;
            }
            return;
        }
        for (int j = startRing; j < this.rings.Length; j++)
        {
            this.wavingWaterHeights[num++] = this.rings[j].pos.y;
            if (num >= this.numWavingWaterHeights)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns a height at a fractional ring position by interpolating between iCurrentRing and
    /// iNextRing. With water on, the buffer is rebuilt at most once per frame, starting 5 rings
    /// behind the global playhead. Buffered values are used when the ring lies inside that window,
    /// and raw pos.y is used otherwise. Example: the window starts at 95, so ring 100 reads entry
    /// 5. The interpolated intensity is left in extraReturn_WavingWaterIntensity.
    /// </summary>
    public float GetWavingWaterHeight(float objectRingPos, float waterCompressionIgnored = 0f)
    {
        this.mPlayHead.Init(objectRingPos);
        float heightHere;
        float heightNext;
        if (!Game.Instance.useWater)
        {
            heightHere = this.rings[this.mPlayHead.iCurrentRing].pos.y;
            heightNext = this.rings[this.mPlayHead.iNextRing].pos.y;
            return heightHere + this.mPlayHead.fRingLerp * (heightNext - heightHere);
        }
        if (this.wavingWaterUpdateFrame != Time.frameCount)
        {
            this.wavingWaterUpdateFrame = Time.frameCount;
            this.CalcWavingWaterHeights(Mathf.Max(0, SongSync.Playhead.iCurrentRing - 5));
            // CalcWavingWaterHeights moved the shared play head, so it is placed back at the
            // queried position before it is read below.
            this.mPlayHead.Init(objectRingPos);
        }
        this.extraReturn_WavingWaterIntensity = this.rings[this.mPlayHead.iCurrentRing].intensity + this.mPlayHead.fRingLerp * (this.rings[this.mPlayHead.iNextRing].intensity - this.rings[this.mPlayHead.iCurrentRing].intensity);
        // The upper bound stops one slot short of the buffer end, which leaves room for the
        // iNextRing entry.
        if (this.mPlayHead.iCurrentRing < this.wavingWater_StartRing + this.numWavingWaterHeights - 1 && this.mPlayHead.iCurrentRing >= this.wavingWater_StartRing)
        {
            heightHere = this.wavingWaterHeights[this.mPlayHead.iCurrentRing - this.wavingWater_StartRing];
            heightNext = this.wavingWaterHeights[this.mPlayHead.iNextRing - this.wavingWater_StartRing];
            return heightHere + this.mPlayHead.fRingLerp * (heightNext - heightHere);
        }
        heightHere = this.rings[this.mPlayHead.iCurrentRing].pos.y;
        heightNext = this.rings[this.mPlayHead.iNextRing].pos.y;
        return heightHere + this.mPlayHead.fRingLerp * (heightNext - heightHere);
	}

	/// <summary>
	/// Same segment fit as CalcGuardrailHeights, except that the deviation from the chord is
	/// divided by the cosine of the ring's tilt. It also has separate limits for track above the
	/// chord (num5) and below it (num6), both 3.
	/// </summary>
	public TrackServer.Node[] CalcGuardrailHeightsOLD()
	{
        Debug.Log("CalcGuardrailHeights");
       	
        // Candidate segment lengths in rings, tried from shortest to longest.
        int[] array = new int[] { 2, 9, 15, 25, 35, 55, 85 };
		
		// Counts how often each length is chosen, indexed by length. 100 slots cover the largest
		// length, 85.
		int[] array2 = new int[100];
		for (int i = 0; i < array2.Length; i++)
		{
			array2[i] = 0;
		}

		int iend = 0;
		int num = 0;
		int num2 = 0;
		float num3 = 0f;
		
        List<int> list = new List<int>();
		float num5 = 3f;
		float num6 = 3f;
		int lngcount = array[0];
		int num7 = 0;
		bool flag = false;
		for (; num7 < this.rings.Length; num7 = num)
		{
			lngcount = array[0];
			for (int i = 0; i < array.Length; i++)
			{
				iend = num7;
				num2 = array[i];
				num = num7 + num2;
				if (num >= this.rings.Length)
				{
					for (int j = iend; j < this.rings.Length; j++)
					{
						this.rings[j].guardrailHeight = this.rings[j].pos.y;
					}
					flag = true;
					break;
				}
				num3 = (this.rings[num].pos.y - this.rings[iend].pos.y) / (float)num2;
				float num8 = 1f;
				bool flag2 = true;
				for (int j = iend + 1; j <= num; j++)
				{
                    // sin(90° - |tilt|) equals cos(tilt), so steep rings magnify the gap. At a
                    // tilt of 60° the factor is 0.5, and a 2-unit gap counts as 4, which fails the
                    // limit of 3.
                    float num9 = 90f - Mathf.Abs(this.rings[j].rotVector.y);
                    float pos_y = this.rings[j].pos.y;
					float num10 = this.rings[num7].pos.y + num8 * num3;
					// flag3 is true when the track rises above the chord. That selects num5; the
					// below-chord case selects num6.
					bool flag3 = num10 < pos_y;
					float num11 = Mathf.Abs(num10 - pos_y);
					float num12 = Mathf.Sin(0.017453292f * num9);
					float num13 = num11 / num12;
					if (flag3 && num13 > num5)
					{
						flag2 = false;
						break;
					}
					if (!flag3 && num13 > num6)
					{
						flag2 = false;
						break;
					}
					num8 += 1f;
				}
				if (!flag2)
				{
					break;
				}
				lngcount = array[i];
			}
			if (flag)
			{
				break;
			}
			iend = num7;
			array2[lngcount]++;
			num2 = lngcount;
			num = iend + num2;
			num3 = (this.rings[num].pos.y - this.rings[iend].pos.y) / (float)num2;
			float num14 = 0f;
			for (int j = iend; j <= num; j++)
			{
				this.rings[j].guardrailHeight = this.rings[iend].pos.y + num3 * num14;
				num14 += 1f;
			}
			if (num > 3 && num < this.rings.Length - 3)
			{
				list.Add(num);
			}
		}
		foreach (int num15 in list)
		{
			float delta = this.rings[num15 + 1].guardrailHeight - this.rings[num15 - 1].guardrailHeight;
			this.rings[num15].guardrailHeight = this.rings[num15 - 1].guardrailHeight + delta / 2f;
			delta = this.rings[num15 + 2].guardrailHeight - this.rings[num15].guardrailHeight;
			this.rings[num15 + 1].guardrailHeight = this.rings[num15].guardrailHeight + delta / 2f;
			delta = this.rings[num15 - 2].guardrailHeight - this.rings[num15].guardrailHeight;
			this.rings[num15 - 1].guardrailHeight = this.rings[num15].guardrailHeight + delta / 2f;
		}
		return this.rings;
	}


    /// <summary>
    /// Fits a piecewise-linear guardrail under the ring heights. From each segment start it tries
    /// the lengths in order and keeps the longest one for which every ring stays within 3 units of
    /// the straight line to the end ring. It writes that line into guardrailHeight, and the end
    /// ring becomes the next start, so neighbouring segments share a ring. Joints away from the
    /// track ends are then softened. If even length 2 fails, lngcount keeps its initial value of 2,
    /// so each segment spans at least 2 rings.
    /// </summary>
    public TrackServer.Node[] CalcGuardrailHeights()
    {
        Debug.Log("CalcGuardrailHeights");

        int[] array = new int[] { 2, 9, 15, 25, 35, 55, 85 };

        int[] array2 = new int[100];
        for (int i = 0; i < array2.Length; i++)
        {
            array2[i] = 0;
        }

        int iend = 0;
        int num = 0;
        int num2 = 0;
        float num3 = 0f;

        List<int> list = new List<int>();
        int lngcount = array[0];
        int num7 = 0;
        bool flag = false;
        for (; num7 < this.rings.Length; num7 = num)
        {
            lngcount = array[0];
            for (int i = 0; i < array.Length; i++)
            {
                iend = num7;
                num2 = array[i];
                num = num7 + num2;
                // As soon as a candidate end runs past the array, every ring from the segment
                // start onward takes its own pos.y and fitting stops. A shorter length that
                // already fitted is dropped.
                if (num >= this.rings.Length)
                {
                    for (int j = iend; j < this.rings.Length; j++)
                    {
                        this.rings[j].guardrailHeight = this.rings[j].pos.y;
                    }
                    flag = true;
                    break;
                }
                // Rise per ring along the chord. Example: heights 10 and 28 over 9 rings give 2
                // per ring.
                num3 = (this.rings[num].pos.y - this.rings[iend].pos.y) / (float)num2;
                float num8 = 1f;
                bool flag2 = true;
                for (int j = iend + 1; j <= num; j++)
                {
                    float pos_y = this.rings[j].pos.y;
                    float num10 = this.rings[num7].pos.y + num8 * num3;
                    if (Mathf.Abs(num10 - pos_y) > 3)
                    {
                        flag2 = false;
                        break;
                    }
                    num8 += 1f;
                }
                if (!flag2)
                {
                    break;
                }
                lngcount = array[i];
            }
            if (flag)
            {
                break;
            }
            // num and num3 still hold the last candidate tried, which may have failed, so the
            // chosen length is recomputed before writing.
            iend = num7;
            array2[lngcount]++;
            num2 = lngcount;
            num = iend + num2;
            num3 = (this.rings[num].pos.y - this.rings[iend].pos.y) / (float)num2;
            float num14 = 0f;
            for (int j = iend; j <= num; j++)
            {
                this.rings[j].guardrailHeight = this.rings[iend].pos.y + num3 * num14;
                num14 += 1f;
            }
            // Only joints with at least 4 rings on each side are kept, so num15 ± 2 below is
            // always a valid index.
            if (num > 3 && num < this.rings.Length - 3)
            {
                list.Add(num);
            }
        }
        // Each joint first moves to the midpoint of its neighbours. Then ring+1 and ring-1 move to
        // the midpoint between the new joint and ring±2. Order matters because both later steps
        // read the updated joint. Example: heights 0, 1, 4, 3, 2 become 0, 1, 2, 2, 2.
        foreach (int num15 in list)
        {
            float delta = this.rings[num15 + 1].guardrailHeight - this.rings[num15 - 1].guardrailHeight;
            this.rings[num15].guardrailHeight = this.rings[num15 - 1].guardrailHeight + delta / 2f;
            delta = this.rings[num15 + 2].guardrailHeight - this.rings[num15].guardrailHeight;
            this.rings[num15 + 1].guardrailHeight = this.rings[num15].guardrailHeight + delta / 2f;
            delta = this.rings[num15 - 2].guardrailHeight - this.rings[num15].guardrailHeight;
            this.rings[num15 - 1].guardrailHeight = this.rings[num15].guardrailHeight + delta / 2f;
        }
        return this.rings;
    }

    /// <summary>
    /// A positive delta scans forward for the first ring at least timeDelta seconds later. Zero or
    /// a negative delta scans backward for the first ring at least |timeDelta| earlier, so zero
    /// returns startRing itself. Returns -1 when the track ends first.
    /// </summary>
    public int GetNextRingByTimeDelta(int startRing, float timeDelta)
    {
        float seconds = this.rings[startRing].seconds;
        int i;
        if (timeDelta > 0f)
        {
            for (i = startRing; i < this.rings.Length; i++)
            {
                if (this.rings[i].seconds - seconds >= timeDelta)
                {
                    return i;
                }
            }
        }
        else
        {
            for (i = startRing; i >= 0; i--)
            {
                if (this.rings[i].seconds - seconds <= timeDelta)
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Ring 0 and out-of-range indices fall back to rings[1]. Otherwise only pos and rot are
    /// blended toward the next ring, and every other field comes from the current ring.
    /// Quaternion.Lerp normalizes its result.
    /// </summary>
    public TrackServer.Node GetInterpolatedNode(SongSync.HighwayPosition playhead)
    {
        if (playhead.iCurrentRing < 1 || playhead.iCurrentRing >= this.rings.Length)
        {
            return this.rings[1];
        }
        TrackServer.Node result = this.rings[playhead.iCurrentRing];
        if (playhead.fRingLerp > 0f)
        {
            result.pos = MathS.Vector3Lerp(result.pos, this.rings[playhead.iNextRing].pos, playhead.fRingLerp);
            result.rot = Quaternion.Lerp(result.rot, this.rings[playhead.iNextRing].rot, playhead.fRingLerp);
        }
        return result;
    }

    /// <summary>
    /// Weighted mean of rotVector over rings [start, end). The first ring is weighted by
    /// headWeight, the last by tailWeight, and the rest by 1. The divisor (end-start) - 2 + head +
    /// tail equals the weight sum when at least two rings are covered.
    /// </summary>
    private Vector3 GetAverageAngles(int start, int end, float headWeight, float tailWeight)
    {
        Vector3 result = new Vector3(0f, 0f, 0f);
        start = Mathf.Max(0, Mathf.Min(start, this.rings.Length - 1));
        end = Mathf.Max(0, Mathf.Min(end, this.rings.Length - 1));
        float num = (float)end - (float)start;
        if (num > 0f)
        {
            float num2 = num - 2f + headWeight + tailWeight;
            if (start < this.rings.Length && end < this.rings.Length)
            {
                for (int i = start; i < end; i++)
                {
                    float num3 = 1f;
                    if (i == start)
                    {
                        num3 = headWeight;
                    }
                    else if (i == end - 1)
                    {
                        num3 = tailWeight;
                    }
                    result.y += num3 * (this.rings[i].rotVector.y / num2);
                    result.x += num3 * (this.rings[i].rotVector.x / num2);
                    result.z += num3 * (this.rings[i].rotVector.z / num2);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Turns a fractional span into partial end weights. Example: 2.25 to 5.5 covers rings 2 to 5
    /// with weights 0.75, 1, 1 and 0.5, and the divisor is 4 - 2 + 1.25 = 3.25.
    /// </summary>
    public Vector3 GetAverageAngles(float start, float end)
    {
        float startFraction = start - Mathf.Floor(start);
        float endFraction = end - Mathf.Floor(end);
        return this.GetAverageAngles((int)Mathf.Floor(start), (int)Mathf.Ceil(end), 1f - startFraction, endFraction);
    }

    /// <summary>
    /// Splits 0..1 into equal bins, one per color. Example: 4 colors and 0.6 give 2.4, which picks
    /// index 2. An intensity of 1 would give index 4, so it is clamped to the last color.
    /// </summary>
    private Color GetColorFromIntensity(Color[] colors, float intens)
    {
        float intensity = Mathf.Clamp01(intens);
        int colorIndex = Mathf.Max(0, Mathf.Min(colors.Length - 1, (int)((float)colors.Length * intensity)));
        return colors[colorIndex];
    }

    /// <summary>
    /// Maps the tilt onto 0..1 using the stored slope range and blends the two nearest colors.
    /// Scaling by Length - 1.001 keeps the top of the range just below the last index. Example: 5
    /// colors and a normalized 0.5 give 1.9995, which mixes color 1 and nearly all of color 2.
    /// </summary>
    private Color GetColorFromSlope(Color[] colors, float slope)
    {
        float num = (slope - this.minSlope) / (this.maxSlope - this.minSlope);
        num = Mathf.Clamp01(num);
        num *= (float)colors.Length - 1.001f;
        num = Mathf.Max(0f, num);
        int num2 = (int)num;
        float t = num - (float)num2;
        // Keeps num2 + 1 a valid index by pinning the lower color at Length - 2 and nearly all
        // weight on the last color.
        if (num2 > colors.Length - 2)
        {
            num2 = colors.Length - 2;
            t = 0.99f;
        }
        num2 = Mathf.Min(colors.Length - 1, Math.Max(0, num2));
        int num3 = Mathf.Min(colors.Length - 1, Math.Max(0, num2 + 1));
        return colors[num2] * (1f - t) + colors[num3] * t;
    }

    /// <summary>
    /// Recomputes the slope range before coloring so the colors span the current tilts. The
    /// broadcast does not require a listener.
    /// </summary>
    public void UpdateTrackColors(Color[] colors)
    {
        if (this.rings != null)
        {
            this.GetSlopeMinMax();
            for (int i = 0; i < this.rings.Length; i++)
            {
                this.rings[i].color = this.GetColorFromSlope(colors, this.rings[i].physicalTilt);
            }
            Messenger.Broadcast("UpdatedTrackColors", MessengerMode.DONT_REQUIRE_LISTENER);
            UnityEngine.Debug.Log("Track colors updated");
            return;
        }
        UnityEngine.Debug.LogWarning("tried to update highway colors before rings exist!");
    }

    /// <summary>
    /// Starts from a box turned inside out with ±1E+08 so that the first ring sets both corners. An
    /// empty array leaves it inverted.
    /// </summary>
    private void GetTrackBounds(TrackServer.Node[] rings)
    {
        trackBounds_Min = new Vector3(1E+08f, 1E+08f, 1E+08f);
        trackBounds_Max = new Vector3(-1E+08f, -1E+08f, -1E+08f);
        for (int i = 0; i < rings.Length; i++)
        {
            trackBounds_Min.x = Mathf.Min(rings[i].pos.x, trackBounds_Min.x);
            trackBounds_Min.y = Mathf.Min(rings[i].pos.y, trackBounds_Min.y);
            trackBounds_Min.z = Mathf.Min(rings[i].pos.z, trackBounds_Min.z);
            trackBounds_Max.x = Mathf.Max(rings[i].pos.x, trackBounds_Max.x);
            trackBounds_Max.y = Mathf.Max(rings[i].pos.y, trackBounds_Max.y);
            trackBounds_Max.z = Mathf.Max(rings[i].pos.z, trackBounds_Max.z);
        }
    }

    private void GetSlopeMinMax()
    {
        this.minSlope = 9999f;
        this.maxSlope = -9999f;
        for (int i = 0; i < this.rings.Length; i++)
        {
            if (this.rings[i].physicalTilt > this.maxSlope)
            {
                this.maxSlope = this.rings[i].physicalTilt;
            }
            if (this.rings[i].physicalTilt < this.minSlope)
            {
                this.minSlope = this.rings[i].physicalTilt;
            }
        }
    }

    /// <summary>
    /// Takes the TrackServer track unless crude_rings is passed. physicalTilt saves each ring's
    /// original tilt, because later twists overwrite rotVector.y. The ranking records origOrder and
    /// then sorts copies by intensity; List.Sort is unstable, so the order of equal intensities is
    /// unspecified. The closing cork twist only writes straightPos and straightRot, with no curves
    /// and unscaled pitch.
    /// </summary>
    public TrackServer.Node[] FinishTrackFromTrackServer(UnityEngine.Color[] colors, TrackServer.Node[] crude_rings = null)
    {
        if (crude_rings == null)
        {
            this.rings = TrackServer.Instance.GetTrack();
        }
        else
        {
            this.rings = crude_rings;
        }
        for (int i = 0; i < this.rings.Length; i++)
        {
            this.rings[i].physicalTilt = this.rings[i].rotVector.y;
        }
        // Also called inside UpdateTrackColors. This call sets the range even when no colors are
        // passed.
        this.GetSlopeMinMax();
        if (colors != null)
        {
            this.UpdateTrackColors(colors);
        }
        this.GetTrackBounds(this.rings);
        List<TrackServer.Node> list = new List<TrackServer.Node>();
        for (int i = 0; i < this.rings.Length; i++)
        {
            this.rings[i].origOrder = i;
            list.Add(this.rings[i]);
        }
        list.Sort((TrackServer.Node p1, TrackServer.Node p2) => p2.intensity.CompareTo(p1.intensity));
        this.ringIndicesByIntensity = new int[list.Count];
        for (int i = 0; i < this.ringIndicesByIntensity.Length; i++)
        {
            this.ringIndicesByIntensity[i] = list[i].origOrder;
        }
        this.ApplyCorkTwist(0f, 1f, true);
        return this.rings;
	}

	/// <summary>
	/// Takes angles in radians, since the half angles go straight into Math.Sin and Math.Cos.
	/// </summary>
	private Matrix4x4 CreateMatrixFromYawPitchRoll(float yaw, float pitch, float roll)
	{
		Quaternion quaternion;
		this.BuildQuaternionFromYawPitchRoll(yaw, pitch, roll, out quaternion);
		Matrix4x4 result;
		this.BuildMatrixFromQuaternion(ref quaternion, out result);
		return result;
    }

	/// <summary>
	/// Public form, which rewrites pos, rot and rotVector instead of the straight copies.
	/// </summary>
	public void ApplyCorkTwist(float curvinessScaler, float steepnessScaler)
	{
		this.ApplyCorkTwist(curvinessScaler, steepnessScaler, false);
	}

	/// <summary>
	/// Rebuilds the track by adding one 3-unit step per ring. Pitch is steepnessScaler times the
	/// ring's tilt. Heading accumulates a sine wave with a random period of 750 to 1249 rings,
	/// adding 0.99 · intensity · curvinessScaler · sin per ring. Example: at a quarter period with
	/// intensity 1 and curviness 1, heading grows by 0.99° per ring. rotVector.y is replaced by the
	/// scaled pitch, so each later call scales the already-scaled value.
	/// </summary>
	private void ApplyCorkTwist(float curvinessScaler, float steepnessScaler, bool storeInStraightPosOnly)
	{
		float num = 0f;
		Vector3 vector = new Vector3(0f, 0f, 0f);
		Vector3 vector2 = new Vector3(0f, 0f, 0f);
		float num2 = 3f;
		int num3 =	UnityEngine.Random.Range(750, 1250);
		float num4 = 99999f;
		float num5 = -99999f;
		for (int i = 0; i < this.rings.Length; i++)
		{
			// Tilt range over the original tilts, read before the loop overwrites them. The height
			// cap uses it.
			num4 = Mathf.Min(num4, this.rings[i].rotVector.y);
			num5 = Mathf.Max(num5, this.rings[i].rotVector.y);
		}
		for (int i = 0; i < this.rings.Length; i++)
		{
			float num6 = steepnessScaler * this.rings[i].rotVector.y;
			float value = (float)(i % num3) / (float)num3;
			value *= 6.28318548f;
			value = Mathf.Sin(value);
			float intensity = this.rings[i].intensity;
			float num7 = num + value * 0.99f * intensity * curvinessScaler;
			float num8 = num7 - num;
			num += num8;
			Quaternion lhs = Quaternion.AngleAxis(num6, Vector3.right);
			Quaternion rhs = Quaternion.AngleAxis(num, Vector3.up);
			Quaternion quaternion = rhs * lhs;
			vector2.x = 0f;
			vector2.y = 0f;
			vector2.z = num2;
			vector2 = quaternion * vector2;
			if (!storeInStraightPosOnly)
			{
				this.rings[i].pos = vector + vector2;
				// With a cap, y is set from the tilt ratio alone. Example: cap 50 and minimum tilt
				// -30 put a ring tilted -15 at y 25. The next step starts from this replaced
				// height.
				if (Highway.maxAllowedTrackHeight < 99999f)
				{
					if (this.rings[i].rotVector.y < 0f)
					{
						this.rings[i].pos = new Vector3(this.rings[i].pos.x, Highway.maxAllowedTrackHeight * (this.rings[i].rotVector.y / num4), this.rings[i].pos.z);
					}
					else
					{
						this.rings[i].pos = new Vector3(this.rings[i].pos.x, -Highway.maxAllowedTrackHeight * (this.rings[i].rotVector.y / num5), this.rings[i].pos.z);
					}
				}
				vector = this.rings[i].pos;
				this.rings[i].rotVector.x = num;
				this.rings[i].rotVector.y = num6;
				this.rings[i].rot = Quaternion.Euler(num6, num, 0f);
			}
			else
			{
				this.rings[i].straightPos = vector + vector2;
				vector = this.rings[i].straightPos;
				this.rings[i].straightRot = Quaternion.Euler(num6, num, 0f);
			}
		}
        // Guardrails are always fitted to pos, including when only straightPos changed.
        CalcGuardrailHeights();
    }

    
    /// <summary>
    /// Rebuilds the 100 rings on each side of topRing as a loop. Pitch ramps linearly from
    /// startTilt to endTilt - 360, each ring keeps its heading, and positions advance in 3-unit
    /// steps. Example: topRing 500 rebuilds rings 401 to 600 from ring 400.
    /// </summary>
    private void InsertLoop(int topRing)
    {
        int numLoopRings = 100;
        int startRing = Mathf.Max(0, topRing - numLoopRings);
        int endRing = Mathf.Min(rings.Length - 1, topRing + numLoopRings);
        Vector3 vector2 = rings[endRing].pos;
        int loopRingCount = endRing - startRing;
        float startTilt = rings[startRing].rotVector.y;
        float endTilt = rings[endRing].rotVector.y;
        Debug.Log("InsertLoop. StartTilt:" + startTilt + " endTilt:" + endTilt);
        float rotDelta = -360 + (endTilt - startTilt);
        Vector3 fwdOffset;
        float x = 3f;
        Vector3 startPosition = rings[startRing].pos;

        for (int i = startRing + 1; i <= endRing; i++)
        {
            var newtilt = startTilt + rotDelta * ((i - startRing) / (float)loopRingCount);
            var newheading = rings[i].rotVector.x;
            Quaternion q1 = Quaternion.AngleAxis(newtilt, Vector3.right);
            Quaternion q = Quaternion.AngleAxis(newheading, Vector3.up);
            Quaternion quaternion = q * q1;

            fwdOffset.x = 0.0f;
            fwdOffset.y = 0.0f;
            fwdOffset.z = x;

            fwdOffset = quaternion * fwdOffset;

            rings[i].pos = startPosition + fwdOffset;
            startPosition = rings[i].pos;

            rings[i].rotVector.x = newheading;
            rings[i].rotVector.y = newtilt;
            rings[i].rot = Quaternion.Euler(newtilt, newheading, rings[i].rotVector.z);
        }

        //fix up stuff after the loop to acct for the fact that it went down when it ended
        float tiltError = rings[endRing].rotVector.y - endTilt;
        // tiltError works out to -360, an equivalent angle. posError shifts every later ring so
        // the track continues from where the loop ends.
        Vector3 posError = rings[endRing].pos - vector2;
        int ctr = 0;
        for (int i = endRing + 1; i < rings.Length; i++)
        {
            rings[i].pos += posError;
            rings[i].rotVector.y += tiltError;

            // After the loop, roll climbs from 0 to 360 over 200 rings, returns to 0 over the next
            // 200, and stays 0 beyond that.
            float tilt = 0;
            if(ctr < 200)
            {
                tilt = 360 * (ctr / 200f);
            }
            else if (ctr < 400)
            {
                tilt = Mathf.Lerp(360, 0, (ctr - 200) / 200f);
            }
            rings[i].rotVector.z = tilt;

            rings[i].rot = Quaternion.Euler(rings[i].rotVector.y, rings[i].rotVector.x, tilt);
            ctr += 1;
        }



    }

    /// <summary>
    /// Inserts a loop at the first ring of each streak whose jump height is above 0.01. A loop is
    /// only added when more than 100 rings have passed since the last jump ring, and the -99999
    /// start lets the first streak always qualify. Inside a streak the gap is 1, so no second loop
    /// is added there.
    /// </summary>
    public void ApplyLoopiness()
    {
        bool inStreak = false;
        int pastJumpIndex = -99999;
        for (int i = 0; i < rings.Length; i++)
        {
            if(!inStreak)
            {
                if (rings[i].veryBestJumps_JumpHeight > 0.01f)
                {
                    if((i - pastJumpIndex) > 100)
                    {
                        InsertLoop(i);
                        inStreak = true;
                    }
                }
            }

            if(rings[i].veryBestJumps_JumpHeight < 0.01f)
            {
                inStreak = false;
            }
            else
            {
                pastJumpIndex = i;
            }
        }

        CalcGuardrailHeights();

    }

    /// <summary>
    /// Needs exactly one Lua node per ring. Otherwise it logs, broadcasts LuaModError with both
    /// counts and leaves the track unchanged. Positions are rebuilt from pitch and heading in
    /// 3-unit steps, starting one step behind luarings[0].pos. Unity applies roll first and roll
    /// does not move the forward axis, so ring 0 lands exactly on luarings[0].pos.
    /// </summary>
    public void ApplyLuaTrackshape(List<TrackServer.Node> luarings)
    {
        Debug.Log("ApplyLuaTrackshape");
        if (luarings.Count != rings.Length)
        {
            Logger.LogError("lua track shape has wrong node count");
            Messenger<string>.Broadcast("LuaModError", "lua track shape has wrong node count: " + luarings.Count + ". should be:" + rings.Length);
            return;
        }
        Quaternion q = Quaternion.Euler(luarings[0].rotVector.y, luarings[0].rotVector.x, luarings[0].rotVector.z);
        Vector3 fwdOffset = new Vector3(0, 0, 3);
        Vector3 rotatedback = q * (-1 * fwdOffset);
        Vector3 startPosition = luarings[0].pos + rotatedback;

        for (int i = 0; i < luarings.Count; i++)
        {
            Quaternion q1 = Quaternion.AngleAxis(luarings[i].rotVector.y, Vector3.right);
            Quaternion q2 = Quaternion.AngleAxis(luarings[i].rotVector.x, Vector3.up);
            Quaternion quaternion = q2 * q1;

            Vector3 forwardOffsetThisFrame = quaternion * fwdOffset;

            startPosition += forwardOffsetThisFrame;
            rings[i].pos = startPosition;

            rings[i].rotVector = luarings[i].rotVector;
            rings[i].rot = Quaternion.Euler(luarings[i].rotVector.y, luarings[i].rotVector.x, luarings[i].rotVector.z);
            rings[i].funkyrot = luarings[i].funkyrot;
            rings[i].trackScale = luarings[i].trackScale;
        }

        GetTrackBounds(rings);
        CalcGuardrailHeights();
    }

    /// <summary>
    /// A first pass measures the z distance covered by a pitch-only path before each ring. Heading
    /// then turns five full circles in proportion to that distance. Pitch ignores the rings' tilts:
    /// it starts from the last ring's tilt and drops 0.3° per ring. Example: over 1000 rings pitch
    /// falls by 300°.
    /// </summary>
    public void ApplyLoopCircleTwist()
    {
        float lotsoftwistybs = 0;
        float num2 = 0f;
        Vector3 vector = new Vector3(0f, 0f, 0f);
        Vector3 vector2 = new Vector3(0f, 0f, 0f);
        float num3 = 3f;
        float num5 = 1f;
        UnityEngine.Random.Range(750, 1250);

        float[] posZ = new float[this.rings.Length];
        Vector3 temppos = Vector3.zero;
        for (int i = 0; i < this.rings.Length; i++)
        {
            posZ[i] = temppos.z;

            float num9 = num5 * this.rings[i].rotVector.y;

            num2 = num9;
            lotsoftwistybs = 0;
            
            Quaternion lhs = Quaternion.AngleAxis(num2, Vector3.right);
            Quaternion rhs = Quaternion.AngleAxis(lotsoftwistybs, Vector3.up);
            Quaternion quaternion = rhs * lhs;
            vector2.x = 0f;
            vector2.y = 0f;
            vector2.z = num3;
            vector2 = quaternion * vector2;
            temppos += vector2;
        }

        // posZ holds the distance before each ring's step, so the total leaves out the last step
        // and the last ring reaches exactly 1800°.
        float totalLength = posZ[posZ.Length-1];

        for (int i = 0; i < this.rings.Length; i++)
        {
            num2 -= 0.3f;

            lotsoftwistybs = 5f * (float)(360.0 * ((double)posZ[i] / (double)totalLength));

            Quaternion lhs = Quaternion.AngleAxis(num2, Vector3.right);
            Quaternion rhs = Quaternion.AngleAxis(lotsoftwistybs, Vector3.up);
            Quaternion quaternion = rhs * lhs;
            vector2.x = 0f;
            vector2.y = 0f;
            vector2.z = num3;
            vector2 = quaternion * vector2;

            rings[i].pos = vector + vector2;
            vector = rings[i].pos;
            rings[i].rotVector.x = lotsoftwistybs;
            rings[i].rotVector.y = num2;
            rings[i].rot = Quaternion.Euler(num2, lotsoftwistybs, 0f);

        }

        CalcGuardrailHeights();
    }

    /// <summary>
    /// Same distance pass as ApplyLoopCircleTwist. Heading turns through -72° in total in
    /// proportion to distance, while each ring keeps its own tilt as pitch.
    /// </summary>
    private void ApplyCircleTwist()
    {
        float lotsoftwistybs = 0;
        float num2 = 0f;
        Vector3 vector = new Vector3(0f, 0f, 0f);
        Vector3 vector2 = new Vector3(0f, 0f, 0f);
        float num3 = 3f;
        float num5 = 1f;
        UnityEngine.Random.Range(750, 1250);

        float[] posZ = new float[this.rings.Length];
        Vector3 temppos = Vector3.zero;
        for (int i = 0; i < this.rings.Length; i++)
        {
            posZ[i] = temppos.z;

            float num9 = num5 * this.rings[i].rotVector.y;

            num2 = num9;
            lotsoftwistybs = 0;

            Quaternion lhs = Quaternion.AngleAxis(num2, Vector3.right);
            Quaternion rhs = Quaternion.AngleAxis(lotsoftwistybs, Vector3.up);
            Quaternion quaternion = rhs * lhs;
            vector2.x = 0f;
            vector2.y = 0f;
            vector2.z = num3;
            vector2 = quaternion * vector2;
            temppos += vector2;
        }

        float totalLength = posZ[posZ.Length - 1];

        for (int i = 0; i < this.rings.Length; i++)
        {
            num2 = num5 * this.rings[i].rotVector.y;
            lotsoftwistybs = -0.2f * (float)(360.0 * ((double)posZ[i] / (double)totalLength));

            Quaternion lhs = Quaternion.AngleAxis(num2, Vector3.right);
            Quaternion rhs = Quaternion.AngleAxis(lotsoftwistybs, Vector3.up);
            Quaternion quaternion = rhs * lhs;
            vector2.x = 0f;
            vector2.y = 0f;
            vector2.z = num3;
            vector2 = quaternion * vector2;

            rings[i].pos = vector + vector2;
            vector = rings[i].pos;
            rings[i].rotVector.x = lotsoftwistybs;
            rings[i].rotVector.y = num2;
            rings[i].rot = Quaternion.Euler(num2, lotsoftwistybs, 0f);

        }

        CalcGuardrailHeights();
    }

	/// <summary>
	/// Maps mode names to curviness and steepness pairs for ApplyCorkTwist, or to the circle twist.
	/// Null, "default" and unknown names leave the track unchanged. Each cork call draws a new
	/// random period, so repeating a mode gives a different curve.
	/// </summary>
	public void ApplyTwist(string twistmode)
	{
		if (twistmode == null)
		{
			return;
		}
        Debug.Log("%*%*%*%*%*%*%*%*%*%*%*%*%*%*%*%*%*%*%*Apply Twist Mode: " + twistmode);
		switch (twistmode)
		{
			case "cork":
				this.ApplyCorkTwist(1f, 1f);
				return;
			case "straight":
				this.ApplyCorkTwist(0f, 1f);
				return;
			case "straightish":
				this.ApplyCorkTwist(0.6f, 1f);
				return;
			case "straightisher":
				this.ApplyCorkTwist(0.4f, 1f);
				return;
			case "straightishest":
				this.ApplyCorkTwist(0.15f, 1f);
				return;
			case "straightishest_flatishest":
				this.ApplyCorkTwist(0.1f, 0.1f);
				return;
			case "straightishest_flatish":
				this.ApplyCorkTwist(0.1f, 0.3f);
				return;
			case "straightisher_flatish":
				this.ApplyCorkTwist(0.4f, 0.3f);
				return;
			case "straight_flat50":
				this.ApplyCorkTwist(0f, 0.5f);
				return;
			case "straight_flat25":
				this.ApplyCorkTwist(0f, 0.25f);
				return;
			case "straight_flatish":
				this.ApplyCorkTwist(0f, 0.3f);
				return;
			case "straight_flatisher":
				this.ApplyCorkTwist(0f, 0.2f);
				return;
			case "straight_flatishest":
				this.ApplyCorkTwist(0f, 0.1f);
				return;
			case "straight_flat":
				this.ApplyCorkTwist(0f, 0f);
				return;
			case "cork_flatish":
				this.ApplyCorkTwist(1f, 0.4f);
				return;
			case "circle":
				this.ApplyCircleTwist();
				return;
			case "default":
				return;
		}
	}

	/// <summary>
	/// Builds the quaternion from the sines and cosines of the half angles, with yaw about y, pitch
	/// about x and roll about z.
	/// </summary>
	private void BuildQuaternionFromYawPitchRoll(float yaw, float pitch, float roll, out Quaternion result)
	{
		float num = roll * 0.5f;
		float num2 = (float)Math.Sin((double)num);
		float num3 = (float)Math.Cos((double)num);
		float num4 = pitch * 0.5f;
		float num5 = (float)Math.Sin((double)num4);
		float num6 = (float)Math.Cos((double)num4);
		float num7 = yaw * 0.5f;
		float num8 = (float)Math.Sin((double)num7);
		float num9 = (float)Math.Cos((double)num7);
		result.x = num9 * num5 * num3 + num8 * num6 * num2;
		result.y = num8 * num6 * num3 - num9 * num5 * num2;
		result.z = num9 * num6 * num2 - num8 * num5 * num3;
		result.w = num9 * num6 * num3 + num8 * num5 * num2;
	}

	/// <summary>
	/// Fills the 3×3 rotation part from pairwise products of the quaternion components. The
	/// translation stays zero and m33 is 1, so the matrix only rotates.
	/// </summary>
	private void BuildMatrixFromQuaternion(ref Quaternion quaternion, out Matrix4x4 result)
	{
		float num = quaternion.x * quaternion.x;
		float num2 = quaternion.y * quaternion.y;
		float num3 = quaternion.z * quaternion.z;
		float num4 = quaternion.x * quaternion.y;
		float num5 = quaternion.z * quaternion.w;
		float num6 = quaternion.z * quaternion.x;
		float num7 = quaternion.y * quaternion.w;
		float num8 = quaternion.y * quaternion.z;
		float num9 = quaternion.x * quaternion.w;
		result.m00 = 1f - 2f * (num2 + num3);
		result.m01 = 2f * (num4 + num5);
		result.m02 = 2f * (num6 - num7);
		result.m03 = 0f;
		result.m10 = 2f * (num4 - num5);
		result.m11 = 1f - 2f * (num3 + num);
		result.m12 = 2f * (num8 + num9);
		result.m13 = 0f;
		result.m20 = 2f * (num6 + num7);
		result.m21 = 2f * (num8 - num9);
		result.m22 = 1f - 2f * (num2 + num);
		result.m23 = 0f;
		result.m30 = 0f;
		result.m31 = 0f;
		result.m32 = 0f;
		result.m33 = 1f;
	}
}
