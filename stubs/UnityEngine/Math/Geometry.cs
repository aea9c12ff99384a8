// Stand-in for the Unity engine's math types: Rect, Bounds, Ray, Plane, GeometryUtility.
using System;
using System.Globalization;

namespace UnityEngine
{
	public partial struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
	}

	public partial struct Bounds
	{
		public Vector3 center, extents;
		public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
		public Vector3 min => center - extents;
		public Vector3 max => center + extents;
		public bool Intersects(Bounds o)
		{
			Vector3 a0 = min, a1 = max, b0 = o.min, b1 = o.max;
			return a0.x <= b1.x && a1.x >= b0.x && a0.y <= b1.y && a1.y >= b0.y && a0.z <= b1.z && a1.z >= b0.z;
		}
	}

	public partial struct Ray
	{
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
		public Vector3 origin { get; }
		public Vector3 direction { get; }
	}

	public partial struct Plane
	{
		internal Vector3 n;
		internal float dist;
		public Plane(Vector3 inNormal, Vector3 inPoint) { n = inNormal.normalized; dist = -Vector3.Dot(n, inPoint); }
		public bool Raycast(Ray ray, out float enter)
		{
			float vd = Vector3.Dot(ray.direction, n), nd = -Vector3.Dot(ray.origin, n) - dist;
			if (Mathf.Approximately(vd, 0f)) { enter = 0f; return false; }
			enter = nd / vd;
			return enter > 0f;
		}
	}

	public static class GeometryUtility
	{
		// The camera's frustum planes (left, right, bottom, top, near, far), normals pointing inwards.
		public static Plane[] CalculateFrustumPlanes(Camera camera)
		{
			Matrix4x4 m = camera.projectionMatrix * camera.worldToCameraMatrix;
			var planes = new Plane[6];
			for (int i = 0; i < 6; i++)
			{
				int r = i / 2;
				float s = i % 2 == 0 ? 1f : -1f;
				var n = new Vector3(m[3] + s * m[r], m[7] + s * m[r + 4], m[11] + s * m[r + 8]);
				float length = n.magnitude;
				planes[i] = new Plane { n = n / length, dist = (m[15] + s * m[r + 12]) / length };
			}
			return planes;
		}

		// False when the box lies wholly on the outer side of one of the planes.
		public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
		{
			Vector3 e = bounds.extents;
			foreach (Plane p in planes)
			{
				float reach = Math.Abs(p.n.x) * e.x + Math.Abs(p.n.y) * e.y + Math.Abs(p.n.z) * e.z;
				if (Vector3.Dot(p.n, bounds.center) + p.dist + reach < 0f) return false;
			}
			return true;
		}
	}
}
