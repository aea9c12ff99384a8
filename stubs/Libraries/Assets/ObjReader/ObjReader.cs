// Stand-in for the ObjReader asset: parses .obj text into GameObjects with a MeshFilter, a MeshRenderer and a real Mesh.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public partial class ObjReader : MonoBehaviour
{
	public static ObjReader instance;
	public bool combineMultipleGroups = true, useSubmeshesWhenCombining = true, useSuppliedNormals, computeTangents;

	void Awake()
	{
		if (instance == null)
			instance = this;
	}

	partial class Part
	{
		public string group, name;
		public List<int[]> faces = new List<int[]>();
	}

	static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

	static int Index(string s, int count)
	{
		if (string.IsNullOrEmpty(s))
			return -1;
		int k = int.Parse(s, CultureInfo.InvariantCulture);
		return k < 0 ? count + k : k - 1;
	}

	public GameObject[] ConvertString(string text)
	{
		List<Vector3> v = new List<Vector3>(), vn = new List<Vector3>();
		List<Vector2> vt = new List<Vector2>();
		List<Part> parts = new List<Part>();
		string group = "default", mtl = "";
		Part cur = null;
		foreach (string line in text.Split('\n'))
		{
			string[] t = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (t.Length == 0)
				continue;
			switch (t[0])
			{
				case "v": v.Add(new Vector3(-F(t[1]), F(t[2]), F(t[3]))); break;
				case "vn": vn.Add(new Vector3(-F(t[1]), F(t[2]), F(t[3]))); break;
				case "vt": vt.Add(new Vector2(F(t[1]), t.Length > 2 ? F(t[2]) : 0f)); break;
				case "g":
				case "o": group = t.Length > 1 ? t[1] : "default"; cur = null; break;
				case "usemtl": mtl = t.Length > 1 ? t[1] : ""; cur = null; break;
				case "f":
					if (cur == null)
						parts.Add(cur = new Part { group = group, name = mtl == "" ? group : group + "_" + mtl });
					int[] corners = new int[(t.Length - 1) * 3];
					for (int c = 1; c < t.Length; c++)
					{
						string[] ix = t[c].Split('/');
						corners[(c - 1) * 3] = Index(ix[0], v.Count);
						corners[(c - 1) * 3 + 1] = ix.Length > 1 ? Index(ix[1], vt.Count) : -1;
						corners[(c - 1) * 3 + 2] = ix.Length > 2 ? Index(ix[2], vn.Count) : -1;
					}
					cur.faces.Add(corners);
					break;
			}
		}
		if (parts.Count == 0)
			return null;
		List<GameObject> result = new List<GameObject>();
		if (combineMultipleGroups)
			result.Add(Build(parts[0].group, parts, useSubmeshesWhenCombining, v, vt, vn));
		else
			foreach (Part p in parts)
				result.Add(Build(p.name, new List<Part> { p }, false, v, vt, vn));
		return result.ToArray();
	}

	GameObject Build(string name, List<Part> parts, bool submeshes, List<Vector3> v, List<Vector2> vt, List<Vector3> vn)
	{
		List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
		List<Vector2> uvs = new List<Vector2>();
		Dictionary<(int, int, int), int> map = new Dictionary<(int, int, int), int>();
		List<List<int>> subs = new List<List<int>>();
		bool haveNormals = true;
		foreach (Part p in parts)
		{
			if (subs.Count == 0 || submeshes)
				subs.Add(new List<int>());
			List<int> tris = subs[subs.Count - 1];
			foreach (int[] f in p.faces)
			{
				int[] idx = new int[f.Length / 3];
				for (int c = 0; c < idx.Length; c++)
				{
					var key = (f[c * 3], f[c * 3 + 1], f[c * 3 + 2]);
					if (!map.TryGetValue(key, out idx[c]))
					{
						idx[c] = map[key] = verts.Count;
						verts.Add(v[key.Item1]);
						uvs.Add(key.Item2 >= 0 ? vt[key.Item2] : Vector2.zero);
						haveNormals &= key.Item3 >= 0;
						norms.Add(key.Item3 >= 0 ? vn[key.Item3] : Vector3.zero);
					}
				}
				for (int c = 1; c + 1 < idx.Length; c++)
				{
					tris.Add(idx[0]);
					tris.Add(idx[c + 1]);
					tris.Add(idx[c]);
				}
			}
		}
		Mesh mesh = new Mesh();
		mesh.name = name;
		mesh.vertices = verts.ToArray();
		mesh.uv = uvs.ToArray();
		mesh.subMeshCount = subs.Count;
		for (int s = 0; s < subs.Count; s++)
			mesh.SetTriangles(subs[s].ToArray(), s);
		if (useSuppliedNormals && haveNormals)
			mesh.normals = norms.ToArray();
		else
			mesh.RecalculateNormals();
		if (computeTangents)
			mesh.tangents = Tangents(mesh);
		mesh.RecalculateBounds();
		GameObject go = new GameObject(name);
		go.AddComponent<MeshFilter>().sharedMesh = mesh;
		go.AddComponent<MeshRenderer>();
		return go;
	}

	static Vector4[] Tangents(Mesh mesh)
	{
		Vector3[] v = mesh.vertices, n = mesh.normals;
		Vector2[] uv = mesh.uv;
		int[] tris = mesh.triangles;
		Vector3[] tan = new Vector3[v.Length], bit = new Vector3[v.Length];
		for (int t = 0; t + 2 < tris.Length; t += 3)
		{
			int a = tris[t], b = tris[t + 1], c = tris[t + 2];
			Vector3 e1 = v[b] - v[a], e2 = v[c] - v[a];
			Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
			float det = d1.x * d2.y - d2.x * d1.y;
			float r = Mathf.Abs(det) < 1e-12f ? 0f : 1f / det;
			Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r, tdir = (e2 * d1.x - e1 * d2.x) * r;
			foreach (int k in new[] { a, b, c })
			{
				tan[k] += sdir;
				bit[k] += tdir;
			}
		}
		Vector4[] result = new Vector4[v.Length];
		for (int k = 0; k < v.Length; k++)
		{
			Vector3 t = (tan[k] - n[k] * Vector3.Dot(n[k], tan[k])).normalized;
			float w = Vector3.Dot(Vector3.Cross(n[k], t), bit[k]) < 0f ? -1f : 1f;
			result[k] = new Vector4(t.x, t.y, t.z, w);
		}
		return result;
	}
}
