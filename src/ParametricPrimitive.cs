/*
 * Base of the procedural mesh primitives (ParametricSphere). It keeps the subdivision, alignment and
 * inversion settings: the underscore fields are the inspector's, the plain ones the copies a subclass
 * last built with. It also holds the vertex, normal, UV and index lists that ShowMesh fills and the
 * mesh on this object's MeshFilter that ShowMesh writes them into.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class ParametricPrimitive : MonoBehaviour
{
	public enum eAlign
	{
		alignX,
		alignY,
		alignZ
	}

	public int _subdivisionsWidth = 16;
	public int _subdivisionsHeight = 16;
	public eAlign _align = eAlign.alignY;
	public bool _invert = false;
	public bool _invertNormal = false;

	protected int subdivisionsWidth;
	protected int subdivisionsHeight;
	protected eAlign align;
	protected bool invert;
	protected bool invertNormal;

	protected List<Vector3> newVertices = new List<Vector3>();
	protected List<Vector3> newNormals = new List<Vector3>();
	protected List<Vector2> newUV = new List<Vector2>();
	protected List<int> newTriangles = new List<int>();
	protected Vector3 normal;

	protected Mesh mesh;
	protected MeshFilter meshFilter;

	protected virtual void Awake()
	{
		meshFilter = GetComponent<MeshFilter>();
		if (meshFilter == null)
		{
			meshFilter = gameObject.AddComponent<MeshFilter>();
		}
		if (GetComponent<MeshRenderer>() == null)
		{
			gameObject.AddComponent<MeshRenderer>();
		}
		mesh = new Mesh();
		mesh.name = getName();
	}

	public virtual void Reset()
	{
		_subdivisionsWidth = 16;
		_subdivisionsHeight = 16;
		_align = eAlign.alignY;
		_invert = false;
		_invertNormal = false;
	}

	public abstract void ShowMesh();

	protected virtual string getName()
	{
		return "ParametricPrimitive";
	}
}
