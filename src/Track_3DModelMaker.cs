/*
 * Builds a solid track model from the highway's ring nodes and exports it as an OBJ file, and
 * stays active only until gameplay starts. OnEnable and OnDisable pair the Messenger subscription
 * to "GameplayStart", and the handler deactivates the GameObject, which in turn removes the
 * subscription. Each build method thins the rings and sweeps a four-corner cross-section along
 * them into vertex and triangle arrays. It then assigns the mesh to this GameObject's MeshFilter
 * and passes that filter to ObjExporter.MeshToFile. The two methods differ in thinning rate, width
 * and scale, and in whether a base fan is added under the track.
 */
using UnityEngine;

public class Track_3DModelMaker : MonoBehaviour
{
	private void OnEnable()
	{
        Messenger.AddListener("GameplayStart", OnGameplayStart);
	}

    private void OnDisable()
    {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
    }

    /// <summary>
    /// Deactivating the GameObject makes Unity call OnDisable, so the listener is removed as part
    /// of this call.
    /// </summary>
    private void OnGameplayStart()
    {
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Keeps every tenth ring, so 1000 rings give 100 cross-sections and 400 vertices. Each section
    /// has a 400-unit top edge rotated and placed by its ring, plus two bottom corners dropped to
    /// the lowest ring height. Consecutive sections are joined by four quads, and both ends are
    /// capped. Needs a MeshFilter on this GameObject.
    /// </summary>
    private void BuildModelFlat()
    {
        TrackServer.Node[] rings = Highway.Instance.rings;
        // Indices 0, 10, 20 and so on are kept; the last ring is kept only when its index is a
        // multiple of ten.
        var rings2 = new System.Collections.Generic.List<TrackServer.Node>();
        for (int i = 0; i < rings.Length; i++)
        {
            if (i % 10 == 0)
            {
                rings2.Add(rings[i]);
            }
        }
        rings = rings2.ToArray();
        // minValue.y, the lowest kept ring height, becomes floorY, so every bottom corner sits on
        // one flat level.
        Vector3 minValue = new Vector3(99999f, 99999f, 99999f);
        Vector3 maxValue = new Vector3(-99999f, -99999f, -99999f);
        for (int r = 0; r < rings.Length; r++)
        {
            minValue.x = Mathf.Min(minValue.x, rings[r].pos.x);
            minValue.y = Mathf.Min(minValue.y, rings[r].pos.y);
            minValue.z = Mathf.Min(minValue.z, rings[r].pos.z);
            maxValue.x = Mathf.Max(maxValue.x, rings[r].pos.x);
            maxValue.y = Mathf.Max(maxValue.y, rings[r].pos.y);
            maxValue.z = Mathf.Max(maxValue.z, rings[r].pos.z);
        }

        float floorY = minValue.y;

        Mesh mesh = new Mesh();
        mesh.Clear();

        int step = 1;
        int ringCount = rings.Length / step;

        // Corners in order top-left, top-right, bottom-right, bottom-left. Only the first two are
        // read; the bottom corners reuse the rotated top corners with their y replaced.
        Vector3[] template = new Vector3[]
        {
            new Vector3(-200f,0f,0f),
            new Vector3(200f,0f,0f),
            new Vector3(200f,-1f,0f),
            new Vector3(-200f,-1f,0f),
        };

        // Four vertices per kept ring; above 63500 the method logs an error and builds nothing.
        int numVertices = template.Length * ringCount;
        if (numVertices > 63500)
        {
            Logger.LogError("Couldn't save track, too many vertices");
            return;
        }

        bool capped = true;
        // Six indices per quad and four quads per segment once the closing quad is counted, so 100
        // rings give 99 × 4 × 6 = 2376 indices; the extra 12 hold the two end caps. A single kept
        // ring leaves only the caps.
        int numTris = ((ringCount - 1) * (template.Length - (capped ? 0 : 1)) * 6);
        Vector3[] vertices = new Vector3[numVertices];
        int[] tris = new int[numTris + 12];

        int triIndex = 0;
        int templateLength = template.Length;
        int lastTemplateIndex = templateLength - 1;
        int nextRingLastIndex = templateLength + templateLength - 1;
        int ringStep = 1;

        // Front cap from the first ring's vertices 0..3 as triangles (0,1,2) and (0,2,3).
        tris[triIndex++] = 0;
        tris[triIndex++] = 1;
        tris[triIndex++] = 2;
        tris[triIndex++] = 0;
        tris[triIndex++] = 2;
        tris[triIndex++] = 3;

        // Back cap from the last ring's four vertices with the winding reversed, so it faces away
        // from the front cap.
        tris[triIndex++] = numVertices - 3;
        tris[triIndex++] = numVertices - 4;
        tris[triIndex++] = numVertices - 2;
        tris[triIndex++] = numVertices - 2;
        tris[triIndex++] = numVertices - 4;
        tris[triIndex++] = numVertices - 1;

        // Ring k owns vertices 4k..4k+3. Corner t is joined to corner t+1 and to the matching two
        // corners on ring k+1; for k = 0 and t = 0 this gives (0,4,5) and (0,5,1), the top edge. t
        // = 1 and t = 2 cover the right side and the bottom.
        for (int thisTemplate = 0; thisTemplate < ringCount - 1; thisTemplate += ringStep)
        {
            int ringStart = templateLength * thisTemplate;
            for (int t = 0; t < lastTemplateIndex; t++)
            {
                tris[triIndex++] = t + ringStart;
                tris[triIndex++] = t + ringStart + templateLength;
                tris[triIndex++] = t + ringStart + templateLength + 1;
                tris[triIndex++] = t + ringStart;
                tris[triIndex++] = t + ringStart + templateLength + 1;
                tris[triIndex++] = t + ringStart + 1;
            }
            
            // Closes the loop between corner 3 and corner 0, the left side: for k = 0 the
            // triangles are (3,7,4) and (3,4,0).
            if (capped)
            {
                tris[triIndex++] = ringStart + lastTemplateIndex;
                tris[triIndex++] = ringStart + nextRingLastIndex;
                tris[triIndex++] = ringStart + templateLength;
                tris[triIndex++] = ringStart + lastTemplateIndex;
                tris[triIndex++] = ringStart + templateLength;
                tris[triIndex++] = ringStart;
            }
        }

        int index = 0;
        int startRing = 0;
        int endRing = rings.Length;
        // Scaling comes after rotation and placement, so it shrinks positions too. baseDepth is
        // then subtracted in scaled units, putting the bottom 2.5 below floorY × 0.0025.
        Vector3 scale = new Vector3(0.0025f, 0.0025f, 0.0025f);
        float baseDepth = 2.5f;
        Vector3 vertex = Vector3.zero;

        for (int i = startRing; i < endRing; i += step)
        {
            TrackServer.Node node = rings[i];
            var vec = rings[i].pos;
            var left = Vector3.zero;
            var right = Vector3.zero;
            var mid = Vector3.zero;
            // Cases 0 and 1 compute and keep left and right, which cases 2 and 3 read, so the
            // corners must be produced in order 0 to 3.
            for (int j = 0; j < template.Length; j++)
            {
                {
                    switch (j)
                    {
                        case 0:
                            left = template[j];
                            left = (node.rot * (left));
                            left = left + vec;
                            vertex = left;
                            break;
                        case 1:
                            right = template[j];
                            right = (node.rot * (right));
                            right = right + vec;

                            vertex = right;
                            break;
                        case 2:
                            vertex = right;
                            vertex.y = floorY;
                            break;
                        case 3:
                            vertex = left;
                            vertex.y = floorY;
                            break;
                    }
                }

                vertex.Scale(scale);
                // Only the two bottom corners, j = 2 and 3, are lowered.
                if(j>1) vertex.y -= baseDepth;
                if(j==3) mid = vertex;
                // index advances by four per ring and the array holds exactly four per kept ring,
                // so every slot gets filled.
                if (index < vertices.Length)
                    vertices[index] = vertex;
                index++;
            }
            mid.y += baseDepth;
        }

        // Vertices are set before triangles so every index refers to an existing vertex; bounds
        // and normals are then computed from the final data.
        mesh.vertices = vertices;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();

        // GetComponent returns null when no MeshFilter is attached, and the next line would then
        // throw.
        MeshFilter meshFilter = this.gameObject.GetComponent<MeshFilter>();
        meshFilter.mesh = mesh;

        ObjExporter.MeshToFile(meshFilter, "trackModel3D.obj");
    }


    /// <summary>
    /// Same sweep as BuildModelFlat, but it keeps every fiftieth ring, uses a 200-unit top and
    /// scales by 0.01. It also adds a base: one centre vertex per ring plus two extra points,
    /// fanned into triangles under the track. With 100 kept rings there are 400 ring vertices, then
    /// centres at 400..499, extra3 at 500 and extra1 at 501.
    /// </summary>
    private void BuildModelWithBase()
    {
        TrackServer.Node[] rings = Highway.Instance.rings;
        var rings2 = new System.Collections.Generic.List<TrackServer.Node>();
        for (int i = 0; i < rings.Length; i++)
        {
            if (i % 50 == 0)
            {
                rings2.Add(rings[i]);
            }
        }
        rings = rings2.ToArray();
        Vector3 minValue = new Vector3(99999f, 99999f, 99999f);
        Vector3 maxValue = new Vector3(-99999f, -99999f, -99999f);
        for (int r = 0; r < rings.Length; r++)
        {
            minValue.x = Mathf.Min(minValue.x, rings[r].pos.x);
            minValue.y = Mathf.Min(minValue.y, rings[r].pos.y);
            minValue.z = Mathf.Min(minValue.z, rings[r].pos.z);
            maxValue.x = Mathf.Max(maxValue.x, rings[r].pos.x);
            maxValue.y = Mathf.Max(maxValue.y, rings[r].pos.y);
            maxValue.z = Mathf.Max(maxValue.z, rings[r].pos.z);
        }

        float floorY = minValue.y;

        Mesh mesh = new Mesh();
        mesh.Clear();

        int step = 1;
        int ringCount = rings.Length / step;

        Vector3[] template = new Vector3[]
        {
            new Vector3(-100f,0f,0f),
            new Vector3(100f,0f,0f),
            new Vector3(100f,-1f,0f),
            new Vector3(-100f,-1f,0f),
        };

        // Vertex layout is ring corners first, then one centre per ring, then the two extra
        // points; all index arithmetic below depends on this order.
        int numCompleteRingVertices = template.Length * ringCount;
        int numVertices = numCompleteRingVertices;
        int centerVertCount = ringCount;
        int centerVertCount_Caps = 2;
        centerVertCount += centerVertCount_Caps;
        numVertices += centerVertCount;
        if (numVertices > 63500)
        {
            Logger.LogError("Couldn't save track, too many vertices");
            return;
        }

        bool capped = true;
        int numTris = ((ringCount - 1) * (template.Length - (capped ? 0 : 1)) * 6);
        Vector3[] vertices = new Vector3[numVertices];
        // Ring quads, 12 for the end caps, three indices per ring pair for each of the two fans,
        // and 12 for the four closing triangles; 100 rings give 2376 + 12 + 594 + 12 = 2994,
        // exactly what the loops write.
        int[] tris = new int[numTris + 12 + ((ringCount-1)*2 * 3) + (3*4)];

        int triIndex = 0;
        int templateLength = template.Length;
        int lastTemplateIndex = templateLength - 1;
        int nextRingLastIndex = templateLength + templateLength - 1;
        int ringStep = 1;

        tris[triIndex++] = 0;
        tris[triIndex++] = 1;
        tris[triIndex++] = 2;
        tris[triIndex++] = 0;
        tris[triIndex++] = 2;
        tris[triIndex++] = 3;

        // The back cap skips the trailing centre and extra vertices so it uses the last ring's
        // corners; with 502 vertices and 102 of those, that is 396..399.
        tris[triIndex++] = numVertices - centerVertCount - 3;
        tris[triIndex++] = numVertices - centerVertCount - 4;
        tris[triIndex++] = numVertices - centerVertCount - 2;
        tris[triIndex++] = numVertices - centerVertCount - 2;
        tris[triIndex++] = numVertices - centerVertCount - 4;
        tris[triIndex++] = numVertices - centerVertCount - 1;

        triIndex = 12;
        for (int thisTemplate = 0; thisTemplate < ringCount - 1; thisTemplate += ringStep)
        {
            int ringStart = templateLength * thisTemplate;
            for (int t = 0; t < lastTemplateIndex; t++)
            {
                tris[triIndex++] = t + ringStart;
                tris[triIndex++] = t + ringStart + templateLength;
                tris[triIndex++] = t + ringStart + templateLength + 1;
                tris[triIndex++] = t + ringStart;
                tris[triIndex++] = t + ringStart + templateLength + 1;
                tris[triIndex++] = t + ringStart + 1;
            }
            
            if (capped)
            {
                tris[triIndex++] = ringStart + lastTemplateIndex;
                tris[triIndex++] = ringStart + nextRingLastIndex;
                tris[triIndex++] = ringStart + templateLength;
                tris[triIndex++] = ringStart + lastTemplateIndex;
                tris[triIndex++] = ringStart + templateLength;
                tris[triIndex++] = ringStart;
            }
        }

        int extra1 = numVertices - 1;
        int extra3 = numVertices - 2;
        // centerVerts is the index of the last ring's bottom-left corner, not of a centre vertex.
        int centerVerts = numCompleteRingVertices - 1;

        // Fan along the centre vertices: each consecutive pair forms a triangle with extra1, the
        // raised midpoint.
        for (int thisTemplate = 0; thisTemplate < ringCount - 1; thisTemplate += ringStep)
        {
            int ringStartIndex = numCompleteRingVertices + thisTemplate;
            tris[triIndex++] = ringStartIndex + 1;
            tris[triIndex++] = ringStartIndex;
            tris[triIndex++] = extra1;
        }

        // Fan along each ring's bottom-left corner at offset 3: consecutive pairs form triangles
        // with extra3, the low midpoint.
        for (int thisTemplate = 0; thisTemplate < ringCount - 1; thisTemplate += ringStep)
        {
            int ringStartIndex = templateLength * thisTemplate;
            tris[triIndex++] = ringStartIndex + 3;
            tris[triIndex++] = ringStartIndex + 3 + templateLength;
            tris[triIndex++] = extra3;
        }
        {//first cap
            tris[triIndex++] = numCompleteRingVertices;
            tris[triIndex++] = 3;
            tris[triIndex++] = extra1;
            tris[triIndex++] = extra1;
            tris[triIndex++] = 3;
            tris[triIndex++] = extra3;

            tris[triIndex++] = extra1;
            tris[triIndex++] = extra3;
            tris[triIndex++] = numCompleteRingVertices + ringCount - 1;
            tris[triIndex++] = numCompleteRingVertices + ringCount - 1;
            tris[triIndex++] = extra3;
            tris[triIndex++] = centerVerts;
        }
        int index = 0;
        int startRing = 0;
        int endRing = rings.Length;
        Vector3 scale = new Vector3(0.01f, 0.01f, 0.01f);
        float baseDepth = 2.5f;
        // Centre vertices are written from here, one per ring in ring order.
        int centerIndex = numCompleteRingVertices;
        Vector3 vertex = Vector3.zero;

        for (int i = startRing; i < endRing; i += step)
        {
            TrackServer.Node node = rings[i];
            var vec = rings[i].pos;
            var left = Vector3.zero;
            var right = Vector3.zero;
            var mid = Vector3.zero;
            for (int j = 0; j < template.Length; j++)
            {
                {
                    switch (j)
                    {
                        case 0:
                            left = template[j];
                            left = (node.rot * (left));
                            left = left + vec;
                            vertex = left;
                            break;
                        case 1:
                            right = template[j];
                            right = (node.rot * (right));
                            right = right + vec;

                            vertex = right;
                            break;
                        case 2:
                            vertex = right;
                            vertex.y = floorY;
                            break;
                        case 3:
                            vertex = left;
                            vertex.y = floorY;
                            break;
                    }
                }

                vertex.Scale(scale);
                if(j>1) vertex.y -= baseDepth;
                if(j==3) mid = vertex;
                if (index < vertices.Length)
                    vertices[index] = vertex;
                index++;
            }
            // mid is the scaled bottom-left corner; adding baseDepth back puts it at floorY ×
            // 0.01, above the lowered bottom.
            mid.y += baseDepth;
            vertices[centerIndex++] = mid;
        }
        // Must run after the loop, which fills vertices[2] and vertices[centerVerts]. center is
        // the midpoint between the first ring's bottom-right corner and the last ring's
        // bottom-left corner; extra1 is that point raised by baseDepth.
        Vector3 calc1 = vertices[2];
        Vector3 calc2 = vertices[centerVerts];
        Vector3 center = calc1 + 0.5f * (calc2 - calc1);
        vertices[extra3] = center;
        Vector3 centerHigh = center + new Vector3(0, baseDepth, 0);
        vertices[extra1] = centerHigh;

        mesh.vertices = vertices;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();

        MeshFilter meshFilter = this.gameObject.GetComponent<MeshFilter>();
        meshFilter.mesh = mesh;

        ObjExporter.MeshToFile(meshFilter, "trackModel3D.obj");
    }
}
