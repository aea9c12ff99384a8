/*
 * Builds one mesh of up to a fixed number of quads, each a unit square scaled, rotated, moved and
 * tinted, or forwards every call to a particle cache when one is assigned. Init must run first and
 * sizes every buffer once. Each batch starts with the first AddOne after a Bake, which clears the
 * mesh and resets the count, and ends with Bake, which zeroes unused slots and uploads the arrays.
 * Every overload funnels into the six-argument AddOne.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class SpriteCache : MonoBehaviour
{
    /// <summary>
    /// Indexes atlasTLs and atlasBRs directly, so this order must match the four entries filled in
    /// Init.
    /// </summary>
    public enum TextureQuadrants
    {
        TL,
        TR,
        BL,
        BR,
    }

    public bool usingNormals = false;
    /// <summary>
    /// When false, AddOne leaves the per-sprite UVs from Init untouched, so any UV or quadrant
    /// arguments are ignored.
    /// </summary>
    public bool usingTextureAtlas = false;

    int numSprites;
    bool bAddingSprites = false;

    public Mesh mesh;

    int numVertices;
    Vector3[] vertices;

    int numIndices;
    int[] triangles;

    Vector2[] uvs;
    Color[] colors;
    public bool usingColors = true;

    /// <summary>
    /// Corners run TL, TR, BL, BR, the same order the UVs and triangle indices in Init assume; with
    /// a half-size of one, a scale of (2, 3, 1) yields a quad 4 wide and 6 tall.
    /// </summary>
    Vector3[] quadVerts;

    int numSpritesAdded = 0;
    bool bInitialized = false;

    Vector2[] atlasTLs;
    Vector2[] atlasBRs;

    public SpriteCache_ParticleSystem particleCache;
    
    public void Init(int maxCount)
    {
        // Each quadrant is a half-by-half UV box; for example BR spans (0.5, 0) to (1, 0.5).
        atlasTLs = new Vector2[4];
        atlasBRs = new Vector2[4];

        atlasTLs[0] = new Vector2(0.0f, 1.0f);
        atlasBRs[0] = new Vector2(0.5f, 0.5f);

        atlasTLs[1] = new Vector2(0.5f, 1.0f);
        atlasBRs[1] = new Vector2(1.0f, 0.5f);

        atlasTLs[2] = new Vector2(0.0f, 0.5f);
        atlasBRs[2] = new Vector2(0.5f, 0.0f);

        atlasTLs[3] = new Vector2(0.5f, 0.5f);
        atlasBRs[3] = new Vector2(1.0f, 0.0f);

        if (particleCache != null)
        {
            particleCache.Init(maxCount);
        }
        else
        {
            
            numSprites = maxCount;
            mesh = new Mesh();
            GetComponent<MeshFilter>().mesh = mesh;

            quadVerts = new Vector3[4];
            quadVerts[0] = new Vector3(-1.0f, 1.0f, 0.0f);
            quadVerts[1] = new Vector3(1.0f, 1.0f, 0.0f);
            quadVerts[2] = new Vector3(-1.0f, -1.0f, 0.0f);
            quadVerts[3] = new Vector3(1.0f, -1.0f, 0.0f);

            numVertices = numSprites * 4;
            if (usingColors)
            {
                colors = new Color[numVertices];

                for (int i = 0; i < numVertices; ++i)
                {
                    colors[i] = Color.white;
                }
            }

            vertices = new Vector3[numVertices];

            uvs = new Vector2[numVertices];
            int uvIndex = 0;
            // Default UVs map the whole texture onto each quad; AddOne overwrites them only when
            // usingTextureAtlas is set.
            for (int i = 0; i < numSprites; ++i)
            {
                uvs[uvIndex++] = new Vector2(0.0f, 1.0f);
                uvs[uvIndex++] = new Vector2(1.0f, 1.0f);
                uvs[uvIndex++] = new Vector2(0.0f, 0.0f);
                uvs[uvIndex++] = new Vector2(1.0f, 0.0f);
            }

            numIndices = numSprites * 6;
            triangles = new int[numIndices];
            // Two triangles per quad share the TR-BL diagonal; for sprite 2 this writes indices 12
            // to 17 as 8, 9, 10, 10, 9, 11. The index buffer never changes after this, since Bake
            // always fills every slot.
            for (int i = 0; i < numSprites; ++i)
            {
                triangles[(i * 6) + 0] = (i * 4) + 0;
                triangles[(i * 6) + 1] = (i * 4) + 1;
                triangles[(i * 6) + 2] = (i * 4) + 2;
                triangles[(i * 6) + 3] = (i * 4) + 2;
                triangles[(i * 6) + 4] = (i * 4) + 1;
                triangles[(i * 6) + 5] = (i * 4) + 3;
            }

            bInitialized = true;
        }
    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, Color color)
    {
        AddOne(pos, rot, scale, color, Vector2.zero, Vector2.zero);
    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, Vector2 uvTopLeft, Vector2 uvBottomRight)
    {
        AddOne(pos, rot, scale, Color.white, uvTopLeft, uvBottomRight);
    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale)
    {
        AddOne(pos, rot, scale, Color.white, Vector2.zero, Vector2.zero);
    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, Color color, TextureQuadrants quadrant)
    {
        // The quadrant only takes effect when usingTextureAtlas is set.
        AddOne(pos, rot, scale, color, atlasTLs[(int)quadrant], atlasBRs[(int)quadrant]);
    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, Color color, Vector2 uvTopLeft, Vector2 uvBottomRight)
    {
        // With a particle cache assigned the mesh is never touched, and all arguments are passed
        // on as given.
        if (particleCache != null)
        {
            particleCache.AddOne(pos, rot, scale, color, uvTopLeft, uvBottomRight);
        }
        else
        {
            // The first call after a Bake opens a new batch, discarding what the mesh showed
            // before.
            if (!bAddingSprites)
            {
                mesh.Clear();

                numSpritesAdded = 0;
                bAddingSprites = true;

                if (bInitialized == false)
                {
                    Logger.LogError("SpriteCache: Must call Init() before use!");
                    return;
                }
            }

            // Sprites beyond the count given to Init are dropped without notice.
            if (numSpritesAdded >= numSprites)
            {
                return;
            }

            for (int i = 0; i < 4; ++i)
            {
                Vector3 vert = quadVerts[i];
                vert.Scale(scale);

                // Each corner is scaled per axis, rotated, then offset, so scale acts as
                // half-extents in the sprite's own frame.
                vertices[(numSpritesAdded * 4) + i] = pos + (rot * vert);
            }

            if (usingColors)
            {
                for (int i = 0; i < 4; ++i)
                {
                    colors[(numSpritesAdded * 4) + i] = color;
                }
            }

            if (usingTextureAtlas)
            {
                int uvIndex = (numSpritesAdded * 4);
                uvs[uvIndex + 0] = new Vector2(uvTopLeft.x, uvTopLeft.y); // TL;
                uvs[uvIndex + 1] = new Vector2(uvBottomRight.x, uvTopLeft.y); // TR;
                uvs[uvIndex + 2] = new Vector2(uvTopLeft.x, uvBottomRight.y); // BL;
                uvs[uvIndex + 3] = new Vector2(uvBottomRight.x, uvBottomRight.y); // BR
            }
            
            numSpritesAdded++;
        }
    }

    public void Clear()
    {
        if (particleCache != null)
        {
            particleCache.Clear();
        }
        else
        {
            mesh.Clear();
        }
    }

    public void Bake(bool allowBakeZeroSprites = false)
    {
        if (particleCache != null)
        {
            particleCache.Bake();
        }
        else
        {
            // With no AddOne since the last Bake nothing is uploaded and the mesh keeps its
            // current state, unless zero sprites are explicitly allowed, which then collapses
            // every slot.
            if (!bAddingSprites && !allowBakeZeroSprites)
            {
                return;
            }

            if (!bAddingSprites)
            {
                numSpritesAdded = 0;
            }

            // Unused slots get all-zero corners so their triangles have no area, keeping the fixed
            // index buffer valid while hiding sprites left over from a larger earlier batch.
            while (numSpritesAdded < numSprites)
            {
                for (int i = 0; i < 4; ++i)
                {
                    vertices[(numSpritesAdded * 4) + i] = Vector3.zero;
                }

                numSpritesAdded++;
            }

            // Vertices are assigned before triangles because Unity rejects triangle indices past
            // the current vertex count, which after mesh.Clear is zero.
            mesh.vertices = vertices;
            mesh.uv = uvs;
            if (usingColors)
            {
                mesh.colors = colors;
            }
            mesh.triangles = triangles;

            if (usingNormals)
            {
                mesh.RecalculateNormals();
            }

            // Ending the batch here makes the next AddOne clear the mesh and count from zero
            // again.
            bAddingSprites = false;
        }
    }
}
