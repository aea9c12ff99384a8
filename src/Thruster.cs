/*
 * A skin's thruster: a trail mesh made by extruding a cross-section shape (extrusionPoints) through
 * the places the thruster has been, one ring per updateInterval seconds, numRings rings, ringSeparation
 * apart at rest. The rings shrink by sizeFalloffScaler each (never below minAllowedSize) and are
 * coloured with the track colour times colorScaler, fading from nearColorScaler to distantColorScaler
 * along the trail, each shape point times its extrusionColorScalers entry.
 */
using UnityEngine;

public class Thruster : MonoBehaviour
{
	public Vector3[] extrusionPoints;
	public int numRings = 22;
	public float ringSeparation = -0.1f;
	public float updateInterval = 0.025f;
	public float colorScaler = 1f;
	public float nearColorScaler = 1f;
	public float distantColorScaler = 1f;
	public float sizeFalloffScaler = 0.04f;
	public float minAllowedSize;
	public float[] extrusionColorScalers;

	[HideInInspector]
	public Mesh mesh;
	private Vector3[] trail;
	private Vector3[] vertices;
	private Color[] colors;
	private float timer;

	public void Init()
	{
		if (extrusionPoints == null || extrusionPoints.Length < 2 || numRings < 2)
		{
			return;
		}
		int n = extrusionPoints.Length;
		trail = new Vector3[numRings];
		for (int r = 0; r < numRings; r++)
		{
			trail[r] = transform.position;
		}
		vertices = new Vector3[numRings * n];
		colors = new Color[numRings * n];
		int[] triangles = new int[(numRings - 1) * n * 6];
		int t = 0;
		for (int r = 0; r < numRings - 1; r++)
		{
			for (int p = 0; p < n; p++)
			{
				int a = r * n + p, b = r * n + (p + 1) % n, c = a + n, d = b + n;
				triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
				triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
			}
		}
		mesh = new Mesh();
		Rebuild();
		mesh.triangles = triangles;
		MeshFilter mf = GetComponent<MeshFilter>();
		if (mf != null)
		{
			mf.sharedMesh = mesh;
		}
	}

	void LateUpdate()
	{
		if (mesh == null)
		{
			return;
		}
		timer += Time.deltaTime;
		if (timer < updateInterval)
		{
			return;
		}
		timer = 0f;
		for (int r = numRings - 1; r > 0; r--)
		{
			trail[r] = trail[r - 1];
		}
		trail[0] = transform.position;
		Rebuild();
	}

	void Rebuild()
	{
		int n = extrusionPoints.Length;
		Color baseColor = Highway.Instance.rings != null ? GlobalColors.HighwayColor : Color.white;
		Quaternion toLocal = Quaternion.Inverse(transform.rotation);
		for (int r = 0; r < numRings; r++)
		{
			float along = r / (float)(numRings - 1);
			float size = Mathf.Max(minAllowedSize, 1f - r * sizeFalloffScaler);
			Vector3 centre = toLocal * (trail[r] - transform.position) + new Vector3(0f, 0f, r * ringSeparation);
			float shade = colorScaler * Mathf.Lerp(nearColorScaler, distantColorScaler, along);
			for (int p = 0; p < n; p++)
			{
				float pointScaler = (extrusionColorScalers != null && p < extrusionColorScalers.Length) ? extrusionColorScalers[p] : 1f;
				vertices[r * n + p] = centre + extrusionPoints[p] * size;
				Color c = baseColor * (shade * pointScaler);
				c.a = 1f;
				colors[r * n + p] = c;
			}
		}
		mesh.vertices = vertices;
		mesh.colors = colors;
	}
}
