using UnityEngine;
using System;

#if UNITY_5_6_OR_NEWER

using UnityEngine.Rendering;

#endif


public class WakeWaves : MonoBehaviour
{
    public struct LuaParams
    {
        public float height;
        public float fallRate;
        public string shaderName;
        public Color? bottomColor;
        public Color? topColor;
        public bool invertTopColor;
        public bool invertBottomColor;
        public bool renderSpray;
        public Material material;
        public int renderLayer;
        public Vector3[] offsets;

        // return true if the values have changed
        public bool isChanged(LuaParams lparams)
        {
            if (this.height != lparams.height) return true;
            if (this.fallRate != lparams.fallRate) return true;
            if (this.bottomColor != lparams.bottomColor) return true;
            if (this.topColor != lparams.topColor) return true;
            if (this.renderSpray != lparams.renderSpray) return true;
            if (this.renderLayer != lparams.renderLayer) return true;
            if (this.invertTopColor != lparams.invertTopColor) return true;
            if (this.invertBottomColor != lparams.invertBottomColor) return true;
            if (this.material != lparams.material) return true;
            if (this.shaderName != lparams.shaderName) return true;
            if (lparams.offsets != null)
            {
                if (this.offsets == null) return true;
                if (lparams.offsets.Length != this.offsets.Length) return true;
                for (int i = 0; i < this.offsets.Length; i++)
                {
                    if (this.offsets[i] != lparams.offsets[i]) return true;
                }
            }

            return false;

        }
    };


    public GameObject prefab;

    private int cubesPerRow = 18;
    public int rowsPerRing;
    public int numRows;
    public int numRampupRows;

    public float strafeOffset;
    public float ringOffsetExtra;

    public float totalHalfWidth = -8.0f;
    public float brightness = 1.0f;
    public float startHeightScaler;
    public float fallRateNormal;
    public float fallRateWhenOnJumpSpot;
    public Vector3 baseScale = new Vector3(0.529f, 1f, 0.529f);
    public float updateThreshold = 0.01666f;
    public float frontVShapeRingDeltaPerRow = -1.0f;
    public float sidewaysSpeed = -0.3f;
    public float leanMaxAngle = -45.0f;
    public float minRenderedHeight = 0.0f;

    public Material wakeMaterial;
    public Material wakeMaterialUnderwater;

    public bool renderSpray = true;
    public float sprayWidthScaler = 2.0f;
    public float sprayHeighScaler = 0.1f;
    public float sprayExtraHeight = 0.04f;

    [HideInInspector]
    public bool shouldEmitNewWaves = true;

    public Mesh testMesh;

    public AttachToHighway ath;
    public Surfer surfer;

    public Vector3[] offsets;

    public float leanStrafeOffsetScaler;
    public bool scaleHeightByLean;

    public float randStrafeMin;
    public float randStrafeMax;

    /// New way of wave flipping!
    public Rail_WavingWater railWaterSurface;
    public int renderLayer;
    public int renderLayerUnderwater;
    public Color waterColor;
    public Color topColor;
    public bool useTrackColorForTop;
    private bool invertTopColor;
    private bool invertBottomColor;
    public Material wakeMaterialSpray;
    public int renderLayerSpray;
    public bool useTrackColorForBottom;

    public bool useNormals;

    private float ringOffset;
    private float fallRate;

    [HideInInspector]
    public WakeWavesCubeCache[] cubeCaches;
    private Vector3[] cacheScales;

    private int currRow;

    [HideInInspector]
    public int frontRow;

    [HideInInspector]
    public Matrix4x4[] cacheMatrices_Left;
    [HideInInspector]
    public Matrix4x4[] cacheMatrices_Right;

    private float[] cacheRingOffsets;
    private float[] cacheAges;
    private float[] cacheStrafes;
    private float[] cacheLeans;
    private float[] cacheFallRates;

    private TrackServer.Node[] rings;
    private int ringSpan;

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
    private int headWaveID;
    private float strafe;
    private Transform parentTransform;
    private bool hasInit;

    private bool extraCodeWarned = false;

    void Start()
    {

        offsets = new Vector3[2];
        offsets[0] = new Vector3(7.5f, 0f, 0f);
        offsets[1] = new Vector3(-7.5f, 0f, 0f);

        Logger.Log("WakeWaves Start()");

        vTemp = new Vector3(0f, 0f, 0f);
        fft12 = new float[12];
        playhead = new SongSync.HighwayPosition();

        cacheRingOffsets = new float[numRows];
        cubeCaches = new WakeWavesCubeCache[numRows];
        cacheAges = new float[numRows];
        cacheScales = new Vector3[numRows];
        cacheStrafes = new float[numRows];
        cacheLeans = new float[numRows];
        cacheFallRates = new float[numRows];
        cacheMatrices_Left = new Matrix4x4[numRows];
        cacheMatrices_Right = new Matrix4x4[numRows];

        for (int i = 0; i < numRows; i++)
        {
            cubeCaches[i] = new WakeWavesCubeCache();
            cubeCaches[i].Init(cubesPerRow);
            cubeCaches[i].SetUsingNormals(useNormals);

            cacheScales[i] = new Vector3(1f, 1f, 1f);
            cacheRingOffsets[i] = ringOffset;
            cacheAges[i] = 0f;
            cacheStrafes[i] = 0f;
            cacheLeans[i] = 0f;
            cacheFallRates[i] = 0f;

            cacheMatrices_Left[i] = Matrix4x4.identity;
            cacheMatrices_Right[i] = Matrix4x4.identity;

        }

        if (this.gameObject.transform.parent != null)
        {
            parentTransform = this.gameObject.transform.parent;

            MonoBehaviour.print("parentTransform: " + parentTransform.localPosition.x);

        }
        else
        {
            parentTransform = null;
        }

        mpb = new MaterialPropertyBlock();
        colorID = Shader.PropertyToID("_Color");

        colSize = (-2.0f * totalHalfWidth) / (cubesPerRow - 1.0f);

        cubeScale = new Vector3(baseScale.x, baseScale.y, baseScale.z);

        wakeHeights = new float[cubesPerRow];
        for (int i = 0; i < cubesPerRow; i++)
        {
            wakeHeights[i] = 0.0f;
        }

        SetMaterialRenderQueue smrq = this.gameObject.GetComponent<SetMaterialRenderQueue>();
        if (smrq != null)
        {
            this.wakeMaterial.renderQueue = smrq.GetRenderQueue();
        }

        hasInit = true;

    }

    private void OnEnable()
    {
        Messenger<LuaParams>.AddListener("UpdateWakeLua", OnUpdateWakeLua);
        Messenger.AddListener("GameplayStart", OnGameplayStart);
    }

    private void OnDisable()
    {
        Messenger<LuaParams>.RemoveListener("UpdateWakeLua", OnUpdateWakeLua);
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
    }

    private bool bRunning = false;
    public bool GetIsRunning()
    {
        return bRunning;
    }

    void OnGameplayStart()
    {

        bRunning = true;

        this.rings = Highway.Instance.rings;
        OnUpdateWakeLua(Game.Instance.wakeWavelparams);
    }

    void OnUpdateWakeLua(LuaParams lparams)
    {
        if (lparams.height == 0.0f)
        {
            this.bRunning = false;
        } else {

            this.bRunning = this.rings != null;

            if (lparams.height > 0.0f)
            {
                this.startHeightScaler = lparams.height;
            }

            if (lparams.fallRate > 0.0f)
            {
                this.fallRateNormal = lparams.fallRate;
            }

            this.wakeMaterial = lparams.material;

            if (lparams.bottomColor != null)
            {
                this.waterColor = (Color)lparams.bottomColor;
                this.useTrackColorForBottom = false;
            }
            else
            {
                this.waterColor = Color.white;
                this.useTrackColorForBottom = true;
            }

            if (lparams.topColor != null)
            {
                this.topColor = (Color)lparams.topColor;
                this.useTrackColorForTop = false;
            }
            else
            {
                this.topColor = Color.black;
                this.useTrackColorForTop = true;
            }

            this.renderSpray = lparams.renderSpray;

            this.renderLayer = lparams.renderLayer;

            if (lparams.offsets != null)
            {
                this.offsets = lparams.offsets;
            }

            this.invertTopColor = lparams.invertTopColor;
            this.invertBottomColor = lparams.invertBottomColor;
        }

        SetMaterialRenderQueue smrq = this.gameObject.GetComponent<SetMaterialRenderQueue>();
        if (smrq != null)
        {
            this.wakeMaterial.renderQueue = smrq.GetRenderQueue();
        }
    }

    public void SetRingOffset(float newOffset)
    {
        this.ringOffset = newOffset + this.ringOffsetExtra;
    }

    public void SetStrafe(float newStrafe)
    {
        this.strafe = newStrafe;
    }

    public float GetHeight(float strafe)
    {
        if (!this.bRunning)
        {
            return 0f;
        }

        float dist = Mathf.Abs(strafe - strafeOffset);

        float span = Mathf.Abs(totalHalfWidth);
        if (dist > span)
        {
            return 0.0f;
        }

        float idxPos = 8.5f + 8.0f * (dist / span);
        int i = (int)idxPos;
        float push = idxPos - i;
        int j = i + 1;
        if (j >= wakeHeights.Length)
        {
            j--;
        }
        float retHeight = 0.4f * Mathf.Lerp(wakeHeights[i], wakeHeights[j], push);
        return retHeight;
    }

    private void BuildRow(WakeWavesCubeCache cubeCache, TrackServer.Node oneNode, float lean)
    {
        if (this.shouldEmitNewWaves == false)
        {
            cubeCache.Clear();
            return;
        }

        Color trackColor = this.rings[SongSync.Playhead.iCurrentRing].color;
        Color trackcolor_invert = new Color(1f - trackColor.r, 1f - trackColor.g, 1f - trackColor.b);

        float[] fftData = Music.Instance.GetLiveUnalignedFFT512();


        int fftCursor = 0;

        for (int i = 1; i < 512; i += 42)
        {
            if (fftCursor < 12)
            {
                this.fft12[fftCursor] = 0;
                for (int j = 0; j < 42; j++)
                {
                    this.fft12[fftCursor] += Mathf.Sqrt(fftData[i + j]);
                }
                this.fft12[fftCursor] *= startHeightScaler;
                fftCursor++;
            }
        }

        float widthScalar = 0.0f;

        Quaternion rot = Quaternion.AngleAxis(leanMaxAngle * 1.0f * lean, Vector3.forward);

        float vHeight = 0.0f;
        float oneFFT = 0.0f;

        if (this.useTrackColorForTop)
        {
            this.topColor = (this.invertTopColor ? trackcolor_invert : trackColor);
        }

        if (this.useTrackColorForBottom)
        {
            this.waterColor = (this.invertBottomColor ? trackcolor_invert : trackColor);
        }

        for (int i = 0; i < cubesPerRow; i++)
        {
            switch (i)
            {
                case 0: oneFFT = fft12[8]; break;
                case 1: oneFFT = fft12[7]; break;
                case 2: oneFFT = fft12[6]; break;
                case 3: oneFFT = fft12[5]; break;
                case 4: oneFFT = fft12[4]; break;
                case 5: oneFFT = fft12[3]; break;
                case 6: oneFFT = fft12[2]; break;
                case 7: oneFFT = fft12[1]; break;
                case 8: oneFFT = fft12[0]; break;


                case 9: oneFFT = fft12[0]; break;
                case 10: oneFFT = fft12[1]; break;
                case 11: oneFFT = fft12[2]; break;
                case 12: oneFFT = fft12[3]; break;
                case 13: oneFFT = fft12[4]; break;
                case 14: oneFFT = fft12[5]; break;
                case 15: oneFFT = fft12[6]; break;
                case 16: oneFFT = fft12[7]; break;
                case 17: oneFFT = fft12[8]; break;
            }

            if (i > 9)
            {
                this.vTemp.z = frontVShapeRingDeltaPerRow * (i - 9);
            }
            else if (i < 8)
            {
                this.vTemp.z = frontVShapeRingDeltaPerRow * (8 - i);
            }
            else
            {
                this.vTemp.z = 0.0f;
            }

            oneFFT *= oneNode.intensity;

            if (oneFFT < 0.002f)
            {
                oneFFT = 0.002f;
            }
            else if (oneFFT > 20.0f)
            {
                oneFFT = 0.002f;
            }

            this.vTemp.x = this.strafeOffset + this.totalHalfWidth + ((float)i * colSize);
            this.vTemp.x += UnityEngine.Random.Range(this.randStrafeMin, this.randStrafeMax);


            Color waterc = Color.Lerp(this.waterColor, this.topColor, Mathf.Clamp01(this.brightness * (oneFFT / 2f)));


            widthScalar = (i > 8 ? ((float)i - 9.0f) : (8.0f - (float)i));
            float wavePowerScaler = 1.0f - Mathf.Min(1.0f, widthScalar / 6.0f);

            Quaternion tiltedRot = (oneNode.rotVector.y > 0f)
                ? Quaternion.AngleAxis(-oneNode.rotVector.y, Vector3.right) * rot
                : rot;

            cubeCache.AddOne(this.vTemp,
                             Quaternion.Lerp(rot, tiltedRot, wavePowerScaler),
                             this.cubeScale, oneFFT, waterc, this.waterColor, 0.0f);

            this.wakeHeights[i] = oneFFT;
        }

        cubeCache.Bake();
    }


    public void UpdateManual()
    {

        if (!bRunning || !this.hasInit)
        {

            return;

        }

        if (this.parentTransform != null)
        {
            SetStrafe(parentTransform.localPosition.x);
        }

        if (ath != null)
        {
            Debug.Log("ath not null");
            this.ringOffset = ath.ringOffset;
        }

        float fRingPlayhead = SongSync.Playhead.ringPos;
        int iRingPlayhead = Mathf.Min(rings.Length - 1, SongSync.Playhead.iCurrentRing + 15);

        this.fallRate = fallRateNormal;

        int j = 0;
        this.myTimer += Time.deltaTime;
        float rings_per_row = 1.0f / (float)(this.rowsPerRing);

        while (this.myTimer > this.updateThreshold)
        {
            this.myTimer -= this.updateThreshold;

            for (j = 0; j < numRows; j++)
            {
                this.cacheRingOffsets[j] -= rings_per_row;

                this.cacheScales[j].y *= this.cacheFallRates[j];
                this.cacheStrafes[j] += this.cacheLeans[j] * this.sidewaysSpeed;
                this.cacheAges[j] += 1.0f;
            }

            playhead.Init(fRingPlayhead + this.ringOffset);
            TrackServer.Node iNode = Highway.Instance.GetInterpolatedNode(playhead);

            this.BuildRow(this.cubeCaches[this.currRow],
                        iNode,
                        this.cacheLeans[this.currRow]);


            this.cacheRingOffsets[this.currRow] = 0.0f;

            this.cacheScales[this.currRow] = new Vector3(1f, 1f, 1f);

            this.cacheAges[this.currRow] = 0.0f;
            this.cacheStrafes[this.currRow] = this.strafe;
            this.cacheFallRates[this.currRow] = this.fallRate;

            this.headWaveID = this.currRow;
            this.frontRow = this.currRow;

            this.currRow++;
            if (this.currRow >= numRows)
            {
                this.currRow = 0;
            }
        }




        j = this.frontRow;
        int k = 0;
        int num_rows_to_render = numRows;
        if (!surfer.isJumping)
        {
            num_rows_to_render = 55;
        }

        Vector3 renderScale = new Vector3(1, 2, 1);

        while (k < num_rows_to_render)
        {
            playhead.Init((this.ringOffset + fRingPlayhead + cacheRingOffsets[j]));
            TrackServer.Node iNode = Highway.Instance.GetInterpolatedNode(playhead);

            float queenHeight = cacheScales[j].y / 1.0f;

            this.mpb.Clear();
            this.mpb.SetColor(this.colorID, Color.white);

            iNode.pos.y = Highway.Instance.GetWavingWaterHeight(playhead.ringPos, this.railWaterSurface.waveCompression);
            for (int iOffset = 0; iOffset < offsets.Length; iOffset++)
            {
                ///
                /// get the center point of all the cubes in this Row
                ///
                Vector3 vRowPos = (iNode.pos) + (iNode.rot * offsets[iOffset]);
                this.cacheMatrices_Left[j] = Matrix4x4.TRS(vRowPos, iNode.rot, cacheScales[j]);
                Graphics.DrawMesh(cubeCaches[j].mesh, cacheMatrices_Left[j], wakeMaterial, renderLayer, null, 0, mpb);

                if (this.renderSpray)
                {
                    vRowPos.y += this.sprayExtraHeight;
                    var sprayScale = new Vector3(
                        this.cacheScales[j].x * this.sprayWidthScaler,
                        this.cacheScales[j].y * this.sprayHeighScaler,
                        this.cacheScales[j].z);

                    Graphics.DrawMesh(
                        cubeCaches[j].mesh,
                        Matrix4x4.TRS(vRowPos, iNode.rot, sprayScale),
                        wakeMaterialSpray, this.renderLayerSpray, null, 0);
                }

            }

            k++;

            j--;
            if (j < 0)
            {
                j = numRows - 1;
            }
        }

        Vector3 vOne = new Vector3(1f, 1f, 1f);
        this.mpb.Clear();

        this.mpb.SetColor(this.colorID, new Color(1f, 1f, 1f));
        float fHeight = 0.0f;

        j = 0;
        while (j < numRampupRows)
        {
            fHeight = (1f - ((float)(j + 1) / (float)(numRampupRows)));
            fHeight = fHeight * fHeight;

            vOne.y = fHeight;


            playhead.Init(this.ringOffset + fRingPlayhead + (float)(j + 1) * rings_per_row);
            TrackServer.Node iNode = Highway.Instance.GetInterpolatedNode(playhead);

            iNode.pos.y = Highway.Instance.GetWavingWaterHeight(playhead.ringPos, this.railWaterSurface.waveCompression);
            for (int iOffset = 0; iOffset < offsets.Length; iOffset++)
            {

                ///
                /// get the center point of all the cubes in this Row
                ///
                Vector3 vRowPos = (iNode.pos) + (iNode.rot * offsets[iOffset]);
                Quaternion quat = iNode.rot * Quaternion.AngleAxis(180f, Vector3.forward);

                Graphics.DrawMesh(cubeCaches[headWaveID].mesh,
                    Matrix4x4.TRS(vRowPos, iNode.rot, vOne),
                    wakeMaterial, renderLayer, null, 0, mpb);
            }

            j++;
        }
    }

}
