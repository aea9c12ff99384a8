// Stand-in for the Unity engine's Renderer and MeshRenderer: materials kept (instance copies as the engine makes them), nothing drawn.
using System;

namespace UnityEngine
{
	public partial class Renderer : Component
	{
		Material[] shared = new Material[0];
		bool[] instanced = new bool[0];
		public bool enabled { get; set; } = true;
		public bool isVisible { get { return false; } }
		// The world box of the mesh's bounds; a point at the object's position without a mesh.
		public Bounds bounds
		{
			get
			{
				MeshFilter f = GetComponent<MeshFilter>();
				if (f == null || f.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
				Bounds b = f.sharedMesh.bounds;
				Matrix4x4 m = transform.localToWorldMatrix;
				Vector3 e = b.extents;
				var size = new Vector3(Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
					Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
					Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z) * 2f;
				return new Bounds(m.MultiplyPoint3x4(b.center), size);
			}
		}
		public bool castShadows { get; set; } = true;
		public bool receiveShadows { get; set; } = true;

		public Material sharedMaterial
		{
			get { return shared.Length > 0 ? shared[0] : null; }
			set
			{
				if (shared.Length == 0) sharedMaterials = new[] { value };
				else { shared[0] = value; instanced[0] = false; }
			}
		}
		public Material[] sharedMaterials
		{
			get { return (Material[])shared.Clone(); }
			set
			{
				shared = value == null ? new Material[0] : (Material[])value.Clone();
				instanced = new bool[shared.Length];
			}
		}
		public Material material
		{
			get { return shared.Length > 0 ? Instance(0) : null; }
			set { sharedMaterial = value; if (shared.Length > 0) instanced[0] = true; }
		}
		public Material[] materials
		{
			get
			{
				for (int i = 0; i < shared.Length; i++) Instance(i);
				return (Material[])shared.Clone();
			}
			set
			{
				sharedMaterials = value;
				for (int i = 0; i < instanced.Length; i++) instanced[i] = true;
			}
		}
		internal override Component CloneComponent()
		{
			var r = (Renderer)base.CloneComponent();
			r.shared = (Material[])shared.Clone();
			r.instanced = new bool[shared.Length];
			return r;
		}
		Material Instance(int i)
		{
			if (!instanced[i] && shared[i] != null)
			{
				shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
				instanced[i] = true;
			}
			return shared[i];
		}
	}

	public partial class MeshRenderer : Renderer { }
}
