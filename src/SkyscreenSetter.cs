using UnityEngine;
using System.Collections.Generic;
using static SongSync;


public class SkyscreenSetter : MonoBehaviour
{



    private float t;
    private float intensityTime;
    private List<Renderer> targetRenderers;
    private List<Vector3?> targetTrackOffsets;
    private List<Vector4> targetFixedTrackOffsets;
    private List<bool> targetFixedTrackOffsetsUsed;
    private int someCounter;
    private int prevRenderedFrameCount;

    private Texture2D trackNodesTex;
    private Texture2D trackColorsTex;
    private Texture2D trackIntensitiesTex;
    private bool hasSaved;

    //legacy, old style
    private Texture2D trackTex;

    public Vector3 editor_trackOffsetOverride = Vector3.zero;

    public float colorScaler = 1f;

    public void AddRenderer(Renderer renderer, Vector3? trackOffset, Vector3? fixedTrackOffset)
    {

        if (targetRenderers == null)
        {
            targetTrackOffsets = new List<Vector3?>();
            targetFixedTrackOffsets = new List<Vector4>();
            targetFixedTrackOffsetsUsed = new List<bool>();
            targetRenderers = new List<Renderer>();
        }
        targetTrackOffsets.Add(trackOffset);

        if (fixedTrackOffset != null)
        {
            Vector3 v = (Vector3)fixedTrackOffset;
            targetFixedTrackOffsets.Add(new Vector4(v.x, v.y, v.z, 0)); //must use vector4s for this value, to avoid corruption. also ignore the W term.
            targetFixedTrackOffsetsUsed.Add(true);
        }
        else
        {
            targetFixedTrackOffsets.Add(new Vector4(0,0,0,0));
            targetFixedTrackOffsetsUsed.Add(false);
        }
        
        targetRenderers.Add(renderer);
    }

    private void OnPreRender()
    {



        UpdateShadersIfNeeded();


    }

    public void UpdateShadersIfNeeded()
    {
        t += Time.deltaTime;

        //prevent rendering multiple times per frame
        if (Time.frameCount == prevRenderedFrameCount)
        { return; }
        prevRenderedFrameCount = Time.frameCount;






        //update all the screens
        
        if (targetRenderers != null && Game.Instance.gameplayStarted)
        {
            intensityTime += Time.deltaTime * MusicStats.intensity;

            for (int i = 0; i<targetRenderers.Count; i++)
            {
                Renderer targetRenderer = targetRenderers[i];

                if (targetRenderer == null)
                { continue; }
                if (targetRenderer.gameObject == null)
                { continue; }
                if (!targetRenderer.gameObject.activeSelf)
                { continue; }



                try
                {
                    targetRenderer.sharedMaterial.SetVector("iPrimaryColor", GlobalColors.HighwayColor * colorScaler);
                    targetRenderer.sharedMaterial.SetFloat("iIntensity", MusicStats.intensity);
                    targetRenderer.sharedMaterial.SetFloat("iIntensitySmooth", MusicStats.smoothIntensity);
                    targetRenderer.sharedMaterial.SetFloat("iFloorHeight", Highway.Instance.trackBounds_Min.y);
                    targetRenderer.sharedMaterial.SetFloat("iCeilingHeight", Highway.Instance.trackBounds_Max.y);
                    targetRenderer.sharedMaterial.SetFloat("iIntensityTime", intensityTime);

                    //pass some numbers to the skyscreen so it knows the extents of the level
                    Matrix4x4 viewProjInv = (Camera.main.projectionMatrix * Camera.main.worldToCameraMatrix).inverse;
                    targetRenderer.sharedMaterial.SetMatrix("_ViewProjectInverse", viewProjInv);
                    targetRenderer.sharedMaterial.SetMatrix("_ProjectInverse", Camera.main.projectionMatrix.inverse);

                    targetRenderer.sharedMaterial.SetFloat("_Scale", 1f);



                    //move the sky away from the track location, and fix up/right directions, for viewing while turning
                    SendTrackPosition(targetRenderer);

                    if (targetTrackOffsets[i] != null)
                    { SendTrackTex(targetRenderer, (Vector3)targetTrackOffsets[i]); }

                    if (targetFixedTrackOffsetsUsed[i])
                    {
                        SendTrackNodes(targetRenderer);

                        targetRenderer.sharedMaterial.SetVector("trackOffset", targetFixedTrackOffsets[i]);
                    }
                }
                catch (System.Exception e)
                {
                    Debug.Log("error in skyscreensetter:" + e);
                }

            }

        }
    }

    private void SendTrackPosition(Renderer targetRenderer)
    {
        targetRenderer.sharedMaterial.SetFloat("_TrackLocation", Playhead.ringPos);
        targetRenderer.sharedMaterial.SetFloat("iNumTrackNodes", Highway.Instance.rings.Length);
    }

    public static float frac(float value)
    {
        return value - (float)System.Math.Truncate(value);
    }
    public static Vector4 frac(Vector4 value)
    {
        return new Vector4(frac(value.x), frac(value.y), frac(value.z), frac(value.w));
    }
    public static Color EncodeFloatRGBA(float val)
    {
        Vector4 kEncodeMul = new Vector4(1.0f, 255.0f, 65025.0f, 16581375.0f) * val;
        kEncodeMul = frac(kEncodeMul);
        float kEncodeBit = 1.0f / 255.0f;
        kEncodeMul -= new Vector4(kEncodeMul.y, kEncodeMul.z, kEncodeMul.w, kEncodeMul.w) * kEncodeBit;
        return kEncodeMul;
    }
    public static float EncodeFloatTo01(float val)
    {
        //-100,000 to +100,000 expected
        val += 100000f;
        val /= 200000f;
        return val;
    }


    private void SendTrackNodes(Renderer targetRenderer)
    {

        //all the data we need for the track
        TrackServer.Node[] ringCopy = Highway.Instance.rings;

        int TRACK_TEX_WIDTH = 8192;
        int NUM_COORDS_PER_NODE = 12; // ( right, up, forward and position ) * 3 coords
        int numRows = Mathf.CeilToInt(ringCopy.Length / ((float)TRACK_TEX_WIDTH));


        if (trackNodesTex == null)
        {
            //generate textures to hold the track data
            trackNodesTex = new Texture2D(TRACK_TEX_WIDTH, NUM_COORDS_PER_NODE * numRows, TextureFormat.RGBA32, false);
            trackNodesTex.filterMode = FilterMode.Point;
            trackNodesTex.wrapMode = TextureWrapMode.Clamp;
            trackNodesTex.anisoLevel = 0;

            trackColorsTex = new Texture2D(TRACK_TEX_WIDTH, numRows, TextureFormat.RGBA32, false);
            trackColorsTex.filterMode = FilterMode.Bilinear;
            trackColorsTex.wrapMode = TextureWrapMode.Clamp;
            trackColorsTex.anisoLevel = 0;

            trackIntensitiesTex = new Texture2D(TRACK_TEX_WIDTH, numRows, TextureFormat.RGBA32, false);
            trackIntensitiesTex.filterMode = FilterMode.Point;
            trackIntensitiesTex.wrapMode = TextureWrapMode.Clamp;
            trackIntensitiesTex.anisoLevel = 0;


            //fill the nodes

            int prevRow = 0;
            int curX = 0;
            int yOffset = 0;

            for (int i = 0; i < ringCopy.Length; i++)
            {
                int rowNum = Mathf.FloorToInt(i / ((float)TRACK_TEX_WIDTH));
                if (rowNum != prevRow)
                {
                    //create next row

                    curX = 0;
                    yOffset = rowNum * NUM_COORDS_PER_NODE;

                    prevRow = rowNum;
                }


                Quaternion rot = ringCopy[i].rot;

                //compose all important directions n stuff
                Vector3 Right = rot * Vector3.right;
                Vector3 Up = rot * Vector3.up;
                Vector3 Forward = rot * new Vector3(0, 0, 1);


                //set colors and intensities while we're at it

                trackColorsTex.SetPixel(curX, rowNum, ringCopy[i].color);

                trackIntensitiesTex.SetPixel(curX, rowNum, EncodeFloatRGBA(ringCopy[i].intensityNormalized));

                int yoff = 0;
                for (int j=0; j<4; j++)
                {
                    Vector3 v = Vector3.zero;
                    switch (j)
                    {
                        case 0: v = Right; break;
                        case 1: v = Up; break;
                        case 2: v = Forward; break;
                        case 3: v = ringCopy[i].pos; break;
                    }

                    for (int k=0; k<3; k++)
                    {
                        trackNodesTex.SetPixel(curX, yoff + yOffset, EncodeFloatRGBA(EncodeFloatTo01(v[k])));
                        yoff++;
                    }
                }
                
                curX++;
            }

            trackColorsTex.Apply();
            trackIntensitiesTex.Apply();
            trackNodesTex.Apply();
            
        }





        if (targetRenderer != null)
        {

            targetRenderer.sharedMaterial.SetTexture("iTrackColors", trackColorsTex);
            targetRenderer.sharedMaterial.SetTexture("iTrackNodes", trackNodesTex);
            targetRenderer.sharedMaterial.SetTexture("iTrackIntensities", trackIntensitiesTex);

        }
        
    }




    private void SendTrackTex(Renderer targetRenderer, Vector3 trackPosOffset)
    {



        //apply override, in editor, if set
        if (Application.platform == RuntimePlatform.WindowsEditor)
        {
            if (editor_trackOffsetOverride != Vector3.zero)
            {
                trackPosOffset = editor_trackOffsetOverride;
            }
        }












        //store the current triagle position relative to camera in a texture so it can be un-warped or moved around
        //the trackstep array is going to contain the individual parts of the track we can use to save time
        int TEX_X_RESOLUTION = 1024;


        if (trackTex == null)
        {
            trackTex = new Texture2D(TEX_X_RESOLUTION, 4, TextureFormat.RGBA32, false);
            trackTex.filterMode = FilterMode.Point;
            trackTex.wrapMode = TextureWrapMode.Clamp;
            trackTex.anisoLevel = 0;
        }



        //all the data we need for the track
        TrackServer.Node[] ringCopy = Highway.Instance.rings;




        //don't send the full vectors since we only really need a relative position at this point
        //use this new array to send to the track texture
        int worldPosStartIndex = Mathf.Max(0, Playhead.iCurrentRing-200);
        Vector3[] worldPosCameraNodes = new Vector3[TEX_X_RESOLUTION];
        int[] worldPosCameraGetOrigRangeThing = new int[worldPosCameraNodes.Length];
        Matrix4x4 matr_local = Camera.main.transform.worldToLocalMatrix; //matrix that transforms a position from WORLD space to LOCAL space
        for (int i = 0; i < worldPosCameraNodes.Length; i++)
        {
            //get a world position
            int origIndex = Mathf.Min(ringCopy.Length - 1, i+ worldPosStartIndex);



            Vector3 v = ringCopy[origIndex].pos;
            v += ringCopy[origIndex].rot * trackPosOffset;

            //put it in speheric camera space
            worldPosCameraNodes[i] = matr_local.MultiplyPoint3x4(v);

            worldPosCameraGetOrigRangeThing[i] = origIndex;
        }






        //go through the track x indexes by 1
        Vector3 curPosCameraTarget = new Vector3(0, 0, 0);
        int lastStepIndex = 0;
        for (int i = 0; i < TEX_X_RESOLUTION; i++)
        {
            float curTestZ = i ;


            //now find the closest track step, using the array we got by transforming the world position

            float normalizer = 0;
            int lrapArrIndex = 0;
            for (int f=lastStepIndex; f<worldPosCameraNodes.Length; f++)
            {
                if (worldPosCameraNodes[f].z >= curTestZ)
                {
                    Vector3 vi = worldPosCameraNodes[f];



                    //now get the lrap index from this array, since we put them in the exact same orders earlier
                    lrapArrIndex = Mathf.Max(0, f - 1);



                    Vector3 lrap = worldPosCameraNodes[lrapArrIndex];



                    float prevZ = Mathf.Abs(vi.z - curTestZ);
                    
                    float nextZ = Mathf.Abs(curTestZ - lrap.z);



                    float distTotal = prevZ + nextZ;
                    if (distTotal == 0f)
                    {
                        curPosCameraTarget = vi;
                    }
                    else
                    {


                        normalizer = nextZ / distTotal;
                        curPosCameraTarget = (Vector3.Lerp(lrap, vi, normalizer));

                    }




                    lastStepIndex = lrapArrIndex;

                    break;
                }
            }

            float x = EncodeFloatTo01(curPosCameraTarget.x);
            float y = EncodeFloatTo01(curPosCameraTarget.y);

            //store the fixed position from the table
            trackTex.SetPixel(i, 0, EncodeFloatRGBA(x));
            trackTex.SetPixel(i, 1, EncodeFloatRGBA(y));



            //store other stuff in the otha rows
            int ringIndex = worldPosCameraGetOrigRangeThing[lrapArrIndex];
            int ringIndexNext = Mathf.Min(ringCopy.Length - 1, ringIndex + 1);

            //hack in some additional shit
            trackTex.SetPixel(i, 2, Color.Lerp(ringCopy[ringIndex].color, ringCopy[ringIndexNext].color, normalizer));
            trackTex.SetPixel(i, 3, EncodeFloatRGBA(Mathf.Lerp(ringCopy[ringIndex].intensityNormalized, ringCopy[ringIndexNext].intensityNormalized, normalizer)));


        }



        trackTex.Apply();

        targetRenderer.sharedMaterial.SetTexture("iTrackTex", trackTex);
    }

    
}
