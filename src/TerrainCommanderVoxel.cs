/*
 * Records the lowest ring height in each coarse grid cell when gameplay starts, in static
 * dictionaries shared by all instances. Each ring stamps its height into the 3x3 cells around it.
 * GetMinHeight reads a cell back and falls back to the lowest height seen overall, and disabling
 * clears this state.
 */
using System.Collections.Generic;
using UnityEngine;
using ParaTerra;

public class TerrainCommanderVoxel : MonoBehaviour
{
    static float lowestHeight = 999999f;
    public GameObject goDelayedStart;

    static Dictionary<int, Dictionary<int, float>> heights;

    static int ScaleCoord(float x)
    {
        // Integer division truncates toward zero, so with scale 50 a rounded 138 maps to cell 2
        // and -74 maps to cell -1, which makes cell 0 span -49 to 49.
        return Mathf.RoundToInt(x) / scale;
    }

    public float testX;
    public float testZ;
    public float testHeight_out;

    public static float GetMinHeight(float xf, float zf)
    {
        if (heights != null)
        {
            int x = ScaleCoord(xf);
            int z = ScaleCoord(zf);

            Dictionary<int, float> zdic = null;
            if (heights.TryGetValue(x, out zdic))
            {
                float height = 0;
                if (zdic.TryGetValue(z, out height))
                {
                    return height;
                }
            }
        }

        // Cells that were never recorded, and an empty grid, return the global minimum.
        return lowestHeight;
    }

    static void SetMinHeightArea(float xf, float zf, float h, float span)
    {
        int x = ScaleCoord(xf);
        int z = ScaleCoord(zf);

        int r = 1;

        for (int ix = x-r; ix <= x+r; ix++)
        {
            for (int iz = z - r; iz <= z + r; iz++)
            {
                // ix and iz are already cell indices, so the int overload runs and they are not
                // scaled a second time.
                SetMinHeight(ix, iz, h);
            }
        }
    }

    static void SetMinHeight(float xf, float zf, float h)
    {
        int x = ScaleCoord(xf);
        int z = ScaleCoord(zf);

        SetMinHeight(x, z, h);
    }
    static void SetMinHeight(int x, int z, float h)
    {
        // Also tracks the overall minimum that GetMinHeight uses as its fallback.
        lowestHeight = Mathf.Min(lowestHeight, h);
        if (heights == null)
        {
            heights = new Dictionary<int, Dictionary<int, float>>();
        }

        Dictionary<int, float> zdic = null;
        if (!heights.TryGetValue(x, out zdic))
        {
            zdic = new Dictionary<int, float>();
            heights.Add(x, zdic);
        }

        if (!zdic.ContainsKey(z))
        {
            zdic.Add(z, h);
        }
        else
        {
            float currHeight = zdic[z];
            zdic[z] = Mathf.Min(currHeight, h);
        }
    }

    void OnEnable()
    {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger.AddListener("SongStartedPlaying", OnSongStartedPlaying);
    }

    void OnDisable()
    {
        // Clears the static grid so that the next gameplay start rebuilds it.
        lowestHeight = 9999999f;
        heights = null;
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger.RemoveListener("SongStartedPlaying", OnSongStartedPlaying);
    }

    void OnGameplayStart()
    {

        // rings
        foreach (TrackServer.Node ring in Highway.Instance.rings)
        {
            TrackServer.Node ringCopy = ring;
            // The ring's y is the height; its x and z choose the cells.
            SetMinHeightArea(ringCopy.pos.x, ringCopy.pos.z, ringCopy.pos.y, 1000f);
        }
    }

    void OnSongStartedPlaying()
    {
        goDelayedStart.SetActive(true);
    }

    void Update()
    {
        // Probes the grid every frame using the inspector test fields.
        testHeight_out = GetMinHeight(testX, testZ);
    }

    static int scale = 50;
}
