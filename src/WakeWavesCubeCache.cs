/*
 * Builds one Mesh that holds a fixed number of box-shaped cubes, each taking 8 vertices and 36
 * triangle indices. Init sizes every buffer and fills the UVs and triangle indices once, since
 * they never change per slot. AddOne writes one cube's vertices and colors into the next free
 * slot, and Bake zeroes the unused slots, uploads the arrays to the mesh and resets the slot
 * counter. The expected order is Init once, then any number of rounds of AddOne calls followed by
 * Bake.
 */
using UnityEngine;

public class WakeWavesCubeCache
{
    /// <summary>
    /// Only read in Bake, so it can be set at any time before a Bake.
    /// </summary>
    private bool usingNormals = false;

    private bool usingColors = true;

    private int numCubes;
    public Mesh mesh;

    private int numVertices;
    private Vector3[] vertices;

    private int numIndices;
    private int[] triangles;

    private Vector2[] uvs;
    private Color[] colors;
    /// <summary>
    /// Width factor for the z = 1 face; at 1.0 both ends of the box are equally wide.
    /// </summary>
    private float frontScale = 1.0f;

    ///
    /// cubeVerts represents the 8 points of our cube
    private Vector3[] cubeVerts;


    private int numCubesAdded = 0;

    public void SetUsingNormals(bool bON)
    {
        this.usingNormals = bON;
    }


    public void Init(int maxCount)
    {
        this.numCubes = maxCount;

        this.mesh = new Mesh();

        this.cubeVerts = new Vector3[8];
        // Indices 0 to 3 are the top corners and 4 to 7 the bottom corners, with 0, 1, 4 and 5 at
        // z = 1; AddOne overwrites y, so only x and z shape the box.
        this.cubeVerts[0] = new Vector3(-0.5f * this.frontScale, 0f, 1f);
        this.cubeVerts[1] = new Vector3(0.5f * this.frontScale, 0f, 1f);
        this.cubeVerts[2] = new Vector3(-0.5f, 0f, 0f);
        this.cubeVerts[3] = new Vector3(0.5f, 0f, 0f);

        this.cubeVerts[4] = new Vector3(-0.5f * this.frontScale, -1, 1f);
        this.cubeVerts[5] = new Vector3(0.5f * this.frontScale, -1, 1f);
        this.cubeVerts[6] = new Vector3(-0.5f, -1, 0f);
        this.cubeVerts[7] = new Vector3(0.5f, -1, 0f);


        // For example, 18 cubes give 144 vertices here and 648 triangle indices below.
        this.numVertices = this.numCubes * 8;
        this.vertices = new Vector3[this.numVertices];

        if (this.usingColors)
        {
            this.colors = new Color[this.numVertices];
            for (int i = 0; i < this.numVertices; i++)
            {
                colors[i] = Color.white;

                vertices[i].x = 1.0f;
                vertices[i].y = 3.4f;
                vertices[i].z = 6.8f;
            }
        }

        this.uvs = new Vector2[this.numVertices];

        // The top corners get v = 1 and the bottom corners v = 0, with u following the left or
        // right side.
        int j = 0;
        for (int i = 0; i < this.numCubes; i++)
        {
            this.uvs[j++] = new Vector2(0, 1);
            this.uvs[j++] = new Vector2(1, 1);

            this.uvs[j++] = new Vector2(0, 1);
            this.uvs[j++] = new Vector2(1, 1);

            this.uvs[j++] = new Vector2(0, 0);
            this.uvs[j++] = new Vector2(1, 0);

            this.uvs[j++] = new Vector2(0, 0);
            this.uvs[j++] = new Vector2(1, 0);
        }



        this.numIndices = this.numCubes * 6 * 6;
        this.triangles = new int[this.numIndices];

        for (int i = 0; i < this.numCubes; i++)
        {
            int triangleOffset = i * 6 * 6;
            int vertexOffset = i * 8;

            // Each of the six faces is one quad of 6 indices, so a cube fills 36 consecutive
            // entries starting at triangleOffset.
            AddQuadIndices(vertexOffset + 0, vertexOffset + 1, vertexOffset + 2, vertexOffset + 3, triangleOffset + 0);
            AddQuadIndices(vertexOffset + 1, vertexOffset + 0, vertexOffset + 5, vertexOffset + 4, triangleOffset + 6);
            AddQuadIndices(vertexOffset + 3, vertexOffset + 1, vertexOffset + 7, vertexOffset + 5, triangleOffset + 12);
            AddQuadIndices(vertexOffset + 2, vertexOffset + 3, vertexOffset + 6, vertexOffset + 7, triangleOffset + 18);
            AddQuadIndices(vertexOffset + 0, vertexOffset + 2, vertexOffset + 4, vertexOffset + 6, triangleOffset + 24);
            AddQuadIndices(vertexOffset + 5, vertexOffset + 4, vertexOffset + 7, vertexOffset + 6, triangleOffset + 30);
        }

    }

    /// <summary>
    /// Splits the quad into triangles (0, 1, 2) and (1, 3, 2), so the order of the four corners
    /// sets the winding of both triangles.
    /// </summary>
    private void AddQuadIndices(int index0, int index1, int index2, int index3, int offset)
    {

        triangles[offset + 0] = index0;
        triangles[offset + 1] = index1;
        triangles[offset + 2] = index2;
        triangles[offset + 3] = index1;
        triangles[offset + 4] = index3;
        triangles[offset + 5] = index2;

    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, float topHeight, Color topColor, Color bottomColor)
    {
        // A bottom offset of -0.1 makes each cube a thin slab 0.1 below its top.
        AddOne(pos, rot, scale, topHeight, topColor, bottomColor, -0.1f);
    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, float topHeight, Color topColor, Color bottomColor, float bottomHeightOffset)
    {
        // Once all slots are filled, further cubes are dropped until Bake resets the counter.
        if (this.numCubesAdded >= this.numCubes)
        {
            return;
        }
        for (int j = 0; j < 8; j++)
        {
            Vector3 local = this.cubeVerts[j];
            // Scaling happens before y is replaced, so scale.y never affects the result; only x
            // and z are scaled.
            local.Scale(scale);
            if (j < 4)
            {
                ///we want the top 4 verts to be based on the input height
                local.y = topHeight;
            }
            else
            {
                ///
                ///  y is height, x is strafe, z is row incr
                ///
                if (bottomHeightOffset == 0.0f)
                {
                    // An offset of exactly 0 pins the bottom at local y 0, giving a column from
                    // the row base up to topHeight; otherwise topHeight 2 with offset -0.1 puts
                    // the bottom at 1.9.
                    local.y = 0.0f;
                }
                else
                {
                    local.y = topHeight + bottomHeightOffset;
                }
            }

            // Rotates the local corner first and then adds pos, in the mesh's own space.
            this.vertices[this.numCubesAdded * 8 + j] = pos + (rot * local);
        }
        if (this.usingColors)
        {
            for (int i = 0; i < 4; i++)
            {
                // The top corners take topColor and the bottom corners bottomColor, so colors
                // blend vertically across each side face.
                this.colors[this.numCubesAdded * 8 + i] = topColor;
                this.colors[this.numCubesAdded * 8 + i + 4] = bottomColor;
            }
        }
        this.numCubesAdded++;
    }

    public void Clear()
    {
        // The slot counter is left as is, so cubes already added still go into the next Bake.
        this.mesh.Clear();
    }

    public void Bake()
    {
        this.mesh.Clear();
        // Unfilled slots collapse to the origin, which gives zero-area triangles and removes cubes
        // left over from an earlier bake.
        while (this.numCubesAdded < this.numCubes)
        {
            for (int i = 0; i < 8; i++)
            {
                this.vertices[this.numCubesAdded * 8 + i] = Vector3.zero;
            }
            this.numCubesAdded++;
        }

        // After Clear, the vertices are set before the triangles, so every index refers to an
        // existing vertex.
        mesh.vertices = this.vertices;
        mesh.uv = this.uvs;
        if (this.usingColors)
        {
            mesh.colors = this.colors;
        }
        mesh.triangles = this.triangles;

        if (this.usingNormals)
        {
            mesh.RecalculateNormals();
        }

        // Resets the counter so that the next AddOne starts again at slot zero.
        this.numCubesAdded = 0;
    }

}
