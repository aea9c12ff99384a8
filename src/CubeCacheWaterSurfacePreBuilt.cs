/*
 * Builds a box mesh like the other caches, but attaches it to nothing; callers take it through
 * GetMesh. Init takes the color and normal flags and the height of the position grid, fills the
 * arrays and indices, and uploads nothing. Bake uploads everything, triangles and UVs included, on
 * every call. For each box, AddOneUVs_CallBeforeAddOne can replace its UVs before AddOne fills its
 * corners and advances the slot. GetVertices and GetColors hand out the live arrays, and FakeBake
 * rewinds without uploading.
 */
using UnityEngine;

public class CubeCacheWaterSurfacePreBuilt : MonoBehaviour {

    public bool usingNormals = false;
    public bool usingColors = true;
    
    private int numCubes;
    private Mesh mymesh;
    private int numVertices;
    private Vector3[] vertices;
    private int numIndices;
    private int[] triangles;
    private Vector2[] uvs;
    private Vector2[] uv1s;
    private Color[] colors;
    private Vector3[] normals;
    
    private Vector3[] cubeVerts;
    
    private int numCubesAdded;
    
    /// <summary>
    /// Set as soon as any AddOne receives a normal and never cleared, so from then on Bake uploads
    /// the normals array instead of recalculating, even for boxes added without one.
    /// </summary>
    private bool manuallySetNormals = false;
    
    public Mesh GetMesh()
    {
        return mymesh;
    }
    
    public void Init(int maxCount, bool isColors, bool isNormals, float posTexHeight)
    {
        // Init's arguments override whatever values the inspector set.
        usingNormals = isNormals;
        usingColors = isColors;
        
        numCubes = maxCount;
        
        mymesh = new Mesh();
        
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
        // The normals array exists only when isNormals is true.
        if (usingNormals)
        {
            normals = new Vector3[numVertices];
        }
        
        uvs = new Vector2[numVertices];
        uv1s = new Vector2[numVertices];
        int count = 0;
        int count2 = 0;
        int x = 0;
        int y = 0;
        // The horizontal offset is half a texel of 32 columns; the vertical one is half a row of
        // posTexHeight rows, for example 1/256 when posTexHeight is 128.
        Vector2 halfOffset = new Vector2(0.5f / 32f, 1f / (posTexHeight * 2f));
        for (int i = 0; i < numCubes; i++)
        {
            // Box i uses column i % 32 and row i / 32, and each row is 1/posTexHeight tall.
            Vector2 uv1 = new Vector2(x / 32.0f, y / posTexHeight);
                  uv1 += halfOffset;

            if (++x >= 32)
            {
                y++;
                x = 0;
            }
            // Default UVs: top corners at v=252/256 and bottom corners at v=4/256;
            // AddOneUVs_CallBeforeAddOne can replace them per box.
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
        
        // 36 indices per box: six faces, two triangles each.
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
    
    /// <summary>
    /// Writes into the slot that AddOne will fill next without advancing it, so it must come before
    /// AddOne for the same box; called after AddOne, it sets the UVs of the following box.
    /// </summary>
    public void AddOneUVs_CallBeforeAddOne(Vector2 uvTop, Vector2 uvBottom){
        if (numCubesAdded >= numCubes)
            return;
        
        for (int i = 0; i < 8; i++)
        {
            if (i < 4) {
                uvs[numCubesAdded * 8 + i] = uvTop;
            }
            else {
                uvs[numCubesAdded * 8 + i] = uvBottom;
            }
        }
    }
    
    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, Color topColor, Color bottomColor, Vector3? nor = null)
    {
        if (numCubesAdded >= numCubes)
            return;
        
        for (int i = 0; i < 8; i++)
        {
            Vector3 P = cubeVerts[i];
            P.Scale(scale);
            int index = numCubesAdded * 8 + i;
            vertices[index] = pos + (rot * P);
            // All eight corners get the same normal, which gives the whole box one flat normal.
            if (nor.HasValue) {
                normals[index] = nor.Value;
                manuallySetNormals = true;
            }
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
    
    /// <summary>
    /// Returns the live array, so edits made before Bake end up in the mesh.
    /// </summary>
    public Vector3[] GetVertices()
    {
        return vertices;
    }
    
    public Color[] GetColors() {
        return colors;
    }
    
    /// <summary>
    /// Rewinds the slot counter without uploading, so the next AddOne calls overwrite from slot
    /// zero while the mesh keeps its last baked data.
    /// </summary>
    public void FakeBake()
    {
        numCubesAdded = 0;
    }
    
    /// <summary>
    /// Unlike the other caches, Bake leaves unused slots as they are, so they keep whatever was
    /// last written there.
    /// </summary>
    public void Bake()
    {
        mymesh.vertices = vertices;
        mymesh.uv = uvs;
        mymesh.uv2 = uv1s;
        // Triangles come after vertices so that Unity checks the indices against the vertex count
        // just assigned.
        mymesh.triangles = triangles;
        
        if (usingColors)
            mymesh.colors = colors;

        if (usingNormals) {
            if (manuallySetNormals) {
                mymesh.normals = normals;
            }
            else {
                mymesh.RecalculateNormals();
            }
        }
        // Bounds are recalculated because the positions change between bakes.
        mymesh.RecalculateBounds();
        
        numCubesAdded = 0;
    }
}
