// Stand-in for the Unity engine's Mesh and MeshFilter: real vertex/index arrays, normals and bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed partial class Mesh : Object
	{
		Vector3[] verts = new Vector3[0], norms = new Vector3[0];
		Vector4[] tans = new Vector4[0];
		Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
		Color[] cols = new Color[0];
		List<int[]> subs = new List<int[]> { new int[0] };

		public Mesh() { }

		static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
		public Vector3[] vertices { get { return Copy(verts); } set { verts = Copy(value); } }
		public Vector3[] normals { get { return Copy(norms); } set { norms = Copy(value); } }
		public Vector4[] tangents { get { return Copy(tans); } set { tans = Copy(value); } }
		public Vector2[] uv { get { return Copy(uv0); } set { uv0 = Copy(value); } }
		public Vector2[] uv2 { get { return Copy(uv1); } set { uv1 = Copy(value); } }
		public Color[] colors { get { return Copy(cols); } set { cols = Copy(value); } }
		public Color32[] colors32
		{
			get { return Array.ConvertAll(cols, c => (Color32)c); }
			set { cols = value == null ? new Color[0] : Array.ConvertAll(value, c => (Color)c); }
		}
		public int vertexCount { get { return verts.Length; } }
		public Bounds bounds { get; set; }

		public int subMeshCount
		{
			get { return subs.Count; }
			set
			{
				while (subs.Count > Math.Max(value, 1)) subs.RemoveAt(subs.Count - 1);
				while (subs.Count < value) subs.Add(new int[0]);
			}
		}
		public int[] triangles
		{
			get { return subs.SelectMany(s => s).ToArray(); }
			set
			{
				subs = new List<int[]> { Copy(value) };
				RecalculateBounds();
			}
		}
		public int[] GetTriangles(int submesh) { return Copy(subs[submesh]); }
		public int[] GetIndices(int submesh) { return Copy(subs[submesh]); }
		public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true); }
		public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
		{
			if (submesh >= subs.Count) subMeshCount = submesh + 1;
			subs[submesh] = Copy(triangles);
			if (calculateBounds) RecalculateBounds();
		}
		public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh, true); }

		public void Clear() { Clear(true); }
		public void Clear(bool keepVertexLayout)
		{
			verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0];
			uv0 = new Vector2[0]; uv1 = new Vector2[0]; cols = new Color[0];
			subs = new List<int[]> { new int[0] };
			bounds = new Bounds(Vector3.zero, Vector3.zero);
		}
		public void MarkDynamic() { }

		public void RecalculateBounds()
		{
			if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
			Vector3 min = verts[0], max = verts[0];
			foreach (Vector3 v in verts)
			{
				min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
				max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
			}
			bounds = new Bounds((min + max) * 0.5f, max - min);
		}
		public void RecalculateNormals()
		{
			var acc = new Vector3[verts.Length];
			foreach (int[] t in subs)
				for (int i = 0; i + 2 < t.Length; i += 3)
				{
					int a = t[i], b = t[i + 1], c = t[i + 2];
					if (a >= verts.Length || b >= verts.Length || c >= verts.Length) continue;
					Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
					acc[a] += n; acc[b] += n; acc[c] += n;
				}
			for (int i = 0; i < acc.Length; i++) acc[i] = acc[i].normalized;
			norms = acc;
		}

		internal override Object CloneAsset()
		{
			var m = (Mesh)base.CloneAsset();
			m.subs = new List<int[]>(subs);
			return m;
		}
	}

	public sealed partial class MeshFilter : Component
	{
		Mesh shared, instance;
		public Mesh sharedMesh { get { return shared; } set { shared = value; } }
		public Mesh mesh
		{
			get
			{
				if (instance != null && shared == instance) return instance;
				instance = shared != null ? (Mesh)shared.CloneAsset() : new Mesh();
				if (shared != null) instance.name = shared.name + " Instance";
				return shared = instance;
			}
			set { shared = instance = value; }
		}
		internal override Component CloneComponent()
		{
			var f = (MeshFilter)base.CloneComponent();
			f.instance = null;
			return f;
		}
	}
}
