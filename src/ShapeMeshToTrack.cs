/*
 * Bends a mesh so it follows the track: each vertex's local z picks a point between two
 * consecutive track rings, and its x and y are rotated into that point's orientation. Init starts
 * a coroutine at most once per component; the coroutine waits until the filter's shared mesh has
 * vertices, then hands it to ShapeMeshTT. ShapeMeshTT reads the rings from Highway.Instance,
 * rewrites the vertices relative to the starting ring's position, then rebuilds normals, tangents
 * through CalculateTangents, and bounds.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ShapeMeshToTrack : MonoBehaviour {

	/// <summary>
	/// Set on the first Init call so later calls don't start another coroutine that would bend the
	/// mesh again.
	/// </summary>
	bool inited = false;


	public void Init(MeshFilter mf, int node) {
		if (!inited) {
			inited = true;
			StartCoroutine(ShapeMeshCO(mf, node));
		}
	}


	IEnumerator ShapeMeshCO(MeshFilter mf, int node) {
		// Polls at each frame's end until a mesh with at least one vertex is assigned, since
		// ShapeMeshTT reads its vertices.
		while (mf.sharedMesh == null || mf.sharedMesh.vertexCount < 1) {
			yield return new WaitForEndOfFrame ();
		}
		// ShapeMeshTT edits the passed mesh in place and returns it, so every filter sharing this
		// mesh sees the bent shape.
		mf.sharedMesh = ShapeMeshTT(mf.sharedMesh, node);
	}

    public static Mesh ShapeMeshTT(Mesh m, int node)
    {
        float ringPercent = node; 
        TrackServer.Node[] nodes = Highway.Instance.rings;
        
        Vector3 worldOffset = nodes[node].pos;

        Vector3[] verts = new Vector3[m.vertices.Length];

        for (int i = 0; i < m.vertices.Length; i++)
        {
            Vector3 baseVert = m.vertices[i];
            // Three units of local z span one ring; with node 10, a vertex at z = 4.5 maps to ring
            // position 11.5.
            float ringVert = ringPercent + (baseVert.z / 3f);


            // Splits the ring position into a whole index and a fraction: 11.5 gives rings 11 and
            // 12 blended at 0.5.
            float newRing = Mathf.Floor(ringVert);
            float newRingBlend = ringVert - newRing;
            int first = (int)newRing;
            int second = first + 1;
            // Clamping keeps vertices before the first ring or past the last ring on the end ring
            // instead of indexing out of range.
            first = Mathf.Min(nodes.Length - 1, Mathf.Max(0, first));
            second = Mathf.Min(nodes.Length - 1, Mathf.Max(0, second));
            Vector3 pos1 = nodes[first].pos;
            Vector3 pos2 = nodes[second].pos;
            Vector3 newPos = Vector3.Lerp(pos1, pos2, newRingBlend);

            Quaternion rot1 = nodes[first].rot;
            Quaternion rot2 = nodes[second].rot;
            Quaternion newRot = Quaternion.Lerp(rot1, rot2, newRingBlend);


            // z is dropped because it has already become the distance along the track; only the
            // cross-section offset is rotated.
            Vector3 newVert = new Vector3(baseVert.x, baseVert.y, 0f);
            newVert = newRot * newVert; //apply rot to vert
            verts[i] = newVert + newPos;
        }

        // Subtracting the starting ring's position leaves a vertex at x = y = z = 0 exactly at the
        // origin.
        for (int i = 0; i < verts.Length; i++)
        {
            verts[i] -= worldOffset;
        }

        m.vertices = verts;
        // Normals come first because CalculateTangents projects the tangents against them.
        m.RecalculateNormals();
        m.tangents = CalculateTangents(verts, m.normals, m.uv, m.triangles); ;

        m.RecalculateBounds();

        return m;
    }

    /// <summary>
    /// Sums, per vertex, the directions in which u (sdir) and v (tdir) grow across every triangle
    /// touching it, using each triangle's edge vectors and UV differences.
    /// </summary>
    public static Vector4[] CalculateTangents(Vector3[] vertices,
                                               Vector3[] normals,
                                               Vector2[] uv,
                                               int[] triangles)
    {
        Vector4[] tangents = new Vector4[vertices.Length];
        Vector3[] tan1 = new Vector3[vertices.Length];
        Vector3[] tan2 = new Vector3[vertices.Length];
        int tris = triangles.Length;
        int verts = tangents.Length;
        for (int a = 0; a < tris; a += 3)
        {
            int i1 = triangles[a + 0];
            int i2 = triangles[a + 1];
            int i3 = triangles[a + 2];

            Vector3 v1 = vertices[i1];
            Vector3 v2 = vertices[i2];
            Vector3 v3 = vertices[i3];

            Vector2 w1 = uv[i1];
            Vector2 w2 = uv[i2];
            Vector2 w3 = uv[i3];

            float x1 = v2.x - v1.x;
            float x2 = v3.x - v1.x;
            float y1 = v2.y - v1.y;
            float y2 = v3.y - v1.y;
            float z1 = v2.z - v1.z;
            float z2 = v3.z - v1.z;

            float s1 = w2.x - w1.x;
            float s2 = w3.x - w1.x;
            float t1 = w2.y - w1.y;
            float t2 = w3.y - w1.y;

            // Inverse of the UV-area determinant; a triangle whose UVs have zero area makes r
            // infinite.
            float r = 1.0f / (s1 * t2 - s2 * t1);
            Vector3 sdir = new Vector3((t2 * x1 - t1 * x2) * r, (t2 * y1 - t1 * y2) * r,
                    (t2 * z1 - t1 * z2) * r);
            Vector3 tdir = new Vector3((s1 * x2 - s2 * x1) * r, (s1 * y2 - s2 * y1) * r,
                    (s1 * z2 - s2 * z1) * r);

            tan1[i1] += sdir;
            tan1[i2] += sdir;
            tan1[i3] += sdir;

            tan2[i1] += tdir;
            tan2[i2] += tdir;
            tan2[i3] += tdir;
        }

        for (int a = 0; a < verts; ++a)
        {
            Vector3 n = normals[a];
            Vector3 t = tan1[a];

            // Removes the part of the tangent along the normal, then normalizes, so the tangent
            // lies perpendicular to the normal.
            Vector3 tangent = (t - n * Vector3.Dot(n, t)).normalized;
            tangents[a].x = tangent.x;
            tangents[a].y = tangent.y;
            tangents[a].z = tangent.z;

            // w holds handedness: -1 when the summed v direction points opposite to cross(n, t),
            // as with mirrored UVs.
            tangents[a].w = (Vector3.Dot(Vector3.Cross(n, t), tan2[a]) < 0.0f) ? -1 : 1;
        }
        tan1 = null;
        tan2 = null;

        return tangents;
    }
}
