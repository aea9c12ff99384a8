/*
 * Builds one Unity mesh that holds a fixed number of separate eight-corner boxes, then rewrites
 * their positions and colors every time a caller refills it. Init sizes every array for maxCount
 * boxes, writes the per-box UVs and the 36 triangle indices once, and gives the mesh to the
 * MeshFilter on the same GameObject. Callers then call AddOne once per box, which fills the next
 * eight vertex slots, and finish with Bake, which collapses unused slots, uploads positions and
 * colors, and rewinds the slot counter for the next batch. Init must run first, because AddOne and
 * Bake write into arrays that it creates.
 */
using UnityEngine;

public class CubeCache : MonoBehaviour {

    public bool centered = false;
    public bool usingNormals = true;
    public bool usingColors = true;
    public float frontScale = 1f;
    /// <summary>
    /// When set, AddOne replaces the y of the four top corners with its topHeight argument after
    /// scaling, so the tops sit at that local height whatever scale.y is.
    /// </summary>
    public bool forcedTopHeight = true;

    private int numCubes;
    private Mesh mesh;
    private int numVertices;
    private Vector3[] vertices;
    private int numIndices;
    private int[] triangles;
    private Vector2[] uvs;
    private Color[] colors;
    
    /// <summary>
    /// Template of eight corners: indices 0-3 form the top face and 4-7 the bottom face, with even
    /// indices on -x and odd indices on +x; the index pattern in Init and the color split in AddOne
    /// depend on this layout.
    /// </summary>
    private Vector3[] cubeVerts;
    
    /// <summary>
    /// Next free box slot; AddOne advances it and Bake sets it back to zero.
    /// </summary>
    private int numCubesAdded;
    
    public Mesh GetMesh()
    {
        return mesh;
    }
    
    public void Init(int maxCount)
    {
        numCubes = maxCount;

        mesh = new Mesh();
        // Requires a MeshFilter on the same GameObject; the mesh is shared, so later uploads to it
        // show up there without being assigned again.
        GetComponent<MeshFilter>().sharedMesh = mesh;

        cubeVerts = new Vector3[8];
        // Centered boxes span -0.5 to 0.5 on every axis around the origin.
        if (centered)
        {
            cubeVerts[0] = new Vector3(-0.5f, 0.5f, 0.5f);
            cubeVerts[1] = new Vector3(0.5f, 0.5f, 0.5f);
            cubeVerts[2] = new Vector3(-0.5f, 0.5f, -0.5f);
            cubeVerts[3] = new Vector3(0.5f, 0.5f, -0.5f);
            cubeVerts[4] = new Vector3(-0.5f, -0.5f, 0.5f);
            cubeVerts[5] = new Vector3(0.5f, -0.5f, 0.5f);
            cubeVerts[6] = new Vector3(-0.5f, -0.5f, -0.5f);
            cubeVerts[7] = new Vector3(0.5f, -0.5f, -0.5f);
        }
        else
        {
            // Otherwise the top is at y=0, the bottom at y=-1 and z runs from 0 to 1, and only the
            // z=1 end is widened by frontScale; for example, frontScale 2 makes that end span x
            // -1..1 while the z=0 end stays at -0.5..0.5.
            cubeVerts[0] = new Vector3(frontScale * -0.5f, 0, 1);
            cubeVerts[1] = new Vector3(frontScale * 0.5f, 0, 1);
            cubeVerts[2] = new Vector3(-0.5f, 0, 0);
            cubeVerts[3] = new Vector3(0.5f, 0, 0);
            cubeVerts[4] = new Vector3(frontScale * -0.5f, -1, 1);
            cubeVerts[5] = new Vector3(frontScale * 0.5f, -1, 1);
            cubeVerts[6] = new Vector3(-0.5f, -1, 0);
            cubeVerts[7] = new Vector3(0.5f, -1, 0);
        }



        // Boxes share no vertices, so maxCount 10000 gives 80000 vertices and 360000 indices.
        numVertices = numCubes * 8;
        vertices = new Vector3[numVertices];

        if (usingColors)
        {
            colors = new Color[numVertices];
            for (int i = 0; i < numVertices; i++)
            {
                colors[i] = Color.white;
                vertices[i] = new Vector3(1, 3.4f, 6.8f);
            }
        }

        uvs = new Vector2[numVertices];
        int count = 0;
        for (int i = 0; i < numCubes; i++)
        {
            // The four top corners and the four bottom corners get the same unit-square pattern,
            // and side faces reuse whatever UVs their corners already carry.
            uvs[count++] = new Vector2(0, 1);
            uvs[count++] = new Vector2(1, 1);
            uvs[count++] = new Vector2(0, 0);
            uvs[count++] = new Vector2(1, 0);
            uvs[count++] = new Vector2(0, 1);
            uvs[count++] = new Vector2(1, 1);
            uvs[count++] = new Vector2(0, 0);
            uvs[count++] = new Vector2(1, 0);
        }
        
        // Six faces of two triangles with three indices each give 36 indices per box.
        numIndices = numCubes * 36;
        
        triangles = new int[numIndices];
        
        for (int i = 0; i < numCubes; i++)
        {
            // For example, box 2 fills indices 72..107, and those indices refer to vertices
            // 16..23.
            int TIndex = i * 36;
            int VIndex = i * 8;
        
            // top
            AddQuadIndices(VIndex, VIndex + 1, VIndex + 2, VIndex + 3, TIndex);
        
            // bottom
            AddQuadIndices(VIndex + 1, VIndex + 0, VIndex + 5, VIndex + 4, TIndex + 6);
        
            // right
            AddQuadIndices(VIndex + 3, VIndex + 1, VIndex + 7, VIndex + 5, TIndex + 12);
        
            // left
            AddQuadIndices(VIndex + 2, VIndex + 3, VIndex + 6, VIndex + 7, TIndex + 18);
        
            // front
            AddQuadIndices(VIndex + 0, VIndex + 2, VIndex + 4, VIndex + 6, TIndex + 24);
        
            // back
            AddQuadIndices(VIndex + 5, VIndex + 4, VIndex + 7, VIndex + 6, TIndex + 30);
        }

        // Triangles are assigned after vertices because Unity checks every index against the
        // vertex count that is already present.
        mesh.vertices = vertices;
        mesh.uv = uvs;
        if (usingColors)
            mesh.colors = colors;
        mesh.triangles = triangles;
        
        if (usingNormals)
            mesh.RecalculateNormals();
    }
    
    /// <summary>
    /// Writes the triangles (index0, index1, index2) and (index1, index3, index2) into six
    /// consecutive slots starting at offset, which covers the quad whose corners are given as two
    /// pairs across.
    /// </summary>
    void AddQuadIndices(int index0, int index1, int index2, int index3, int offset)
    {
        triangles[offset] = index0;
        triangles[offset + 1] = index1;
        triangles[offset + 2] = index2;
        triangles[offset + 3] = index1;
        triangles[offset + 4] = index3;
        triangles[offset + 5] = index2;
    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, float topHeight, Color topColor, Color bottomColor)
    {
        // Once the capacity is reached, further calls are dropped until Bake rewinds the counter.
        if (numCubesAdded >= numCubes)
            return;

        for (int i = 0; i < 8; i++)
        {
            Vector3 P = cubeVerts[i];
            // Scale, then rotate, then translate, so scale works along the box's own axes.
            P.Scale(scale);
            if (forcedTopHeight && i < 4)
                P.y = topHeight;
            
            vertices[numCubesAdded * 8 + i] = pos + (rot * P);
        }
        
        if (usingColors)
        {
            for (int i = 0; i < 4; i++)
            {
                // The top corners get topColor and the bottom corners get bottomColor, so the side
                // faces blend vertically between the two.
                colors[numCubesAdded * 8 + i] = topColor;
                colors[numCubesAdded * 8 + i + 4] = bottomColor;
            }
        }

        numCubesAdded++;
    }
    
    public void Bake()
    {
        // Slots that were not filled in this batch collapse to the origin and draw nothing; for
        // example, 3000 boxes added to a capacity of 5200 zeroes the last 2200.
        while (numCubesAdded < numCubes)
        {
            for (int i = 0; i < 8; i++)
            {
                vertices[numCubesAdded * 8 + i] = Vector3.zero;
            }
            numCubesAdded++;
        }

        // UVs and triangles do not change after Init, so only positions and colors are uploaded
        // again.
        mesh.vertices = vertices;
        if (usingColors)
            mesh.colors = colors;

        if (usingNormals)
            mesh.RecalculateNormals();

        // Bounds are recalculated because the boxes move from batch to batch, and stale bounds
        // would let the renderer cull the mesh by mistake.
        mesh.RecalculateBounds();

        numCubesAdded = 0;   
    }
}
