/*
 * Draws a music-driven wake of boxes along the track through a CubeCache. Start sizes a height
 * grid of cubesPerRow columns by numRows rows, initializes the cache, and disables the component
 * until the "GameplayStart" message arrives; the ring nodes come in through "HighwayBuilt". Each
 * Update seeds one height per column from the FFT, shifts the grid one row toward row 0 with
 * decay, then walks the rings from just behind the playhead, placing one box per column and row
 * above minRenderedHeight, and bakes. The heights in the row under the player are kept for
 * GetHeight.
 */
using UnityEngine;

public class CubeWaves : MonoBehaviour {

	public CubeCache cubeCache;

	public int maxCount = 5200;
	public int cubesPerRing = 208;
	public int rowsPerRing = 8;
	/// <summary>
	/// Negative half-width: columns run from totalHalfWidth to -totalHalfWidth, so -8 spans -8..8.
	/// </summary>
	public float totalHalfWidth = -8f;
	/// <summary>
	/// Grid row where new FFT heights are seeded.
	/// </summary>
	int visRow = 110;
	
	public float strafeOffset;
	public float ringOffset;

	public float startHeightScaler;

	public float fallRate;
	public float minRenderedHeight;
	
	TrackServer.Node[] rings;
	int cubesPerRow;
	int ringSpan;
	float rowSpacing;
	Vector3 cubeScale;
	float colSize;

	SongSync.HighwayPosition playhead;

	float[] fft12;

	float[,] heights;
	int numRows;
	float[] wakeHeights;

	void Start () {
		fft12 = new float[12];
		playhead = new SongSync.HighwayPosition();

		// With the defaults: ringSpan 5200/208=25, cubesPerRow 208/8=26, rowSpacing 0.125, colSize
		// 16/25=0.64 and numRows 200.
		ringSpan = maxCount / cubesPerRing;
		cubesPerRow = cubesPerRing / rowsPerRing;
		rowSpacing = 1f / rowsPerRing;

		colSize = (-2f * totalHalfWidth) / (cubesPerRow - 1f);
		cubeScale = new Vector3(colSize, 1, colSize);

		numRows = maxCount / cubesPerRow;
		heights = new float[cubesPerRow, numRows];

		if (cubesPerRow % 2 != 0) {
			Logger.LogError("CubeWaves: cubesPerRow needs to be even");
		}

		cubeCache.Init(maxCount);

		wakeHeights = new float[cubesPerRow];

		// Stays disabled so that Update cannot run before the "GameplayStart" message.
		this.enabled = false;

		Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt", OnHighwayBuilt);
		Messenger.AddListener("GameplayStart", OnGameplayStart);
	}

	void OnDestroy() {
		Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt", OnHighwayBuilt);
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
	}

	void OnHighwayBuilt(TrackServer.Node[] rings) {
		this.rings = rings;
	}

	void OnGameplayStart() {
		this.enabled = true;
	}

	public float GetHeight(float strafe) {
		// Strafe values outside the column span give height 0.
		if (strafe < totalHalfWidth || strafe > -1f * totalHalfWidth) {
			return 0f;
		}
		// Converts strafe to a fractional column; with the defaults, strafe 0 gives 12.5, which
		// blends wakeHeights[12] and [13] half and half, and strafe 8 gives 25, where next is
		// clamped back to 25.
		float interpWake = (strafe - totalHalfWidth) / colSize;
		int prev = (int)interpWake;
		float lerpAmt = interpWake - prev;
		int next = prev + 1;
		if (next >= wakeHeights.Length) {
			next--;
		}
		return Mathf.Lerp(wakeHeights[prev], wakeHeights[next], lerpAmt);
	}

	void PropagateHeights() {
		float fallScalar = fallRate;
        // Each row takes the decayed height of the row after it, so values move one row toward row
        // 0 per frame.
        for (int currRow = 0; currRow < visRow; currRow++) {
            for (int currCol = 0; currCol < cubesPerRow; currCol++) {
				heights[currCol, currRow] = fallScalar * heights[currCol, currRow + 1];
			}
		}
		// Over the eight rows after visRow, each column copies its value from row visRow - offset
		// into row currRow - offset, scaled by a squared ramp from 1 down to (1/8)^2; the offset
		// is 37 for column 0, 4 for columns 11 and 14, 0 for columns 12 and 13, and 37 for column
		// 25. These column ranges assume 26 columns.
		int fallOff = 8;
		int endRow = visRow + 1 + fallOff;
		float fallOffRamp = (float)fallOff;
		float heightScalar = 0f;
		int sourceColSinceHalf = 0;
		for (int currRow = visRow + 1; currRow < endRow; currRow++) {
			heightScalar = fallOffRamp / fallOff;
			heightScalar *= heightScalar;
			for (int currCol = 0; currCol < cubesPerRow; currCol++) {

				if (currCol <= 13) {
					if (currCol < 12) {
						sourceColSinceHalf = 3 * (12 - currCol) + 1;
					}
					else {
						sourceColSinceHalf = 0;
					}
				}
				else {
					sourceColSinceHalf = 3 * (currCol - 13) + 1;
				}

				heights[currCol, currRow - sourceColSinceHalf] = heights[currCol, visRow - sourceColSinceHalf] * heightScalar;
			}
			fallOffRamp -= 1f;
		}
	}

	void UpdateWakeStartHeights() {
		float[] fft = Music.Instance.GetFFT512();
		int currIndex = 0;
		// Sums the square roots of twelve bands of 42 bins each, starting at bin 1 (bins 1..504);
		// the currIndex check stops after the twelfth band, so i=505 is never read.
		for (int i = 1; i < 512; i += 42) {
            if (currIndex < 12)
            {
                fft12[currIndex] = 0f;
                for (int j = 0; j < 42; j++)
                {
                    fft12[currIndex] += Mathf.Sqrt(fft[i + j]);
                }
                fft12[currIndex] *= startHeightScaler;
                currIndex++;
            }
        }
		float heightScaler = 0f;
		int destRow = 0;
		// Columns 1-12 take bands 11 down to 0 and columns 13-24 take bands 0 up to 11, so the
		// lowest band lands in the middle and both edge columns stay at 0.
		for (int currCol = 0; currCol < cubesPerRow; currCol++) {
			switch (currCol) {
			case 0:
				heightScaler = 0f;
				break;
			case 1:
				heightScaler = fft12[11];
				break;
			case 2:
				heightScaler = fft12[10];
				break;
			case 3:
				heightScaler = fft12[9];
				break;
			case 4:
				heightScaler = fft12[8];
				break;
			case 5:
				heightScaler = fft12[7];
				break;
			case 6:
				heightScaler = fft12[6];
				break;
			case 7:
				heightScaler = fft12[5];
				break;
			case 8:
				heightScaler = fft12[4];
				break;
			case 9:
				heightScaler = fft12[3];
				break;
			case 10:
				heightScaler = fft12[2];
				break;
			case 11:
				heightScaler = fft12[1];
				break;
			case 12:
				heightScaler = fft12[0];
				break;
			case 13:
				heightScaler = fft12[0];
				break;
			case 14:
				heightScaler = fft12[1];
				break;
			case 15:
				heightScaler = fft12[2];
				break;
			case 16:
				heightScaler = fft12[3];
				break;
			case 17:
				heightScaler = fft12[4];
				break;
			case 18:
				heightScaler = fft12[5];
				break;
			case 19:
				heightScaler = fft12[6];
				break;
			case 20:
				heightScaler = fft12[7];
				break;
			case 21:
				heightScaler = fft12[8];
				break;
			case 22:
				heightScaler = fft12[9];
				break;
			case 23:
				heightScaler = fft12[10];
				break;
			case 24:
				heightScaler = fft12[11];
				break;
			case 25:
				heightScaler = 0f;
				break;
			}
			// Seeding is staggered: the center columns 12 and 13 are seeded at visRow, and each
			// column further out is seeded 3 rows earlier, down to visRow-36 for columns 0 and 25.
			if (currCol <= 13) {
				if (currCol < 12) {
					destRow = visRow - 3 * (12 - currCol);
				}
				else {
					destRow = visRow;
				}
			}
			else {
				destRow = visRow - 3 * (currCol - 13);
			}
			heights[currCol, destRow] = heightScaler;
		}
	}

	void Update () {
		UpdateWakeStartHeights();
		PropagateHeights();

		int currRing = SongSync.Playhead.iCurrentRing;
		// Starts 6 rings behind the current ring, shifted by ringOffset and clamped at ring 0.
		int beginRing = Mathf.Max(0, currRing - 6 + (int)ringOffset);
		int maxRing = rings.Length - 1;

		float currRingDecimal = Mathf.Max(0f, -6.5f + SongSync.Playhead.ringPos + ringOffset);

		int rowId = 0;

		Vector3 point = new Vector3(0f, 0f, 0f);
		float height = 0f;

		bool isForWakeHeights;
		float zOffset = -0.1f;

		for (int currRingIndex = beginRing; currRingIndex < maxRing; currRingIndex++) {
			Color diffuse = rings[currRingIndex].color;
			for (int currRow = 0; currRow < rowsPerRing; currRow++) {

				// Row 0 of the ninth ring after beginRing counts as the row under the player, and
				// its heights go into wakeHeights.
				if (currRingIndex == beginRing + 9 && currRow == 0) {    //then directly under the player
					isForWakeHeights = true;
				}
				else {
					isForWakeHeights = false;
				}

				// Track position of the row: fractional start plus the ring counter plus the row's
				// fraction of a ring.
				playhead.InitUnsafe( currRingDecimal + rowId + currRow * rowSpacing);
				TrackServer.Node curNode = Highway.Instance.GetInterpolatedNode(playhead);
				// Yaw-only rotation from the node's rotVector.x; center boxes turn toward it.
				Quaternion lookingStraightRotation = Quaternion.AngleAxis(curNode.rotVector.x, Vector3.up);
				for (int currCol = 0; currCol < cubesPerRow; currCol++) {
					point.x = strafeOffset + totalHalfWidth + currCol * colSize;
					point.y = 0f;
					point.z = 0f;

					// Grid row rowId*rowsPerRing+currRow; with the defaults it reaches at most
					// 24*8+7=199, just inside the 200 rows.
					height = heights[currCol, rowId * rowsPerRing + currRow];
					if (isForWakeHeights) {
						wakeHeights[currCol] = height;
					}

					if (height > minRenderedHeight)
					{
						// The top color fades from black to the ring color and reaches full color
						// at height 2.
						Color topColor = Color.Lerp(Color.black, diffuse, height / 2f);
						// delta is 0 at columns 0 and 25 and 1 at columns 12 and 13, so edge boxes
						// keep the node rotation and center boxes take the yaw-only one.
						float delta = currCol > 12 ? 1f - ((currCol - 13f) / 12f) : currCol / 12f;
						cubeCache.AddOne(
							curNode.pos + (curNode.rot * point),
							Quaternion.Lerp(curNode.rot, lookingStraightRotation, delta),
							cubeScale,
							height + zOffset,
							topColor, Color.grey);
					}
				}
			}
			rowId++;
			// Stopping after ringSpan rings keeps the box count at most
			// ringSpan*rowsPerRing*cubesPerRow, 5200 with the defaults.
			if (rowId >= ringSpan) {
				break;
			}
		}
		cubeCache.Bake();
	}
}
