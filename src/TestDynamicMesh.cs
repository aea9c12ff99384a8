/*
 * Builds a mesh of 5000 vertices and 7000 triangles with random vertex indices. At start, and
 * again every 3 to 6 seconds, it moves every vertex to a random point in a 10-unit cube centred on
 * the origin. Build sets up the mesh once and starts the rebuild coroutine. Rebuild only rewrites
 * positions, so the triangle indices and magenta colours stay fixed. A static frame counter is
 * shared by all instances so that at most one of them rebuilds per frame.
 */
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]

public class TestDynamicMesh : MonoBehaviour {
	public bool useNormals;
	public bool useCollider;
	private MeshCollider meshCollider;
	private Mesh mesh;
	private Vector3[] vertices;
	private int[] triangles;
	private Color[] colors;
	private Vector2[] uvs;
	private int numVerts = 5000;
	private int numTriangles = 7000;
	private int numQuads = 0;
	private MeshFilter meshFilter;
	private static int lastRailUpdateFrame = 0;
	private Transform transform;
	
	void Awake() {
		transform = gameObject.transform;
	}
	
	void Start () {
		Time.timeScale = 1.0f;
		transform.rotation = Quaternion.identity;
		transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
		Build();
	}
	
	void Build() {
		meshFilter = GetComponent<MeshFilter>();
		mesh = new Mesh();
		meshFilter.sharedMesh = mesh;
		mesh.MarkDynamic();

		StartCoroutine(RebuildRegularly());
		
		vertices = new Vector3[numVerts];
		colors = new Color[numVerts];
		for (int i = 0; i < numVerts; i++) {
			colors[i] = new Color(1.0f, 0.0f, 1.0f, 1.0f);
		}
		int numTrianglePoints = numTriangles * 3;
		triangles = new int[numTrianglePoints];
		for (int i = 0; i < numTrianglePoints; i++) {
			// Random.Range on ints excludes the maximum, so every index falls in 0 to 4999 and
			// stays valid.
			triangles[i] = Random.Range(0, numVerts);
		}
		uvs = new Vector2[numVerts];
		
		mesh.Clear();
		mesh.vertices = vertices;
		mesh.colors = colors;
		mesh.triangles = triangles;
		mesh.uv = uvs;
		if (useNormals) {
			mesh.RecalculateNormals();
		}

		Rebuild();
	}
	
	IEnumerator RebuildRegularly()
	{
		yield return null;
		while(true) {
			float waitTime = Random.Range(3.0f, 6.0f);
			yield return new WaitForSeconds(waitTime);
			// If another instance already rebuilt this frame, waits three frames and checks again.
			while (lastRailUpdateFrame == Time.frameCount) {
				yield return null;
				yield return null;
				yield return null;
			}
			lastRailUpdateFrame = Time.frameCount;
			Rebuild();
		}
	}
	
	void Rebuild() {
		for (int i = 0; i < numVerts; i++) {
			float x = Random.Range(-5.0f, 5.0f);
			float y = Random.Range(-5.0f, 5.0f);
			float z = Random.Range(-5.0f, 5.0f);
			vertices[i] = new Vector3(x, y, z);
		}
		mesh.vertices = vertices;
		mesh.colors = colors;
		if (useNormals) {
			mesh.RecalculateNormals();
		}

		if (useCollider && meshCollider == null) {
			meshCollider = gameObject.AddComponent<MeshCollider>();
		}
		if (useCollider) {
			meshCollider.sharedMesh = null;
			meshCollider.sharedMesh = mesh;
		}
		// Infinite bounds keep the renderer from culling the mesh, since its vertices move
		// anywhere without the bounds being recomputed.
		mesh.bounds = new Bounds(Vector3.zero, new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity));
	}
}
