// Stand-in for the Vectrosity asset (1.x VectorLine/Vector and 2.x VectorManager calls): lines keep their points, colors and widths, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class VectorLine
{
	public string name;
	public Vector2[] points2;
	public Vector3[] points3;
	public Color[] colors;
	public Material material;
	public float lineWidth, capLength, textureScale;
	public int depth;
	// LineType and Joins are the game's enums (src/LineTypes.cs), so they are kept untyped here.
	public Enum lineType, joins;
	public Transform drawTransform;
	public GameObject vectorObject;

	public VectorLine(string name, Vector2[] points, Color[] colors, Material material, float width, float capLength, int depth, Enum lineType, Enum joins)
	{
		this.name = name;
		points2 = points;
		this.colors = colors;
		this.material = material;
		lineWidth = width;
		this.capLength = capLength;
		this.depth = depth;
		this.lineType = lineType;
		this.joins = joins;
	}

	public VectorLine(string name, Vector3[] points, Material material, float width)
	{
		this.name = name;
		points3 = points;
		this.material = material;
		lineWidth = width;
	}
}

public static partial class Vector
{
	static Camera camera;

	public static void SetCamera() { camera = Camera.main; }

	public static void SetCamera3D(Camera cam) { camera = cam; }

	public static void DrawLine(VectorLine line) { DrawLine(line, null); }

	public static void DrawLine(VectorLine line, Transform t) { line.drawTransform = t; }

	public static void DrawLine3D(VectorLine line, Transform t) { line.drawTransform = t; }

	public static void SetColors(VectorLine line, Color[] colors) { line.colors = colors; }

	public static void SetTextureScale(VectorLine line, float scale) { line.textureScale = scale; }

	public static void DestroyLine(VectorLine line)
	{
		if (line != null && line.vectorObject)
			UnityEngine.Object.Destroy(line.vectorObject);
	}
}

public partial class RefInt
{
	public int i;

	public RefInt(int value) { i = value; }
}

public partial class VectorManager : MonoBehaviour
{
	public static VectorManager use;
	public static bool useDrawLine3D;
	public List<bool> isVisible2 = new List<bool>();
	public List<VectorLine> vectorLines2 = new List<VectorLine>();
	public List<Transform> transforms = new List<Transform>();

	void Awake() { use = this; }

	public void VisibilitySetup(Transform t, VectorLine line, out RefInt objectNumber)
	{
		objectNumber = new RefInt(vectorLines2.Count);
		isVisible2.Add(false);
		vectorLines2.Add(line);
		transforms.Add(t);
	}
}
