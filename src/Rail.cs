/*
 * Builds and refreshes a tube-shaped mesh that follows the track. Each ring node contributes one
 * cross-section: the extrusion points rotated by the node's rotation and moved to its position.
 * Consecutive cross-sections are joined by quads. The rings arrive through "HighwayBuilt_LateOne".
 * On "GameplayStart", Build allocates buffers and fixes the triangle and UV layout, then Rebuild
 * writes positions and colors for a window of rings near the playhead. Rebuild then repeats on a
 * timer and on "UpdatedTrackColors", and COLORMODE picks each ring's position source and color
 * rule.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class Rail : MonoBehaviour
{
    public enum COLORMODE
    {
        NONE,
        HIGHWAY,
        HIGHWAYSCALED,
        AURORA,
        JUMPDISTANCE,
        JUMPTIME,
        JUMPTIMEHIGHWAYMERGED,
        STATIC,
        STATICIGNOREHIGHWAYTILT4,
        GHOSTRIDER,
        HIGHWAYSCALEDREMOVEROLL,
        CANJUMPBINARYNOTELITE,
        VERYBESTJUMPARCS,
        HIGHWAY_STRAIGHT,
        HIGHWAYSCALED_STRAIGHT
    }

    public enum UVMODE
    {
        NONE,
        REPEATEDAROUND,
        WRAPPEDAROUND,
        WAPPEDAROUNDCONTINUOUS
    }

    /// <summary>
    /// Cross-section outline. Start bakes this object's transform into these points and then resets
    /// the transform, so placement in the editor shapes and offsets the outline.
    /// </summary>
    public Vector3[] extrusionPoints = new Vector3[4]
    {
        new Vector3(-0.5f, 0.5f, 0f),
        new Vector3(0.5f, 0.5f, 0f),
        new Vector3(0.5f, -0.5f, 0f),
        new Vector3(-0.5f, -0.5f, 0f)
    };

    /// <summary>
    /// One brightness multiplier per extrusion point, indexed by point in every scaled color mode.
    /// </summary>
    public float[] extrusionColorScalers = new float[4]
    {
        1f,
        1f,
        1f,
        1f
    };

    public COLORMODE vertexcolormode;

    public Color staticModeColor;

    public bool useNormals;

    public bool useTangents;

    public UVMODE uvmode;

    public bool shouldCloseExtrusionLoop = true;

    /// <summary>
    /// Seconds between the timed Rebuild calls that Build schedules.
    /// </summary>
    public float updateIntervalSeconds = 5f;

    /// <summary>
    /// Number of cross-sections in the mesh; vertex count is this times the extrusion point count,
    /// e.g. 1000 × 4 = 4000.
    /// </summary>
    public int ringSpan = 1000;

    /// <summary>
    /// Step between sampled ring indices; the stretch modes overwrite it in Rebuild.
    /// </summary>
    public int ringSpacing = 1;

    /// <summary>
    /// Added to the playhead's current ring to pick the first sampled ring, so -2 starts two rings
    /// behind it.
    /// </summary>
    public int startRingOffset = -2;

    public bool stretchToFinish;

    public bool stretchFromStart;

    /// <summary>
    /// Build sets this false before it is read, so after Build the mesh covers a moving window of
    /// rings rather than the whole track.
    /// </summary>
    private bool renderFullTrack = true;

    public bool useGuardrailHeights;

    /// <summary>
    /// Ring nodes from the highway message, indexed by ring number. Build and Rebuild need them set
    /// before GameplayStart fires.
    /// </summary>
    private TrackServer.Node[] rings;

    /// <summary>
    /// Owned by this component; Build destroys the previous mesh before creating a new one.
    /// </summary>
    private Mesh mesh;

    private Vector3[] vertices;

    private int[] triangles;

    private Color[] colors;

    private Vector2[] uvs;

    private int numQuads;

    /// <summary>
    /// Scratch buffer with four slots, used only by STATICIGNOREHIGHWAYTILT4.
    /// </summary>
    private Vector3[] rotatedExtrusionPoints4;

    private GhostRecorder.GHOSTNODE[] gNodes;

    private Color aqua;

    private Color deepBlue;

    private bool useJumpMarkers;

    /// <summary>
    /// Cached in Awake so Start can use it.
    /// </summary>
    private Transform transform;

    /// <summary>
    /// Set by Build. Rebuild returns early until then, so timer or color events that arrive before
    /// gameplay starts are ignored.
    /// </summary>
    private bool hasBuilt;

    private void Awake()
    {
        transform = base.gameObject.transform;
    }

    /// <summary>
    /// Returns null until Build has run.
    /// </summary>
    public Mesh GetMesh()
    {
        return mesh;
    }

    private void Start()
    {
        // Read once here; it decides whether JUMPTIMEHIGHWAYMERGED whitens rings that have a
        // jump-time color.
        useJumpMarkers = CharacterManager.Instance.useJumpMarkers;
        aqua = new Color(0f, 0.6196f, 0.745f);
        deepBlue = new Color(0.07f, 0.1176f, 0.71f);
        rotatedExtrusionPoints4 = new Vector3[4];
        // For HIGHWAYSCALED, a scaler count that differs from the point count switches the mode to
        // NONE and logs an error.
        if (vertexcolormode == COLORMODE.HIGHWAYSCALED && extrusionColorScalers.Length != extrusionPoints.Length)
        {
            vertexcolormode = COLORMODE.NONE;
            Logger.LogError("Rail DOH: wrong number extrusionColors defined");
        }
        // Bakes position, rotation and scale into the outline, then resets the local transform, so
        // the offset is not applied a second time to generated vertices.
        for (int i = 0; i < extrusionPoints.Length; i++)
        {
            extrusionPoints[i] = transform.TransformPoint(extrusionPoints[i]);
        }
        transform.localPosition = new Vector3(0f, 0f, 0f);
        transform.rotation = Quaternion.identity;
        transform.localScale = new Vector3(1f, 1f, 1f);
        // With both stretch flags set, stretching to the finish wins.
        if (stretchFromStart && stretchToFinish)
        {
            stretchFromStart = false;
        }
    }

    private void OnEnable()
    {
        Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger.AddListener("UpdatedTrackColors", OnUpdatedTrackColors);
    }

    private void OnDisable()
    {
        Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger.RemoveListener("UpdatedTrackColors", OnUpdatedTrackColors);
        // Stops the repeating Rebuild scheduled by Build.
        CancelInvoke();
    }

    /// <summary>
    /// Only stores the rings. The mesh is built later on GameplayStart, so this message has to
    /// arrive first.
    /// </summary>
    private void OnHighwayBuilt_LateOne(TrackServer.Node[] rings)
    {
        this.rings = rings;
    }

    private void OnUpdatedTrackColors()
    {
        Rebuild();
    }

    private void OnGameplayStart()
    {
        // In GHOSTRIDER mode the ghost nodes are cleared and, finding none, the mesh is not built.
        if (vertexcolormode == COLORMODE.GHOSTRIDER)
        {
            gNodes = null;
            if (gNodes == null)
            {
                return;
            }
        }
        Build();
        Rebuild();
    }

    /// <summary>
    /// Allocates the vertex, color, UV and triangle buffers for ringSpan cross-sections and writes
    /// the fixed triangle and UV layout. Positions and colors are left to Rebuild. Calling it again
    /// replaces the previous mesh.
    /// </summary>
    private void Build()
    {
        hasBuilt = true;
        // Saved so the configured span can be restored after the full-track check.
        int num = ringSpan;
        renderFullTrack = false;
        if (renderFullTrack)
        {
            ringSpan = rings.Length / ringSpacing;
        }
        if (mesh != null)
        {
            Destroy(mesh);
        }
        mesh = new Mesh();
        int num2 = extrusionPoints.Length * ringSpan;
        // Because renderFullTrack is already false, this branch always runs. It keeps the
        // configured span and schedules Rebuild every updateIntervalSeconds, replacing any earlier
        // schedule. The 63500 limit keeps vertex indices within the 65535 that 16-bit mesh indices
        // allow.
        if (!renderFullTrack || num2 > 63500)
        {
            renderFullTrack = false;
            ringSpan = num;
            num2 = extrusionPoints.Length * ringSpan;
            CancelInvoke();
            InvokeRepeating("Rebuild", updateIntervalSeconds, updateIntervalSeconds);
        }
        // Quads per gap between rings equal the point count, or one less when the loop is open;
        // e.g. 4 points, closed, span 1000 gives 999 × 4 = 3996 quads and 23976 indices.
        numQuads = (ringSpan - 1) * (extrusionPoints.Length - ((!shouldCloseExtrusionLoop) ? 1 : 0));
        int num3 = numQuads * 6;
        vertices = new Vector3[num2];
        if (vertexcolormode != COLORMODE.NONE)
        {
            colors = new Color[num2];
            // Every vertex starts magenta; vertices that Rebuild never colors keep it.
            for (int i = 0; i < num2; i++)
            {
                colors[i] = new Color(1f, 0f, 1f, 1f);
            }
        }
        triangles = new int[num3];
        GetComponent<MeshFilter>().mesh = mesh;
        int num4 = 0;
        // num5 is the number of points per ring. Point i of ring j sits at index j*num5+i, so the
        // same point on the next ring is num5 further on.
        int num5 = extrusionPoints.Length;
        int num6 = num5 - 1;
        int num7 = num5 + num5 - 1;
        for (int j = 0; j < ringSpan - 1; j++)
        {
            int num8 = num5 * j;
            for (int k = 0; k < num6; k++)
            {
                // Two triangles per quad, spanning points k and k+1 on ring j and the same points
                // on ring j+1; e.g. with 4 points, j=0 and k=0 they are (0,4,5) and (0,5,1).
                triangles[num4++] = k + num8;
                triangles[num4++] = k + num8 + num5;
                triangles[num4++] = k + num8 + num5 + 1;
                triangles[num4++] = k + num8;
                triangles[num4++] = k + num8 + num5 + 1;
                triangles[num4++] = k + num8 + 1;
            }
            // The closing quad joins the last point back to the first; with 4 points and j=0 it
            // uses (3,7,4) and (3,4,0).
            if (shouldCloseExtrusionLoop)
            {
                triangles[num4++] = num8 + num6;
                triangles[num4++] = num8 + num7;
                triangles[num4++] = num8 + num5;
                triangles[num4++] = num8 + num6;
                triangles[num4++] = num8 + num5;
                triangles[num4++] = num8;
            }
        }
        // U runs across the outline and V runs along the track, one V value per ring.
        if (uvmode != UVMODE.NONE)
        {
            uvs = new Vector2[num2];
            int num9 = 0;
            float num10 = 0f;
            float num11 = 1f;
            for (int l = 0; l < ringSpan; l++)
            {
                for (int m = 0; m < extrusionPoints.Length; m++)
                {
                    if (uvmode == UVMODE.WRAPPEDAROUND || uvmode == UVMODE.WAPPEDAROUNDCONTINUOUS)
                    {
                        // U = m/(n-1), so with 4 points the outline gets 0, 1/3, 2/3 and 1.
                        num11 = (float)m / (float)(extrusionPoints.Length - 1);
                    }
                    else if (uvmode == UVMODE.REPEATEDAROUND)
                    {
                        // U flips between 0 and 1 at each point, starting at 0 because num11
                        // starts at 1, and carries over from one ring to the next.
                        num11 = ((!(num11 < 0.5f)) ? 0f : 1f);
                    }
                    uvs[num9] = new Vector2(num11, num10);
                    num9++;
                }
                // Continuous mode advances V by 0.05 per ring and wraps to 0 once it passes 1,
                // roughly every 20 rings. The other modes alternate V between 0 and 1 on each
                // ring.
                if (uvmode == UVMODE.WAPPEDAROUNDCONTINUOUS)
                {
                    num10 += 0.05f;
                    if (num10 > 1f)
                    {
                        num10 = 0f;
                    }
                }
                else
                {
                    num10 = ((!(num10 < 0.5f)) ? 0f : 1f);
                }
            }
        }
        mesh.Clear();
        // Vertices are still all zero here; the Rebuild at the end writes the real positions.
        mesh.vertices = vertices;
        if (vertexcolormode != COLORMODE.NONE)
        {
            mesh.colors = colors;
        }
        mesh.triangles = triangles;
        if (uvmode != UVMODE.NONE)
        {
            mesh.uv = uvs;
        }
        if (useNormals)
        {
            mesh.RecalculateNormals();
        }
        Rebuild();
    }

    /// <summary>
    /// Rewrites every vertex position, and every color in the color modes, for the current window
    /// of rings and uploads them. The triangle layout from Build is left unchanged.
    /// </summary>
    private void Rebuild()
    {
        if (!hasBuilt)
        {
            return;
        }
        // Per-ring color tables indexed by ring number; only the jump modes read them, so they
        // must cover every ring index those modes use.
        Color[] ringColorsByJumpDistance = FlightPlanPrescanner.Instance.ringColorsByJumpDistance;
        Color[] ringColorsByJumpTime = FlightPlanPrescanner.Instance.ringColorsByJumpTime;
        // The window starts at the current ring plus the offset, clamped at 0; e.g. ring 10 with
        // offset -2 starts at ring 8, and ring 1 starts at 0.
        int num = Mathf.Max(0, SongSync.Playhead.iCurrentRing + startRingOffset);
        if (renderFullTrack)
        {
            num = 0;
        }
        else if (stretchToFinish)
        {
            // Spreads the span over the rings from the window start to the track end; e.g. 5000
            // rings, start 1000 and span 1000 give spacing 4, then start 5000-4000 = 1000. Integer
            // division rounds the spacing down, so the window ends at or before the last ring.
            ringSpacing = (rings.Length - num) / ringSpan;
            if (ringSpacing < 1)
            {
                ringSpacing = 1;
            }
            num = Mathf.Max(0, rings.Length - ringSpacing * ringSpan);
        }
        else if (stretchFromStart)
        {
            // Spreads the span from ring 0 to the current window start; e.g. start 3000 and span
            // 1000 give spacing 3, and any start below the span gives spacing 1.
            ringSpacing = num / ringSpan;
            if (ringSpacing < 1)
            {
                ringSpacing = 1;
            }
            num = 0;
        }
        // Exclusive end index, never past the last ring, so near the end of the track fewer than
        // ringSpan rings are written.
        int num2 = Mathf.Min(rings.Length, num + ringSpan * ringSpacing);
        num2 = Mathf.Min(num2, rings.Length);
        // num3 is the next vertex slot; it advances by the point count for each sampled ring.
        int num3 = 0;
        int num4 = 0;
        Color color = new Color(1f, 0f, 0f, 1f);
        switch (vertexcolormode)
        {
            // Positions only; no color buffer exists in this mode.
            case COLORMODE.NONE:
                {
                    int num14 = num;
                    while (num14 < num2)
                    {
                        TrackServer.Node node2 = rings[num14];
                        Vector3 vector2 = rings[num14].pos;
                        // The guardrail height replaces the ring's height rather than adding to
                        // it, here and in every mode that checks this flag.
                        if (useGuardrailHeights)
                        {
                            vector2.y = node2.guardrailHeight;
                        }
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node2.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector2;
                            num3++;
                        }
                        num14 += ringSpacing;
                    }
                    break;
                }
            // Uses the node's straightened position and rotation instead of pos and rot.
            case COLORMODE.HIGHWAY_STRAIGHT:
                {
                    int num15 = num;
                    while (num15 < num2)
                    {
                        TrackServer.Node node3 = rings[num15];
                        Vector3 vector3 = rings[num15].straightPos;
                        if (useGuardrailHeights)
                        {
                            vector3.y = node3.guardrailHeight;
                        }
                        color = node3.color;
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node3.straightRot * extrusionPoints[num4];
                            vertices[num3] = vector + vector3;
                            colors[num3] = color;
                            num3++;
                        }
                        num15 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.HIGHWAYSCALED_STRAIGHT:
                {
                    int num16 = num;
                    while (num16 < num2)
                    {
                        TrackServer.Node node4 = rings[num16];
                        Vector3 vector4 = rings[num16].straightPos;
                        if (useGuardrailHeights)
                        {
                            vector4.y = node4.guardrailHeight;
                        }
                        color = node4.color;
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node4.straightRot * extrusionPoints[num4];
                            vertices[num3] = vector + vector4;
                            // The node color is scaled per point, so a scaler of 0.5 halves that
                            // point's color channels.
                            colors[num3] = color * extrusionColorScalers[num4];
                            num3++;
                        }
                        num16 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.HIGHWAY:
                {
                    int num5 = num;
                    while (num5 < num2)
                    {
                        TrackServer.Node node = rings[num5];
                        Vector3 vector5 = rings[num5].pos;
                        if (useGuardrailHeights)
                        {
                            vector5.y = node.guardrailHeight;
                        }
                        color = node.color;
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector5;
                            colors[num3] = color;
                            num3++;
                        }
                        num5 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.HIGHWAYSCALED:
                {
                    int num10 = num;
                    while (num10 < num2)
                    {
                        TrackServer.Node node2 = rings[num10];
                        Vector3 vector2 = rings[num10].pos;
                        if (useGuardrailHeights)
                        {
                            vector2.y = node2.guardrailHeight;
                        }
                        color = node2.color;
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node2.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector2;
                            colors[num3] = color * extrusionColorScalers[num4];
                            num3++;
                        }
                        num10 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.AURORA:
                {
                    int num9 = num;
                    while (num9 < num2)
                    {
                        TrackServer.Node node = rings[num9];
                        Vector3 vector5 = rings[num9].pos;
                        if (useGuardrailHeights)
                        {
                            vector5.y = node.guardrailHeight;
                        }
                        color = node.color;
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector5;
                            // Color is scaled by intensity squared, so an intensity of 0.5 gives a
                            // quarter of the color value before the per-point scaler.
                            colors[num3] = color * node.intensity * node.intensity * extrusionColorScalers[num4];
                            num3++;
                        }
                        num9 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.JUMPDISTANCE:
                {
                    int num21 = num;
                    while (num21 < num2)
                    {
                        TrackServer.Node node5 = rings[num21];
                        Vector3 vector6 = rings[num21].pos;
                        if (useGuardrailHeights)
                        {
                            vector6.y = node5.guardrailHeight;
                        }
                        // The color comes from the prescanner's distance table at this ring's
                        // index.
                        color = ringColorsByJumpDistance[num21];
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node5.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector6;
                            colors[num3] = color;
                            num3++;
                        }
                        num21 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.JUMPTIME:
                {
                    int num6 = num;
                    while (num6 < num2)
                    {
                        TrackServer.Node node6 = rings[num6];
                        Vector3 vector7 = rings[num6].pos;
                        if (useGuardrailHeights)
                        {
                            vector7.y = node6.guardrailHeight;
                        }
                        color = ringColorsByJumpTime[num6];
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node6.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector7;
                            colors[num3] = color;
                            num3++;
                        }
                        num6 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.JUMPTIMEHIGHWAYMERGED:
                {
                    int num12 = num;
                    while (num12 < num2)
                    {
                        TrackServer.Node node7 = rings[num12];
                        Vector3 vector8 = rings[num12].pos;
                        if (useGuardrailHeights)
                        {
                            vector8.y = node7.guardrailHeight;
                        }
                        color = node7.color;
                        // With jump markers on, any ring whose jump-time color is not black is
                        // drawn white.
                        if (useJumpMarkers && ringColorsByJumpTime[num12] != Color.black)
                        {
                            color = Color.white;
                        }
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node7.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector8;
                            colors[num3] = color * extrusionColorScalers[num4];
                            num3++;
                        }
                        num12 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.STATIC:
                {
                    int num13 = num;
                    while (num13 < num2)
                    {
                        TrackServer.Node node8 = rings[num13];
                        Vector3 vector9 = rings[num13].pos;
                        if (useGuardrailHeights)
                        {
                            vector9.y = node8.guardrailHeight;
                        }
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node8.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector9;
                            // Every vertex takes the one static color, whatever the ring's own
                            // color.
                            colors[num3] = staticModeColor;
                            num3++;
                        }
                        num13 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.VERYBESTJUMPARCS:
                {
                    int num11 = num;
                    while (num11 < num2)
                    {
                        TrackServer.Node node9 = rings[num11];
                        Vector3 vector10 = rings[num11].pos;
                        float veryBestJumps_JumpHeight = rings[num11].veryBestJumps_JumpHeight;
                        // Raises the ring by its best-jump height rather than using guardrail
                        // heights, and gives it the static color only where that height is
                        // positive, black elsewhere.
                        vector10.y += veryBestJumps_JumpHeight;
                        color = Color.black;
                        if (veryBestJumps_JumpHeight > 0f)
                        {
                            color = staticModeColor;
                        }
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node9.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector10;
                            colors[num3] = color * extrusionColorScalers[num4];
                            num3++;
                        }
                        num11 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.STATICIGNOREHIGHWAYTILT4:
                {
                    int num7 = num;
                    while (num7 < num2)
                    {
                        TrackServer.Node node10 = rings[num7];
                        Vector3 vector11 = rings[num7].pos;
                        if (useGuardrailHeights)
                        {
                            vector11.y = node10.guardrailHeight;
                        }
                        color = node10.color;
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            // Rotates all points, then replaces points 1 and 2 with rotated points
                            // 0 and 3 lifted straight up by the unrotated y of points 1 and 2, so
                            // that lift ignores the ring's tilt. The copies repeat on each pass,
                            // so only the final pass's values remain. This relies on exactly four
                            // extrusion points, matching the four-slot buffer.
                            rotatedExtrusionPoints4[num4] = node10.rot * extrusionPoints[num4];
                            rotatedExtrusionPoints4[1] = rotatedExtrusionPoints4[0];
                            rotatedExtrusionPoints4[1].y += extrusionPoints[1].y;
                            rotatedExtrusionPoints4[2] = rotatedExtrusionPoints4[3];
                            rotatedExtrusionPoints4[2].y += extrusionPoints[2].y;
                        }
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            vertices[num3] = rotatedExtrusionPoints4[num4] + vector11;
                            colors[num3] = color * extrusionColorScalers[num4];
                            num3++;
                        }
                        num7 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.GHOSTRIDER:
                {
                    Vector3 vector12 = new Vector3(0f, 0f, 0f);
                    Color color3 = new Color(0.1f, 0.1f, 0.1f);
                    int num8 = num;
                    while (num8 < num2)
                    {
                        TrackServer.Node node11 = rings[num8];
                        Vector3 vector13 = rings[num8].pos;
                        // Lifts each ring by the ghost node's jump height and colors it by trick
                        // id, 1 to 4, or dark grey for any other id; gNodes is indexed by ring
                        // number.
                        vector12.y = gNodes[num8].jumpHeight;
                        Color color4;
                        switch (gNodes[num8].trickID)
                        {
                            case 1:
                                color4 = Color.green;
                                break;
                            case 2:
                                color4 = Color.blue;
                                break;
                            case 3:
                                color4 = Color.yellow;
                                break;
                            case 4:
                                color4 = Color.red;
                                break;
                            default:
                                color4 = color3;
                                break;
                        }
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = node11.rot * extrusionPoints[num4];
                            vertices[num3] = vector + vector13 + vector12;
                            colors[num3] = color4;
                            num3++;
                        }
                        num8 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.HIGHWAYSCALEDREMOVEROLL:
                {
                    int num17 = num;
                    while (num17 < num2)
                    {
                        TrackServer.Node node12 = rings[num17];
                        Vector3 vector14 = rings[num17].pos;
                        if (useGuardrailHeights)
                        {
                            vector14.y = node12.guardrailHeight;
                        }
                        color = node12.color;
                        // Builds a rotation of rotVector.x degrees about the world up axis, so any
                        // other rotation of the ring is dropped.
                        Quaternion quaternion = Quaternion.AngleAxis(node12.rotVector.x, Vector3.up);
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            vertices[num3] = quaternion * extrusionPoints[num4] + vector14;
                            colors[num3] = color * extrusionColorScalers[num4];
                            num3++;
                        }
                        num17 += ringSpacing;
                    }
                    break;
                }
            case COLORMODE.CANJUMPBINARYNOTELITE:
                {
                    float num18 = 11f;
                    float num19 = -4f;
                    int num20 = num;
                    while (num20 < num2)
                    {
                        // Each ring resets the limits: |x| at most 11 and y at most -2, so a point
                        // (20, 5) becomes (11, -2) before rotation. Rings whose jumpSeconds is 1.5
                        // or more raise the limits to 99999, which leaves the outline unclamped.
                        num18 = 11f;
                        num19 = -2f;
                        TrackServer.Node node13 = rings[num20];
                        Vector3 vector15 = rings[num20].pos;
                        if (useGuardrailHeights)
                        {
                            vector15.y = node13.guardrailHeight;
                        }
                        if (rings[num20].jumpSeconds >= 1.5f)
                        {
                            num18 = 99999f;
                            num19 = 99999f;
                        }
                        color = staticModeColor;
                        for (num4 = 0; num4 < extrusionPoints.Length; num4++)
                        {
                            Vector3 vector = extrusionPoints[num4];
                            if (vector.x > num18)
                            {
                                vector.x = num18;
                            }
                            if (vector.x < 0f - num18)
                            {
                                vector.x = 0f - num18;
                            }
                            if (vector.y > num19)
                            {
                                vector.y = num19;
                            }
                            colors[num3] = color * extrusionColorScalers[num4];
                            vector = node13.rot * vector;
                            vertices[num3] = vector + vector15;
                            num3++;
                        }
                        num20 += ringSpacing;
                    }
                    break;
                }
        }
        // Slots left unused when the window runs past the last ring collapse onto the last written
        // vertex, so their quads have zero area. If nothing was written, they go to the origin.
        Vector3 vector16 = ((num3 <= 0) ? Vector3.zero : vertices[num3 - 1]);
        while (num3 < vertices.Length)
        {
            vertices[num3] = vector16;
            num3++;
        }
        mesh.vertices = vertices;
        if (vertexcolormode != COLORMODE.NONE)
        {
            mesh.colors = colors;
        }
        if (uvmode != UVMODE.NONE)
        {
            // The UVs are reassigned unchanged, since only Build writes them.
            mesh.uv = uvs;
        }
        if (useNormals)
        {
            mesh.RecalculateNormals();
        }
        // Bounds are recalculated because the vertices moved, so culling follows the current
        // window.
        mesh.RecalculateBounds();
    }
}
