/*
 * Extrudes a cross-section along the highway rings to form a rail whose heights come from the
 * surfer's jump arc, not from the track. HighwayBuilt stores the rings. GameplayStart then runs
 * Build once, which allocates a fixed-size mesh and its topology, and schedules TimedUpdate.
 * Rebuild only rewrites vertex positions and colors in that mesh. It runs after Build, on every
 * PlayerJumped message, and on the timer while a jump is active or in preview mode. In preview
 * mode the arc comes from a prescanned best jump instead of the surfer's current one.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class RailJump : MonoBehaviour
{
    /// <summary>
    /// Cross-section points, in this object's local space until Start bakes them through the
    /// transform; every ring of the mesh gets one vertex per point, in this order.
    /// </summary>
    public Vector3[] extrusionPoints = new Vector3[4]
    {
        new Vector3(-0.5f,  0.5f,   0),
        new Vector3( 0.5f,  0.5f,   0),
        new Vector3( 0.5f, -0.5f,   0),
        new Vector3(-0.5f, -0.5f,   0)
    };
    /// <summary>
    /// Per-point brightness multipliers indexed by cross-section point, so it needs at least as
    /// many entries as extrusionPoints.
    /// </summary>
    public float[] extrusionColorScalers = new float[4]
    {
        1, 1, 1, 1
    };
    /// <summary>
    /// When true, an extra quad per ring segment joins the last cross-section point back to the
    /// first.
    /// </summary>
    public bool shouldCloseExtrusionLoop = true;
    public bool useNormals = false;
    public bool useTangents = false;
    public enum UVMODE { NONE, REPEATEDAROUND, WRAPPEDAROUND, WAPPEDAROUNDCONTINUOUS};
    public UVMODE uvmode;

    public float updateIntervalSeconds = 5.0f;
    /// <summary>
    /// Number of rings the mesh has room for; Build sizes every buffer from it and Rebuild writes
    /// at most this many rings.
    /// </summary>
    public int ringSpan = 1000;
    public int ringSpacing = 1;
    /// <summary>
    /// Offset in rings from the playhead's current ring to the start of the drawable window; -2
    /// starts two rings behind it.
    /// </summary>
    public int startRingOffset = -2;
    /// <summary>
    /// Outside preview mode, Rebuild returns without touching the mesh while surfer.GetJumpTime()
    /// is below this value.
    /// </summary>
    public float minAirTimeForRendering = 4f;
    /// <summary>
    /// Time deltas handed to Highway.GetNextRingByTimeDelta to trim the start and the end of the
    /// jump span; the back value is passed negated.
    /// </summary>
    public float frontNoRenderSeconds = 1f;
    public float backNoRenderSeconds = 1f;
    public bool useGuardrailHeights = false;
    public Surfer surfer;
    public bool isPreviewOnly = false;
    private TrackServer.Node[] rings;
    private Mesh mesh;
    private Vector3[] vertices;
    private int[] triangles;
    private Color[] colors;
    private Vector2[] uvs;
    private int numQuads;
    private Vector3[] rotatedExtrusionPoints4;
    private GhostRecorder.GHOSTNODE[] gNodes;
    private int firstRenderRing;
    private int lastRenderRing;

    private int railFirstRing;
    private int railLastRing;
    private SongSync.HighwayPosition playhead;

    private Transform transform;

    void Awake()
    {
        transform = gameObject.transform;
    }

    void Start()
    {
        playhead = new SongSync.HighwayPosition();
        rotatedExtrusionPoints4 = new Vector3[4]; //optimization

        
        // Bakes the transform's position, rotation and scale into the cross-section so the
        // transform can be reset below without the generated vertices being moved, turned or
        // scaled a second time.
        for (int i=0; i<extrusionPoints.Length;i++)
        {
            extrusionPoints[i] = transform.TransformPoint(extrusionPoints[i]);
        }
        transform.localPosition = new Vector3(0, 0, 0);
        transform.rotation = Quaternion.identity;
        transform.localScale = new Vector3(1, 1, 1);

    }

    void OnEnable()
    {
        // Rebuild indexes rings, so HighwayBuilt must arrive before GameplayStart or PlayerJumped
        // reaches Build or Rebuild.
        Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt", OnHighwayBuilt);
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger<float>.AddListener("PlayerJumped", OnPlayerJumped);
    }

    void OnDisable()
    {

        Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt", OnHighwayBuilt);
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger<float>.RemoveListener("PlayerJumped", OnPlayerJumped);
        // Stops the repeating TimedUpdate so a disabled component does not keep rebuilding.
        CancelInvoke();

    }

    void OnHighwayBuilt(TrackServer.Node[] hRings)
    {
        rings = hRings;
    }

    void OnGameplayStart()
    {
        Build();
        // Cancelling first keeps a repeated GameplayStart from stacking a second timer; the first
        // tick comes one interval after the start.
        CancelInvoke();
        InvokeRepeating("TimedUpdate", updateIntervalSeconds, updateIntervalSeconds);
    }

    void OnPlayerJumped(float airSeconds)
    {
        Rebuild();
    }

    void TimedUpdate()
    {
        // Outside preview mode the timer only rebuilds while the surfer is mid-jump.
        if (isPreviewOnly || surfer.isJumping) Rebuild();
    }

    public int GetAirRoadStartRing()
    {
        return railFirstRing;
    }

    public float GetAirRoadEndRing()
    {
        return railLastRing;
    }

    void Build()
    {
        // Build runs again on a later GameplayStart, so the previous mesh is destroyed rather than
        // leaked.
        if (mesh != null)
        {
            Destroy(mesh);
        }
        mesh = new Mesh();

        // Sizes stay fixed for the mesh's lifetime; e.g. 4 points and ringSpan 1000 give 4000
        // vertices, 999 × 4 = 3996 quads when closed (999 × 3 when open), and 3996 × 6 = 23976
        // indices.
        int numVertices = extrusionPoints.Length * ringSpan;
        numQuads = (ringSpan - 1) * (extrusionPoints.Length - ((shouldCloseExtrusionLoop) ? 0 : 1));
        int numIndices = numQuads * 6;

        vertices = new Vector3[numVertices];
        colors = new Color[numVertices];
        for (int i=0;i<numVertices;i++)
        {
            colors[i] = new Color(1, 0, 1, 1); //little pink
        }
        triangles = new int[numIndices];

        GetComponent<MeshFilter>().mesh = mesh;

        // append is the last point's index within a ring and append2 the same point on the next
        // ring; with 4 points they are 3 and 7.
        int index = 0;
        int thisNumEPs = extrusionPoints.Length;
        int append = thisNumEPs - 1;
        int append2 = thisNumEPs + thisNumEPs - 1;


        //for each ring segment
        for (int i=0;i<ringSpan-1;i++)
        {
            // Each quad joins point j and j+1 on this ring and the next as two triangles sharing
            // the diagonal from j to j+points+1.
            int thisRingStartPoint = thisNumEPs * i;

            //for each vertice
            for (int j=0; j< append; j++)
            {
                triangles[index++]= j + thisRingStartPoint;
                triangles[index++]= j + thisRingStartPoint + thisNumEPs;
                triangles[index++]= j + thisRingStartPoint + thisNumEPs + 1;

                triangles[index++] = j + thisRingStartPoint;
                triangles[index++] = j + thisRingStartPoint + thisNumEPs + 1; ;
                triangles[index++] = j + thisRingStartPoint + 1;
            }

            if (shouldCloseExtrusionLoop)
            {
                // The closing quad links the last point to point 0 on both rings; for ring 0 with
                // 4 points it uses vertices 3, 7, 4 and 3, 4, 0.
                triangles[index++] = thisRingStartPoint + append;
                triangles[index++] = thisRingStartPoint + append2;
                triangles[index++] = thisRingStartPoint + thisNumEPs;

                triangles[index++] = thisRingStartPoint + append;
                triangles[index++] = thisRingStartPoint + thisNumEPs;
                triangles[index++] = thisRingStartPoint;
            }
        }

        if (uvmode != UVMODE.NONE)
        {
            //optimized UV map generation. yarg
            uvs = new Vector2[numVertices];
            int uvIndex = 0;
            float v = 0f;
            float u = 1;
            for (int _s = 0; _s < ringSpan; _s++)
            {

                for (int _p = 0; _p < extrusionPoints.Length; _p++)
                {
                    // Wrapped modes spread u across the points, e.g. 0, 1/3, 2/3, 1 for 4 points.
                    // Repeated mode flips u on each point starting from 0, and because u is not
                    // reset per ring, an odd point count shifts the pattern on the next ring.
                    if (uvmode == UVMODE.WRAPPEDAROUND || uvmode == UVMODE.WAPPEDAROUNDCONTINUOUS)
                        u = (float)_p / (float)(extrusionPoints.Length - 1);
                    else if (uvmode == UVMODE.REPEATEDAROUND)
                        u = (u < 0.5f) ? 1f : 0f;

                    uvs[uvIndex] = new Vector2(u, v);
                    uvIndex++;
                }

                // Continuous mode climbs v by 0.05 per ring and drops back to 0 once it passes 1,
                // roughly every 21 rings; the other modes flip v between 0 and 1 on each ring.
                if (uvmode == UVMODE.WAPPEDAROUNDCONTINUOUS)
                {
                    v += 0.05f;
                    if (v > 1f) v = 0f;                  
                }

                else           
                    v = (v < 0.5f) ? 1f : 0f;
            }
        }
        // Every vertex is still at the origin here; Rebuild fills in the positions.
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.colors = colors;
        mesh.triangles = triangles;
        if(uvmode != UVMODE.NONE)        
            mesh.uv = uvs;
        
        if (useNormals) mesh.RecalculateNormals();
        Rebuild();

    }

    void Rebuild()
    {

        //air jump is prob not long enough to render it
        //do not render if user did not jump
        if (!isPreviewOnly && surfer.GetJumpTime() < minAirTimeForRendering) return;

        // The window starts startRingOffset rings from the playhead and spans ringSpan ×
        // ringSpacing rings, clamped to the track; ring 500 with offset -2 and 1000 × 1 gives 498
        // to 1498.
        int prescribedFirstRing = Mathf.Max(0, SongSync.Playhead.iCurrentRing + startRingOffset);
        int prescribedLastRing = Mathf.Min(rings.Length, prescribedFirstRing + (ringSpan * ringSpacing));
        prescribedLastRing = Mathf.Min(prescribedLastRing, rings.Length);

        int iV = 0;

        Color col = new Color(1, 0, 0, 1);
        // jumpHeights is indexed relative to the jump's first ring, which is why the loop reads
        // jumpHeights[i - startRing].
        int startRing = surfer.GetJumpFirstRing();
        float[] jumpHeights = surfer.GetJumpHeights();
        int endRing = surfer.GetLandingRing();

        railFirstRing = Highway.Instance.GetNextRingByTimeDelta(startRing, frontNoRenderSeconds);
        railLastRing = Highway.Instance.GetNextRingByTimeDelta(endRing, -backNoRenderSeconds);

        // The drawn span is the trimmed jump span intersected with the playhead window.
        firstRenderRing =  Mathf.Max(railFirstRing, prescribedFirstRing);
        lastRenderRing = prescribedLastRing = Mathf.Min(prescribedLastRing, railLastRing);

        bool previewOnlyIsValid = true;

        //preview mesh generation links into jump scanner and grabs best jump
        if (isPreviewOnly)
        {
            // Preview takes the first entry in bestJumps whose ring lies more than 11 rings past
            // the window start; if there is none, the mesh is cleared and nothing is drawn.
            previewOnlyIsValid = false;
            //determine which jump scan we are looking at, and how the surfer is currently jumping
            FlightPlanPrescanner.JUMPNODE[] jumps = Game.Instance.bestJumps;
            for (int i=0;i<jumps.Length;i++)
            {
                if (jumps[i].highwayRing > prescribedFirstRing + 11)
                {
                    startRing = jumps[i].highwayRing;
                    previewOnlyIsValid = true;
                    break;
                }
            }

            if (!previewOnlyIsValid)
            {
                mesh.Clear();
                return;
            }

            //stick all the relevant entities into position
            SongSync.HighwayPosition pos = new SongSync.HighwayPosition();
            pos.InitUnsafe(startRing);

            // For the preview, the heights come from FlightPathCalculator for that jump, and the
            // end ring is the start plus the span it returns; the playhead window is not applied
            // to the start here.
            int jumpRingSpan = FlightPathCalculator.Instance.CalculateJumpHeights(pos, rings, false);
            jumpHeights = FlightPathCalculator.Instance.jumpHeightsLocalPlayer;
            endRing = startRing + jumpRingSpan;

            firstRenderRing = Highway.Instance.GetNextRingByTimeDelta(startRing, frontNoRenderSeconds);
            lastRenderRing = Highway.Instance.GetNextRingByTimeDelta(endRing, -backNoRenderSeconds);

            prescribedLastRing = rings.Length - 1;
            prescribedLastRing = lastRenderRing = Mathf.Min(prescribedLastRing, lastRenderRing);
        }

        // Capping at ringSpan rings past the first keeps the writes inside the vertex buffer,
        // which holds ringSpan rings of points.
        prescribedLastRing = Mathf.Min(firstRenderRing + ringSpan, prescribedLastRing);
        Vector3 r;
        for (int i = firstRenderRing; i < prescribedLastRing;i+= ringSpacing)
        {
            TrackServer.Node node = rings[i];
            Vector3 basePoint = rings[i].pos;
            // The ring keeps its x and z but takes its height from the jump arc.
            basePoint.y = jumpHeights[i - startRing];

            col = Color.white;

            for (int p = 0; p < extrusionPoints.Length; p++)
            {
                // Each point is turned by the ring's rotation and placed around the arc point; its
                // color replaces the initial fill with white scaled per point.
                r = node.rot * extrusionPoints[p];
                vertices[iV] = r + basePoint;
                colors[iV] = col * extrusionColorScalers[p];
                iV++;
            }
        }

        // Unused vertices collapse onto the last written one, so the triangles that reach them
        // have zero area and draw nothing; if no ring was written, vertex 0 is used.
        r = vertices[Mathf.Max(0, iV -1)];
        while (iV < vertices.Length)
        {
            vertices[iV] = r;
            iV++;
        }

        //set mesh attributes (needs attributes to be non-null)
        mesh.vertices = vertices;
        mesh.colors = colors;
        mesh.triangles = triangles;
        if (uvmode != UVMODE.NONE)
            mesh.uv = uvs;

        if (useNormals) mesh.RecalculateNormals();

        // Bounds must follow the moved vertices, otherwise culling would use the old extent.
        mesh.RecalculateBounds();
    }
}
