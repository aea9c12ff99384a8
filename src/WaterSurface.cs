/*
 * Builds and draws a trailing wake of cube rows whose heights follow the live audio spectrum.
 * Elapsed frame time is consumed in fixed steps. Each step ages every stored row, slides it back
 * along the highway rings and shrinks its height. It then builds one new row with BuildRow into
 * the oldest slot of a ring buffer. LateUpdate draws every slot each frame, newest first, placed
 * from interpolated highway nodes. GetHeight reads back the column heights from the most recent
 * BuildRow.
 */
using UnityEngine;
using UnityEngine.UI;

public class WaterSurface : MonoBehaviour {
  public GameObject prefab;
  /// <summary>
  /// Must stay in step with the 18-case switch in BuildRow; a cube past index 17 would keep the
  /// previous cube's height, because the switch has no default.
  /// </summary>
  private int cubesPerRow = 18;
  /// <summary>
  /// Negative: the row spans from this value to its negation, so the default -8 places cubes from
  /// -8 to 8.
  /// </summary>
  public float totalHalfWidth = -8.0f;

  public int rowsPerRing;
  public int numRows;
  public int numRampupRows;
  // Strafing offset
  public float strafeOffset;
  // Highway offset
  public float ringOffset;
  public float ringOffsetExtra;
  public float brightness = 1.0f;

  // Start height scaler (0.5 zero, 1.0 default)
  public float startHeightScaler;
  // Global falling rate (1.0 no falling, 0.9 default)
  public float fallRate;
  // Base scale of each track
  public Vector3 baseScale = new Vector3(0.529f, 1f, 0.529f);
  // Minimum rendered height
  public float minRenderedHeight = 0f;

  public float updateThreshold = 0.01666f;
  public float frontVShapeRingDeltaPerRow = -1.0f;
  public float sidewaysSpeed = -0.3f;
  public Material wakeMaterial;
  public Mesh testMesh;
  public AttachToHighway ath;

  // Leaning
  public float leanStrafeOffsetScaler;
  public float leanMaxAngle = -45f;

  // RANDOMS
  // Randomly shift x strafe position (-8.0 to 8.0)
  public float maxRandomShift = 1.0f;
  // Add a bit of (random) strafing to the whole row
  public float maxRandomStrafeSpeed = 1.0f;
  // Add a bit of random height to each position
  public float maxRandomExtraHeight = 0.3f;
  // Add a bit of randomness to each depth and width
  public float maxRandomExtraWidthDepth = 1.0f;
  public bool scaleHeightByLean = false;

  /// <summary>
  /// Parallel ring buffers of numRows slots, indexed alike; currRow is the next slot to overwrite
  /// and frontRow the newest one written.
  /// </summary>
  private WakeWavesCubeCache[] cubeCaches;
  private Vector3[] cacheScales;
  private int currRow;
  private int frontRow;
  private float[] cacheRingOffsets;
  private float[] cacheAges;
  private float[] cacheStrafes;
  private float[] cacheLeans;
  private float[] strafeSpeeds;
  float[] strafes;
  TrackServer.Node[] rings;
  int ringSpan;
  private float rowSpacing;
  private Vector3 cubeScale;

  private float colSize;
  private SongSync.HighwayPosition playhead;
  private float[] fft12;
  private float[] wakeHeights;
  private Vector3 vTemp;
  private float myTimer;

  private MaterialPropertyBlock mpb;
  private int colorID;
  private float strafe;
  private Transform parentTransform;

  void Start() {
    Logger.Log("WakeWaves Start()");

    vTemp = new Vector3(0, 0, 0);
    fft12 = new float[12];
    playhead = new SongSync.HighwayPosition();
    cacheRingOffsets = new float[numRows];
    cubeCaches = new WakeWavesCubeCache[numRows];
    cacheAges = new float[numRows];
    cacheScales = new Vector3[numRows];
    cacheStrafes = new float[numRows];
    cacheLeans = new float[numRows];
    strafeSpeeds = new float[numRows];
    for (int i = 0; i < numRows; i++) {
      cubeCaches[i] = new WakeWavesCubeCache();
      cubeCaches[i].Init(cubesPerRow);
      cacheScales[i] = new Vector3(1, 1, 1);
      cacheRingOffsets[i] = ringOffset;
      cacheAges[i] = 0;
      cacheStrafes[i] = 0;
      cacheLeans[i] = 0;
      strafeSpeeds[i] = 0;
    }

    if (this.gameObject.transform.parent != null) {
      parentTransform = this.gameObject.transform.parent;
      print("parentTransform: " + parentTransform.localPosition.x);
    }
    else {
      parentTransform = null;
    }

    mpb = new MaterialPropertyBlock();
    colorID = Shader.PropertyToID("_Color");

    // Positive because totalHalfWidth is negative: 16/17 ≈ 0.94 with the defaults, and GetHeight
    // divides by it to turn a strafe back into a column index.
    colSize = -2.0f * totalHalfWidth / (cubesPerRow - 1);

    // Cache scale info
    cubeScale = new Vector3(baseScale.x, baseScale.y, baseScale.z);

    // Compute heights
    wakeHeights = new float[cubesPerRow];
    for (int i = 0; i < cubesPerRow; i++) {
      wakeHeights[i] = 0f;
    }
  }

  void OnEnable() {
    Logger.Log("WakeWaves OnEnable()");
    // Supplies the ring colours read by BuildRow; Unity calls OnEnable before Start.
    rings = Highway.Instance.rings;
  }

  public void SetRingOffset(float newOffset) {
    ringOffset = newOffset;
  }

  public void SetStrafe(float newStrafe) {
    strafe = newStrafe;
  }

  // Return the height at a given strafe
  public float GetHeight(float strafe) {
    // Outside the row's span, -8 to 8 by default, there is no wake.
    if (strafe < totalHalfWidth || strafe > -1.0f * totalHalfWidth) {
      return 0.0f;
    }

    // Example with defaults: strafe 0 gives fIndex 8.5, halfway between columns 8 and 9; strafe 8
    // gives 17, and iIndex2 is pulled back to 17 so the index stays in range.
    float fIndex = (strafe - totalHalfWidth) / colSize;
    int iIndex1 = (int)fIndex;
    float remainder = fIndex - iIndex1;
    int iIndex2 = iIndex1 + 1;
    if (iIndex2 >= wakeHeights.Length) {
      iIndex2 -= 1;
    }
    return Mathf.Lerp(wakeHeights[iIndex1], wakeHeights[iIndex2], remainder);
  }

  void BuildRow(WakeWavesCubeCache cubeCache, TrackServer.Node oneNode, float lean) {
    // The colour comes from the playhead's current ring, not from the node passed in.
    Color nodeColor = rings[SongSync.Playhead.iCurrentRing].color;
    float[] fft = Music.Instance.GetLiveUnalignedFFT512();

    // Compress fft512 into 12 bins
    int iBin = 0;
    // Bin k sums square roots of spectrum entries 1+42k through 42+42k, skipping entry 0; the
    // twelfth bin ends at entry 504, inside the 512 array.
    for (int i = 1; i < 512; i += 42) {
      if (iBin >= 12) break;
      fft12[iBin] = 0f;
      for (int j = 0; j < 42; j++) {
        fft12[iBin] += Mathf.Sqrt(fft[i + j]);
      }
      fft12[iBin] *= startHeightScaler;
      iBin++;
    }

    // Set up rotation
    Quaternion rot = Quaternion.AngleAxis(leanMaxAngle * lean, Vector3.forward);

    // Loop through cubes
    float cubeHeight = 0;
    for (int iCube = 0; iCube < cubesPerRow; iCube++) {
      // Mirrors bins around the centre: cubes 8 and 9 take bin 0, and the two edge cubes take bin
      // 8.
      switch (iCube) {
        case 0: cubeHeight = fft12[8]; break;
        case 1: cubeHeight = fft12[7]; break;
        case 2: cubeHeight = fft12[6]; break;
        case 3: cubeHeight = fft12[5]; break;
        case 4: cubeHeight = fft12[4]; break;
        case 5: cubeHeight = fft12[3]; break;
        case 6: cubeHeight = fft12[2]; break;
        case 7: cubeHeight = fft12[1]; break;
        case 8: cubeHeight = fft12[0]; break;
        case 9: cubeHeight = fft12[0]; break;
        case 10: cubeHeight = fft12[1]; break;
        case 11: cubeHeight = fft12[2]; break;
        case 12: cubeHeight = fft12[3]; break;
        case 13: cubeHeight = fft12[4]; break;
        case 14: cubeHeight = fft12[5]; break;
        case 15: cubeHeight = fft12[6]; break;
        case 16: cubeHeight = fft12[7]; break;
        case 17: cubeHeight = fft12[8]; break;
      }

      // Cube positions
      vTemp.z = 0;

      // Min height
      if (cubeHeight < 0.02f) {
        cubeHeight = -0.5f;
      }

      // Add random extra height
      cubeHeight += Random.Range(0f, maxRandomExtraHeight);

      // Add random x offset to strafing
      vTemp.x = strafeOffset + totalHalfWidth + iCube * colSize;
      vTemp.x += Random.Range(0f, maxRandomShift);

      // Add brightness
      var thisColor = Color.Lerp(Color.black, nodeColor, brightness * (cubeHeight / 4f));
      // GetHeight sees this value, before the 0.4 below is subtracted for rendering.
      wakeHeights[iCube] = cubeHeight;

      cubeHeight -= 0.4f;

      // Add random scaling to scale
      cubeScale.x = baseScale.x + Random.Range(0, maxRandomExtraWidthDepth);
      cubeScale.z = baseScale.z + Random.Range(0, maxRandomExtraWidthDepth);

      // Add the cube
      cubeCache.AddOne(vTemp, rot, cubeScale, cubeHeight, thisColor, Color.grey);
    }

    // Finalizes the row's mesh, which LateUpdate later draws from cubeCaches[i].mesh.
    cubeCache.Bake();
  }

  void LateUpdate() {
    if (parentTransform != null) {
      SetStrafe(parentTransform.localPosition.x);
    }

    if (ath != null) {
      SetRingOffset(ath.ringOffset + ringOffsetExtra);
    }

    float ringPos = SongSync.Playhead.ringPos;

    int i = 0;
    myTimer += Time.deltaTime;

    // Update height scales
    float deltaTime = 1f / rowsPerRing;

    // One step per updateThreshold of accumulated time (about 1/60 s by default), so rows appear
    // at a steady rate; a long frame runs several steps and builds several rows.
    while (myTimer > updateThreshold) {
      myTimer -= updateThreshold;

      // Update each row's scale
      i = 0;
      while (i < numRows) {
        // Each step moves every row back 1/rowsPerRing of a ring and multiplies its height by
        // fallRate; with 0.9, ten steps leave about 0.35 of the height.
        cacheRingOffsets[i] += -deltaTime;
        cacheScales[i].y *= fallRate;
        cacheAges[i] += 1;
        i++;
      }

      // Set up for ring offset
      playhead.Init(ringPos + ringOffset);
      TrackServer.Node interpolatedNode = Highway.Instance.GetInterpolatedNode(playhead);

      // Create new rows
      BuildRow(cubeCaches[currRow], interpolatedNode, cacheLeans[currRow]);
      cacheRingOffsets[currRow] = 0;
      cacheScales[currRow] = new Vector3(1, 1, 1);
      cacheAges[currRow] = 0;
      // The strafe is captured when the row is made, so later sideways movement of the parent does
      // not drag older rows with it.
      cacheStrafes[currRow] = strafe;
      strafeSpeeds[currRow] = Random.Range(0, maxRandomStrafeSpeed);

      frontRow = currRow;
      currRow++;

      if (currRow >= numRows) {
        currRow = 0;
      }
    }

    // Draw all
    i = frontRow;
    for (int j = 0; j < numRows; j++) {
      // Increment cache strafing
      cacheStrafes[i] += strafeSpeeds[i] * Time.deltaTime;

      // Older rows have more negative offsets and so are placed further back along the highway.
      playhead.Init(ringOffset + ringPos + cacheRingOffsets[i]);
      TrackServer.Node interpolatedNode = Highway.Instance.GetInterpolatedNode(playhead);

      // Explicitly set the color
      mpb.Clear();
      mpb.SetColor(colorID, new Color(1, 1, 1));

      // Set strafe differentlly
      Vector3 pos = interpolatedNode.pos + interpolatedNode.rot * new Vector3(cacheStrafes[i], 0.0f, 0.0f);
      if (scaleHeightByLean) {
        Vector3 currentScale = cacheScales[i];
        // Lean 0 leaves 0.2 of the height and lean 1 gives 1.5 times it.
        currentScale.y *= 0.2f + 1.3f * Mathf.Abs(cacheLeans[i]);
        Graphics.DrawMesh(cubeCaches[i].mesh, Matrix4x4.TRS(pos, interpolatedNode.rot, currentScale), wakeMaterial, 0, null, 0, mpb);
      } else {
        Graphics.DrawMesh(cubeCaches[i].mesh, Matrix4x4.TRS(pos, interpolatedNode.rot, cacheScales[i]), wakeMaterial, 0, null, 0, mpb);
      }

      i--;
      if (i < 0) {
        i = numRows - 1;
      }
    }
  }
}
