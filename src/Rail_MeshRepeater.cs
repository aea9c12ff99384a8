/*
 * Copies a prototype mesh end to end along the highway, bending each copy's vertices onto
 * positions and rotations interpolated between rings, and draws the copies near the playhead with
 * Graphics.DrawMesh every frame. GameplayStart starts the Init coroutine. Init waits for the
 * prototype's mesh, sizes the batches of copies, and lays them along the track in ring units
 * through Build. Build allocates each batch's mesh and topology. BuildExtrude writes the bent
 * vertices, either at once or, in live update mode, later from Update, which cycles a small pool
 * of meshes by batch index. Optional per-ring scalers and offsets reshape the cross-section and
 * can drop whole copies.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class Rail_MeshRepeater : MonoBehaviour
{
    //inspectable
    public Mesh mirrorMesh = null; //first link
	public bool useGuardrailHeights = false;

    public bool useNormals = false; //NOTE. NORMALS INCLUDE SCALE
    public GameObject proto; //second link
    public bool castShadows = false;
    /// <summary>
    /// Extra gap between copies in mesh z units; like the mesh depth it is divided by 3 to give
    /// rings, so spacing 3 adds one ring.
    /// </summary>
    public float spacing = 0.0f; //third link

    //updates
    public float updateIntervalSeconds = 5.0f;
    /// <summary>
    /// Overwritten in Init with the number of prototype copies per batch.
    /// </summary>
    public int ringSpan = 100;
    public int ringSpacing = 1;
    public int startRingOffset = -2;
    public int layer = 13; //these render over the player, so most of their visual impact will be proper alpha
    public bool receiveShadows = true;
    /// <summary>
    /// Window around the playhead in rings; Update draws the batches that overlap it, and live
    /// update mode sizes its mesh pool from its length.
    /// </summary>
    public float minRingsBehindRendered = 25f;
    public float minRingsAheadRendered = 500f;
    /// <summary>
    /// Init takes the smaller of these limits as copies per batch; 50000 vertices over a 240-vertex
    /// mesh allows 208 copies.
    /// </summary>
    public int maxVerticesPerBatch = 50000;
    public int maxMeshCopiesPerBatch = 999999;
    /// <summary>
    /// When true, batches are extruded only as they near the playhead and share a pool of meshes;
    /// when false, Init extrudes every batch into its own mesh.
    /// </summary>
    public bool liveUpdateMode = false;
    public enum ColorMode { highway, highwayinverted, none}
    public ColorMode colorMode = ColorMode.none;
    /// <summary>
    /// Above 0.99 the rings' own rotations are used, 0 drops the tilt component, and values in
    /// between scale it.
    /// </summary>
    public float trackTiltFactor = 1f;

    //per track scaling / offsetting
    bool allowScalingInterpolation = true;
    /// <summary>
    /// Needs one entry per highway ring, otherwise it broadcasts a skin error and keeps the
    /// previous scalers. Vertices are only scaled when some entry is neither zero nor one, but zero
    /// entries still drop copies in BuildExtrude either way.
    /// </summary>
    public void SetPerTrackNodeScalers(Vector3[] ba)
    {
        if(ba !=null && ba.Length == Highway.Instance.rings.Length)
        {
            allowScalingInterpolation = false;
            ringScalers = ba;
            for (int i = 0; i < ringScalers.Length; i++)
            {
                if (ringScalers[i] != Vector3.zero && ringScalers[i] != Vector3.one)
                {
                    allowScalingInterpolation = true;
                    return;
                }
            }
        }
        else
        {
            Messenger<string>.Broadcast("LuaSkinError", "MeshRepeater scaling array failed. bad length?", MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    /// <summary>
    /// Also one entry per ring, interpolated like the scalers.
    /// </summary>
    public void SetPerTrackNodeOffsets(Vector3[] ba)
    {
        if (ba != null && ba.Length == Highway.Instance.rings.Length)
        {
            ringOffsets = ba;
        }
        else
        {
            Messenger<string>.Broadcast("LuaSkinError", "MeshRepeater offset array failed. bad length?", MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    ////
    private Transform transform;
    private Renderer protoRenderer;
    /// <summary>
    /// Size of the live mesh pool; Update maps batch i to the mesh of batch i modulo this value.
    /// </summary>
    private int maxNumSimultaneouslyLiveRendered = 999999;

    private Vector3[] ringScalers;
    private Vector3[] ringOffsets;

    //internal mesh to render
    private Vector3[] vertices;
    private int[] triangles;
    private Color[] colors;
    private Vector2[] uvs;

    /// <summary>
    /// Track positions are in ring units, and built tells Update whether the mesh holds this
    /// batch's vertices. Because this is a struct, list entries are copied out, changed and written
    /// back.
    /// </summary>
    private struct MeshBatch
    {
        public Mesh mesh;
        public float startTrackPos;
        public float endTrackPos;
        public bool built;
    }

    //batch extrudes!!
    private List<MeshBatch> meshBatches;

    //rendering
    private float cumulativeRingPos;

    //other stuff
    private Vector3[] mirrorMeshVerts;

    private bool inited;
    bool hasHotLoaded;

    int indicesPerMeshInstance;
    int verticesPerMeshInstance;
    int verticesPerNode;
    /// <summary>
    /// Read from the transform in Init; only their x and y are baked into the copied vertices.
    /// </summary>
    Vector3 vOffset;
    Vector3 vScale;
    int[] baseMeshTriangles;
    /// <summary>
    /// Once set, this and every later BuildExtrude replace the mesh's triangles with the filtered
    /// list.
    /// </summary>
    bool hasIgnoredAnEntireMeshInstanceDueToZeroScaling;

    void Awake()
    {
        transform = gameObject.transform;
    }

    void OnEnable()
    {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
    }

    void OnDisable()
    {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        CancelInvoke();
    }

    void OnGameplayStart()
    {
        StartCoroutine(Init());
    }

    public void ReInit_HotLoadedAsset()
    {
        Debug.Log("forcing rail mesh hot reload!");
        // Passing true reruns Init even after initialisation and skips registering as a hot-load
        // client again.
        StartCoroutine(Init(true));
    }

    IEnumerator Init(bool forceReInit = false)
    {
        if(inited && !forceReInit)
        {
            yield break;
        }
        cumulativeRingPos = 0f;

        //reset object transform when using program created vertices
        vScale = transform.localScale;
        vOffset = transform.localPosition;
        transform.localPosition = new Vector3(0, 0, 0);
        transform.rotation = Quaternion.identity;
        transform.localScale = new Vector3(1, 1, 1);


        //build the materials list
        if (meshBatches != null)
        {
            // Pooled placeholder batches have a null mesh, hence the check.
            foreach (MeshBatch oldBatch in meshBatches)
            {
                if (oldBatch.mesh != null) Destroy(oldBatch.mesh);
            }
        }
        meshBatches = new List<MeshBatch>();

        protoRenderer = proto.GetComponent<Renderer>();
        layer = proto.layer;
        // Without a renderer on the prototype itself, the first child MeshRenderer supplies the
        // material, layer and shadow settings, overriding the inspector values.
        if(protoRenderer == null)
        {
            protoRenderer = proto.GetComponentInChildren<MeshRenderer>();
            layer = protoRenderer.gameObject.layer;
        }
        castShadows = protoRenderer.castShadows;
        receiveShadows = protoRenderer.receiveShadows;

        MeshFilter mf = proto.GetComponent<MeshFilter>();
        if (mf == null) mf = proto.GetComponentInChildren<MeshFilter>();
        if (!forceReInit)
        {
            Loader.instance.AddHotLoadClient_AlongsideMeshFilter(mf, this);
        }
        else
        {
            hasHotLoaded = true;
        }
        // The hot-loaded mesh may not be ready yet, so Init waits a frame at a time until it has
        // vertices.
        while(mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0)
        {
            yield return new WaitForEndOfFrame();
        }       

        //parse the mesh to the mirrorMesh
        mirrorMesh = mf.sharedMesh;

        ringSpan = Mathf.Min(maxMeshCopiesPerBatch, maxVerticesPerBatch / mirrorMesh.vertexCount);
        mirrorMesh.RecalculateBounds();

        //this ensures a catastrophic failure becomes a graceful one
        bool b = false;
        // Copies advance along the track by their maximum z, so with no positive z the batch loop
        // would not move forward. Init stops with inited left false, and Update then draws
        // nothing.
        if (mirrorMesh.bounds.max.z <= 0f)
        {
            string err = "error. RepeatedMeshRails need to have vertices in positive Z";
            Logger.LogError(err);
            Messenger<string>.Broadcast("LuaSkinError", err);
            b = true;
        }       
        if (b) yield break;

        //set up mesh batches
        TrackServer.Node[] nodes = Highway.Instance.rings;
        // Positions count in rings; max z 6, spacing 0 and 208 copies give (2 + 0) × 208 = 416
        // rings per batch.
        float totalTrackPos = nodes.Length;
        float minTotalTrackPos = minRingsBehindRendered + minRingsAheadRendered;
        float deltaTrackPosPerBatch = ((mirrorMesh.bounds.max.z / 3f) + (spacing / 3f)) * ringSpan;
        
        //if we are doing live mesh updates (meaning lots of generated geometry),
        //then we only want to calculatethe max number that are going to be simultaneously alive
        //so, count them as we iterate
        if (liveUpdateMode) maxNumSimultaneouslyLiveRendered = Mathf.CeilToInt(minTotalTrackPos / deltaTrackPosPerBatch) + 1;
        else maxNumSimultaneouslyLiveRendered = 999999;

        // The pool covers the draw window plus one batch: (25 + 500) / 416 rounds up to 2, so 3
        // meshes. Later batches get only track bounds and a null mesh, starting at count × batch
        // length, which matches how far Build advanced.
        while (cumulativeRingPos < nodes.Length - 3) //dunno if i want this -3 or not. its just kind of janky overlapping on menus
        {
            if (meshBatches.Count < maxNumSimultaneouslyLiveRendered)
            {
                MeshBatch mesh = Build();
                meshBatches.Add(mesh);
            }
            else
            {
                MeshBatch mb;
                mb.built = false;
                mb.mesh = null;
                mb.startTrackPos = deltaTrackPosPerBatch * meshBatches.Count;
                mb.endTrackPos = mb.startTrackPos + deltaTrackPosPerBatch;
                cumulativeRingPos = mb.endTrackPos;
                meshBatches.Add(mb);
            }
        }
        inited = true;
    }

    /// <summary>
    /// Allocates this batch's mesh and replaces the shared vertex, color and triangle buffers that
    /// BuildExtrude fills; every batch has the same size, so later extrusions can reuse them.
    /// </summary>
    MeshBatch Build()
    {
        Mesh mesh = new Mesh();
        MeshBatch mb = new MeshBatch();
        mb.built = false;
        mb.mesh = mesh;
        mb.startTrackPos = cumulativeRingPos;

        int numVertices = mirrorMesh.vertexCount * ringSpan;
        int numIndices = mirrorMesh.triangles.Length * ringSpan;

        //allocate memory based on members of the mesh
        //outputting to .mesh
        vertices = new Vector3[numVertices];
        colors = new Color[numVertices];
        triangles = new int[numIndices];

        //base indices before we create the mesh this way
        indicesPerMeshInstance = mirrorMesh.triangles.Length;
        verticesPerNode = mirrorMesh.vertexCount;
        verticesPerMeshInstance = verticesPerNode;

        //bake the fixed position offset and scaling for per-track-node scaling/positioning
        mirrorMeshVerts = (Vector3[])mirrorMesh.vertices.Clone();

        // x and y of every prototype vertex are scaled and offset once here, leaving z raw for
        // BuildExtrude to turn into a track position.
        for (int i = 0; i < verticesPerNode; i++)
        {
            mirrorMeshVerts[i].x *= vScale.x;
            mirrorMeshVerts[i].y *= vScale.y;
            mirrorMeshVerts[i].x += vOffset.x;
            mirrorMeshVerts[i].y += vOffset.y;
            //this part skips the z + zscale  -- we will use that in live mesh generation
        }
        baseMeshTriangles = mirrorMesh.triangles;

        //fill up trianlges upfront, they'll always be the same
        for (int r = 0; r < ringSpan; r++)
        {
            // Copy r's indices are the prototype's shifted by r × vertex count; index 5 of copy 2
            // with 100 vertices becomes 205.
            int baseIndexPosition = r * indicesPerMeshInstance;
            int baseVertexPosition = r * verticesPerNode;

            //basic extrude
            for (int v = 0; v < indicesPerMeshInstance; v++)
            {
                triangles[baseIndexPosition + v] = baseVertexPosition + mirrorMesh.triangles[v];
            }
        }

        // Every copy repeats the prototype's UVs unchanged.
        uvs = new Vector2[numVertices];
        for (int r = 0; r < ringSpan; r++)
        {
            int baseVertexPosition = r * verticesPerNode;
            for (int v = 0; v < verticesPerNode; v++)
            {
                uvs[baseVertexPosition + v] = mirrorMesh.uv[v];
            }
        }


        mesh.Clear();
        // Vertices are still all zero here; colors are only set when a color mode uses them.
        mesh.vertices = vertices;
        if (colorMode != ColorMode.none) mesh.colors = colors;
        mesh.triangles = triangles;
        mesh.uv = uvs;
        if(useNormals) mesh.RecalculateNormals();
        // In live mode the batch end comes from the mesh bounds instead of the per-copy maximum,
        // and BuildExtrude runs later from Update.
        if (!liveUpdateMode)
        {
            mb = BuildExtrude(mb);
        }
        else
        {
            //in live update mode only
            //simple earl trigonometry - instantaneous curves simplify this math, and it should be highly accurate
            cumulativeRingPos += (ringSpan) * ((mirrorMesh.bounds.max.z / 3f) + (spacing / 3f));
        }
        mb.endTrackPos = cumulativeRingPos;
        return mb;
    }

    MeshBatch BuildExtrude(MeshBatch meshb)
    {
        Mesh mesh = meshb.mesh;
        // Restarting from the batch's own start lets Update extrude any batch in any order, and
        // leaves cumulativeRingPos at this batch's end.
        cumulativeRingPos = meshb.startTrackPos;

        TrackServer.Node[] nodes = Highway.Instance.rings;
        int iV = 0;
        Quaternion r = Quaternion.identity;
        Vector3 riboffset = Vector3.zero;
        Color col = new Color(1, 1, 1);
        float rTemp = 0f;
        float rDelta = 0f;
        int iNode1 = 0;
        int iNode2 = 0;
        Vector3 baseOffsets = Vector3.zero;
        List<int> newTris = new List<int>();


        Vector3 currentVertex;
        for (int r_iter = 0; r_iter < ringSpan; r_iter++)
        {
            // zcap tracks the copy's deepest vertex so the next copy starts after it plus spacing;
            // rate is reset so the first vertex of each copy always does a fresh lookup.
            float zcap = -99999;
            double rate = -99.9;
            int numVerticesErected = 0;

            //worry about per-vertice parameters
            for (int v = 0; v < mirrorMesh.vertexCount; v++)
            {
                Vector3 p = mirrorMeshVerts[v];

                zcap = Mathf.Max(zcap, p.z);

                // z / 3 places the vertex between two rings: track position 12.4 uses rings 12 and
                // 13 with a blend of 0.4, both clamped to the track ends. Vertices whose positions
                // round to the same 0.01 ring reuse the previous lookup.
                float aheadness = cumulativeRingPos + (p.z / 3f);
                double betweenness = System.Math.Round(aheadness, 2);
                if (betweenness != rate)
                {
                    rTemp = Mathf.Floor(aheadness);
                    rDelta = aheadness - rTemp;
                    iNode1 = (int)rTemp;
                    iNode2 = iNode1 + 1;
                    iNode1 = Mathf.Min(nodes.Length - 1, Mathf.Max(0, iNode1));
                    iNode2 = Mathf.Min(nodes.Length - 1, Mathf.Max(0, iNode2));

                    Vector3 p1 = nodes[iNode1].pos;
                    Vector3 p2 = nodes[iNode2].pos;

                    baseOffsets = Vector3.Lerp(p1, p2, rDelta);

                    //nasty slow spin s
                    if (trackTiltFactor > 0.99f)
                    {
                        Quaternion r1 = nodes[iNode1].rot;
                        Quaternion r2 = nodes[iNode2].rot;
                        r = Quaternion.Lerp(r1, r2, rDelta);
                    }
                    
                    //nasty wild spin glitchs
                    else if (trackTiltFactor == 0f)
                    {
                        //forecasts no tilt
                        var x = nodes[iNode1].rotVector;
                        // rotVector.x becomes the Euler y angle and z stays the z angle, while y
                        // is dropped.
                        Quaternion x_quat = Quaternion.Euler(0, x.x, x.z);
                        var y = nodes[iNode2].rotVector;
                        Quaternion y_quat = Quaternion.Euler(0, y.x, y.z);
                        r = Quaternion.Lerp(x_quat, y_quat, rDelta);

                    }

                    //forecasts a blend
                    else
                    {
                        // rotVector.y is brought into (-180, 360), scaled and used as the Euler x
                        // angle; -200 becomes 160, and a factor of 0.5 gives 80.
                        var x = nodes[iNode1].rotVector;
                        x.y %= 360f;
                        if(x.y < -180f) x.y += 360f;
                        x.y *= trackTiltFactor;
                        Quaternion x_quat = Quaternion.Euler(x.y, x.x, x.z);
                        var y = nodes[iNode2].rotVector;
                        y.y %= 360f;
                        if (y.y < -180f) y.y += 360f;
                        y.y *= trackTiltFactor;
                        Quaternion y_quat = Quaternion.Euler(y.y, y.x, y.z);
                        r = Quaternion.Lerp(x_quat, y_quat, rDelta);

                    }

                    rate = betweenness;
                }


                // The cross-section offset uses only x and y, since z has already become the
                // position along the track.
                riboffset.z = 0f;
                riboffset.x = mirrorMeshVerts[v].x;
                riboffset.y = mirrorMeshVerts[v].y;
                
                //per track scaling - uses one layer of index magic
                if (ringScalers != null)
                {
                    Vector3 per_track_node_scaler = Vector3.Lerp(ringScalers[iNode1], ringScalers[iNode2], rDelta);

                    if(allowScalingInterpolation) riboffset = Vector3.Scale(riboffset, per_track_node_scaler);


                    // A vertex counts as erected when the interpolated scaler keeps x or y
                    // non-zero; a copy with none is left out of the triangles below.
                    if (per_track_node_scaler.x != 0f || per_track_node_scaler.y != 0f) numVerticesErected++;
                }
                else
                {
                    numVerticesErected++;
                }

                //per track offsetting
                if (ringOffsets != null)
                {
                    Vector3 per_track_node_appender = Vector3.Lerp(ringOffsets[iNode1], ringOffsets[iNode2], rDelta);

                    // Offsets are added before the rotation, so they move the vertex within the
                    // ring's turned frame.
                    riboffset += per_track_node_appender;
                }

                riboffset = r * riboffset;
                currentVertex = riboffset + baseOffsets;
                vertices[iV] = currentVertex;


                
                // Color comes from the lower ring without blending, and the inverted mode keeps
                // alpha.
                if (colorMode == ColorMode.highway)
                {
                    col = nodes[iNode1].color;
                }
                else if(colorMode == ColorMode.highwayinverted)
                {
                    Color c = nodes[iNode1].color;
                    col.a = c.a;
                    col.r = 1f - c.r;
                    col.g = 1f - c.g;
                    col.b = 1f - c.b;
                }
                else
                {
                    col = Color.white;
                }
                colors[iV] = col;
                iV++;
            }

            //adjust triangles based on # of zero scaled vertices
            if(ringScalers != null)
            {               
                // Triangles of the kept copies are collected in order; a fully zero-scaled copy is
                // left out and sets the flag.
                if(numVerticesErected > 0)
                {
                    int baseVertexPosition = r_iter * verticesPerMeshInstance;
                    for (int t = 0; t < baseMeshTriangles.Length; t++)
                    {
                        newTris.Add(baseVertexPosition + mirrorMesh.triangles[t]);
                    }
                }
                else
                {
                    hasIgnoredAnEntireMeshInstanceDueToZeroScaling = true;
                }
            }


            //update cumulative trackpos
            cumulativeRingPos += (zcap / 3f) + (spacing / 3f);
        }

        //make sure the unallocated vertices go where the last couple vertices went, or face the next vert at 0 distance if none created
        currentVertex = vertices[iV - 1];
        while (iV < vertices.Length)
        {
            vertices[iV] = currentVertex;
            iV++;
        }

        if(hasIgnoredAnEntireMeshInstanceDueToZeroScaling)
        mesh.triangles = newTris.ToArray();

        mesh.vertices = vertices;
        if (colorMode != ColorMode.none) mesh.colors = colors;
        mesh.uv = uvs;
        if(useNormals) mesh.RecalculateNormals();
        // Bounds are recalculated because Build left every vertex at zero and culling depends on
        // them.
        mesh.RecalculateBounds();
        meshb.built = true;
        return meshb;
    }

    void Update()
    {
        if (!inited) return;

        // Batches are in increasing track order, so the first one starting beyond the ahead window
        // ends the loop.
        float playheadPointInTrackPos = SongSync.Playhead.ringPos;
        for (int i = 0; i < meshBatches.Count; i++)
        {
            // Batches ending more than minRingsBehindRendered behind the playhead are skipped.
            if(meshBatches[i].endTrackPos > playheadPointInTrackPos - minRingsBehindRendered)
            {
                if (meshBatches[i].startTrackPos < playheadPointInTrackPos + minRingsAheadRendered)
                {
                    if (!meshBatches[i].built)
                    {
                        if (meshBatches[i].mesh == null)
                        {
                            //assemble from oldest mesh
                            MeshBatch mb = meshBatches[i];
                        // A placeholder borrows the mesh of the batch at its index modulo the pool
                        // size, so with 3 meshes batch 7 uses batch 1's mesh.
                        mb.mesh = meshBatches[i % maxNumSimultaneouslyLiveRendered].mesh;
                        meshBatches[i] = mb;
                        }

                        //other batches sharing this mesh will need rebuilding
                        for (int j = i % maxNumSimultaneouslyLiveRendered; j < meshBatches.Count; j += maxNumSimultaneouslyLiveRendered)
                        {
                            // Every other batch in the same pool slot loses its built flag, since
                            // the shared mesh is about to be overwritten.
                            if (j != i)
                            {
                                MeshBatch shared = meshBatches[j];
                                shared.built = false;
                                meshBatches[j] = shared;
                            }
                        }

                        // The extruded copy, with built set, is written back because list entries
                        // are struct copies. The draw after it uses an identity matrix, since the
                        // vertices are already placed along the track.
                        meshBatches[i] = BuildExtrude(meshBatches[i]);
                    }

                    //build batch about the mesh

                    //apply render a batch basically

                    Graphics.DrawMesh(meshBatches[i].mesh, Matrix4x4.identity, protoRenderer.sharedMaterial,
                    layer, null, 0, null,
                    castShadows, receiveShadows);
                }
                else
                {
                    break;
                }
            }
        }
    }


}
