// Stand-in for the ObjExporter script: writes a MeshFilter's mesh to an .obj file (x mirrored back, as ObjReader reads it).
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public partial class ObjExporter
{
	public static void MeshToFile(MeshFilter mf, string filename)
	{
		Mesh m = mf.sharedMesh;
		StringBuilder sb = new StringBuilder("g ").Append(mf.name).Append('\n');
		foreach (Vector3 v in m.vertices)
			sb.AppendFormat(CultureInfo.InvariantCulture, "v {0} {1} {2}\n", -v.x, v.y, v.z);
		foreach (Vector3 n in m.normals)
			sb.AppendFormat(CultureInfo.InvariantCulture, "vn {0} {1} {2}\n", -n.x, n.y, n.z);
		foreach (Vector2 uv in m.uv)
			sb.AppendFormat(CultureInfo.InvariantCulture, "vt {0} {1}\n", uv.x, uv.y);
		string corner = " {0}" + (m.uv.Length > 0 ? "/{0}" : m.normals.Length > 0 ? "/" : "") + (m.normals.Length > 0 ? "/{0}" : "");
		for (int s = 0; s < m.subMeshCount; s++)
		{
			int[] t = m.GetTriangles(s);
			for (int i = 0; i + 2 < t.Length; i += 3)
			{
				sb.Append('f');
				foreach (int k in new[] { t[i], t[i + 2], t[i + 1] })
					sb.AppendFormat(corner, k + 1);
				sb.Append('\n');
			}
		}
		File.WriteAllText(filename, sb.ToString());
	}
}
