/*
 * Builds a fixed-capacity mesh of separate boxes the same way CubeCache does, with a template
 * whose top is at y=0 and bottom at y=-1 and which is centered on x and z. It adds a second UV
 * channel that gives each box its own texel address in a grid 32 columns wide. Init builds all
 * arrays and indices once and uploads them; each AddOne places the next box's eight corners and
 * colors; Bake blanks unused slots, uploads positions and colors, and rewinds. There is no
 * top-height override here, so scale.y alone sets how far each box reaches below pos.
 */
using UnityEngine;

public class CubeCacheWaterSurface : MonoBehaviour {

    public bool usingNormals = true;
    public bool usingColors = true;
    
    private int numCubes;
    private Mesh mesh;
    private int numVertices;
    private Vector3[] vertices;
    private int numIndices;
    private int[] triangles;
    private Vector2[] uvs;
    /// <summary>
    /// Per-box grid coordinate, the same for all eight corners of a box; it is uploaded as uv2.
    /// </summary>
    private Vector2[] uv1s;
    private Color[] colors;
    
    private Vector3[] cubeVerts;
    
    private int numCubesAdded;

    public Mesh GetMesh()
    {
        return mesh;
    }
    
    public void Init(int maxCount)
    {
        numCubes = maxCount;
        
        mesh = new Mesh();
        GetComponent<MeshFilter>().mesh = mesh;


        cubeVerts = new Vector3[8];
        {
            cubeVerts[0] = new Vector3(-0.5f, 0, 0.5f);
            cubeVerts[1] = new Vector3(0.5f, 0, 0.5f);
            cubeVerts[2] = new Vector3(-0.5f, 0, -0.5f);
            cubeVerts[3] = new Vector3(0.5f, 0, -0.5f);
            cubeVerts[4] = new Vector3(-0.5f, -1, 0.5f);
            cubeVerts[5] = new Vector3(0.5f, -1, 0.5f);
            cubeVerts[6] = new Vector3(-0.5f, -1, -0.5f);
            cubeVerts[7] = new Vector3(0.5f, -1, -0.5f);
        }
        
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
        uv1s = new Vector2[numVertices];
        int count = 0;
        int count2 = 0;
        int x = 0;
        int y = 0;
        // Half a texel on each axis of a 32x256 grid, so that each coordinate lands on a texel
        // center; box 0 gets (0.5/32, 0.5/256).
        Vector2 halfOffset = new Vector2(0.5f / 32f, 0.5f / 256f);
        for (int i = 0; i < numCubes; i++)
        {
            // Box i uses column i % 32 and row i / 32; for example, box 33 gets (1.5/32, 1.5/256).
            Vector2 uv1 = new Vector2(x / 32.0f, y / 256.0f);
                  uv1 += halfOffset;

            // Moves to the next row after 32 columns; 256 rows cover 8192 boxes, and beyond that v
            // goes above 1.
            if (++x >= 32)
            {
                y++;
                x = 0;
            }
            // Every top corner gets v=252/256 and every bottom corner gets v=4/256, both at u=0.5,
            // four texels in from the edges of a texture 256 texels high.
            Vector2 uvTop = new Vector2(0.5f, (256f - 4) / 256f);
            Vector2 uvBottom = new Vector2(0.5f, 4f / 256f);
            for (int j = 0; j < 4; j++)
            {
                uvs[count2++] = uvTop;
            }
            for (int j = 0; j < 4; j++)
            {
                uvs[count2++] = uvBottom;
            }
            for (int j = 0; j < 8; j++)
            {
                uv1s[count++] = uv1;
            }
        }
        
        numIndices = numCubes * 36;
        
        triangles = new int[numIndices];

        for (int i = 0; i < numCubes; i++)
        {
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

        // Clears any earlier data before new arrays of a different size are assigned.
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.uv2 = uv1s;
        if (usingColors)
            mesh.colors = colors;
        // Triangles come after vertices so that Unity checks the indices against the new vertex
        // count.
        mesh.triangles = triangles;
        
        if (usingNormals)
            mesh.RecalculateNormals();
    }
    
    void AddQuadIndices(int index0, int index1, int index2, int index3, int offset)
    {
        triangles[offset] = index0;
        triangles[offset + 1] = index1;
        triangles[offset + 2] = index2;
        triangles[offset + 3] = index1;
        triangles[offset + 4] = index3;
        triangles[offset + 5] = index2;
    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, Color topColor, Color bottomColor)
    {
        // Boxes beyond the capacity are ignored until Bake rewinds.
        if (numCubesAdded >= numCubes)
            return;
        
        for (int i = 0; i < 8; i++)
        {
            Vector3 P = cubeVerts[i];
            P.Scale(scale);
            
            vertices[numCubesAdded * 8 + i] = pos + (rot * P);
        }
        
        if (usingColors)
        {
            for (int i = 0; i < 4; i++)
            {
                colors[numCubesAdded * 8 + i] = topColor;
                colors[numCubesAdded * 8 + i + 4] = bottomColor;
            }
        }
    
        numCubesAdded++;
    }
    
    public void Bake()
    {
        // Unfilled slots collapse to the origin so that they draw nothing this batch.
        while (numCubesAdded < numCubes)
        {
            for (int i = 0; i < 8; i++)
            {
                vertices[numCubesAdded * 8 + i] = Vector3.zero;
            }
            numCubesAdded++;
        }

        // UVs, uv2 and triangles stay as uploaded by Init, so only positions and colors are sent.
        mesh.vertices = vertices;
        if (usingColors)
            mesh.colors = colors;

        if (usingNormals)
            mesh.RecalculateNormals();

        mesh.RecalculateBounds();

        numCubesAdded = 0;   
    }
}
