/*
 * Generates a UV sphere mesh from latitude rows and longitude columns. Update watches the
 * inspector values and, when one changes, copies it into its working field and calls ShowMesh.
 * ShowMesh clamps those working values and fills the vertex, normal, UV and index lists from the
 * base class. It then hands the lists to the mesh on the MeshFilter.
 */
using UnityEngine;

/// <summary>
/// ExecuteInEditMode lets Update run in the editor too, so editing inspector values rebuilds the
/// sphere without entering play mode.
/// </summary>
[System.Serializable]
[ExecuteInEditMode]
[AddComponentMenu("Primitives/Sphere")]

public class ParametricSphere:ParametricPrimitive
{
	/// <summary>
	/// Inspector-facing radius; a difference from the applied copy below is what triggers a
	/// rebuild.
	/// </summary>
	public float _radius = 1.0f;
	
	/// <summary>
	/// Last-applied radius that ShowMesh actually reads and may clamp to 0.
	/// </summary>
	protected float radius = 1.0f;
	
	protected void Update()
	{
		// Each underscore field is compared with its applied copy, so the mesh is rebuilt only
		// when a setting changes, not every frame.
		if(subdivisionsHeight != _subdivisionsHeight ||
		   subdivisionsWidth != _subdivisionsWidth ||
		   align != _align ||
		   invert != _invert ||
		   invertNormal != _invertNormal ||
		   radius != _radius)
		{
			// The copies must be assigned before ShowMesh because it reads only the non-underscore
			// values.
			subdivisionsHeight = _subdivisionsHeight;
			subdivisionsWidth = _subdivisionsWidth;
			align = _align;
			invert = _invert;
			invertNormal = _invertNormal;
			radius = _radius;
			ShowMesh();
		}
	}
	
	public override void Reset ()
	{
		base.Reset ();
		
		_radius = 1;
	}
	
	public override void ShowMesh ()
	{
		// If subdivision is lower than 3, set it to 3
		if(subdivisionsWidth < 3)
		{
			subdivisionsWidth = 3;
		}

		if(subdivisionsHeight < 3)
		{
			subdivisionsHeight = 3;
		}

		if(radius < 0)
		{
			radius = 0;
		}
	
		// Clear all the lists
		newVertices.Clear();
		newTriangles.Clear();
		newUV.Clear();
		newNormals.Clear();

		// Clearing first lets the new vertex count differ from the old one without the old
		// triangle indices pointing past the new arrays.
		mesh.Clear();
		
		// Example: height 4 and width 8 give deltaU 45 and deltaV 45, so latitudes -90, -45, 0,
		// 45, 90 and longitudes every 45 degrees.
		float deltaU = (180.0f / (float)subdivisionsHeight);
		float deltaV = (360.0f / (float)subdivisionsWidth);
		
		// Invert walks the rows from the opposite pole.
		float currentU = invert == true ? 90.0f:-90.0f;
		float currentV = 0.0f;
		Vector3 v = new Vector3();
		
		// For each row of the mesh
		for(int i = 0; i <= subdivisionsHeight; i++)
		{
			for(int j = 0; j < subdivisionsWidth; j++)
			{
				// Align chooses which axis runs through the poles; the sine of the latitude goes
				// on that axis.
				switch(align)
				{
					case eAlign.alignX:
						v.z = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Cos(currentV*Mathf.Deg2Rad);
						v.x = radius * Mathf.Sin(currentU*Mathf.Deg2Rad);
						v.y = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Sin(currentV*Mathf.Deg2Rad);
					break;
					
					case eAlign.alignZ:
						v.y = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Cos(currentV*Mathf.Deg2Rad);
						v.z = radius * Mathf.Sin(currentU*Mathf.Deg2Rad);
						v.x = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Sin(currentV*Mathf.Deg2Rad);
					break;
					
					//Align Y
					default:
						v.x = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Cos(currentV*Mathf.Deg2Rad);
						v.y = radius * Mathf.Sin(currentU*Mathf.Deg2Rad);
						v.z = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Sin(currentV*Mathf.Deg2Rad);
					break;
				}

				newVertices.Add(v);
				
				// A sphere's normal is its position direction from the centre, flipped when
				// invertNormal is set.
				normal = Vector3.Normalize(v);
				normal *= invertNormal == true ? -1.0f:1.0f;
				
				newNormals.Add(normal);
				
				currentV += deltaV;
			}

			// A seam vertex at longitude 0 is added again, so each row holds width+1 vertices. It
			// shares the first vertex's position but gets UV x = 1, so the texture does not wrap
			// backwards across the last column.
			currentV = 0.0f;
			
			switch(align)
			{
				case eAlign.alignX:
					v.z = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Cos(currentV*Mathf.Deg2Rad);
					v.x = radius * Mathf.Sin(currentU*Mathf.Deg2Rad);
					v.y = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Sin(currentV*Mathf.Deg2Rad);
				break;
					
				case eAlign.alignZ:
					v.y = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Cos(currentV*Mathf.Deg2Rad);
					v.z = radius * Mathf.Sin(currentU*Mathf.Deg2Rad);
					v.x = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Sin(currentV*Mathf.Deg2Rad);
				break;
					
				//Align Y
				default:
					v.x = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Cos(currentV*Mathf.Deg2Rad);
					v.y = radius * Mathf.Sin(currentU*Mathf.Deg2Rad);
					v.z = radius * Mathf.Cos(currentU*Mathf.Deg2Rad) * Mathf.Sin(currentV*Mathf.Deg2Rad);
				break;
			}

			newVertices.Add(v);
	
			normal = Vector3.Normalize(v);
			normal *= invertNormal == true ? -1.0f:1.0f;
			newNormals.Add(normal);
			currentU += invert == true ? -deltaU:deltaU;
		}

		// The UVs follow the same row-major layout of (width+1) by (height+1) vertices.
		Vector2 uv = new Vector2 ();
		for(int j = 0; j <= subdivisionsHeight; j++)
		{
			for(int i = 0; i <= subdivisionsWidth; i++)
			{	
				uv.x = (float)i / (float)(subdivisionsWidth);
				uv.y = (float)j / (float)(subdivisionsHeight);
				
				newUV.Add(uv);
			}
		}

		for(int i = 0; i < subdivisionsHeight; i++)
		{
			for(int j = 0; j < subdivisionsWidth; j++)
			{
				// p1 and p2 start rows i and i+1. p3 is j+1, and the modulo never wraps because
				// j+1 is at most width, so the last quad uses the seam vertex.
				int p1 = i * (subdivisionsWidth+1);
				int p2 = (i+1) * (subdivisionsWidth+1);
				int p3 = (j + 1) % (subdivisionsWidth + 1);
				
				int n1 = p1 + j;
				int n3 = p1 + p3;
				
				// First triangle
				if(i != subdivisionsHeight - 1)
				{
					// The last band skips this triangle because its top row collapses to a pole
					// point; the second triangle is skipped on band 0 for the other pole.
					int n2 = p2 + j;
					int n4 = p2 + p3;
					newTriangles.Add(n1);
		
					// Exactly one of invert or invertNormal flips the facing, so the winding is
					// reversed; setting both cancels out.
					if((invert == false && invertNormal == false) || (invert == true && invertNormal == true))
					{
						newTriangles.Add(n2);
						newTriangles.Add(n4);
					}
					else
					{
						newTriangles.Add(n4);
						newTriangles.Add(n2);
					}
				}
	
				// Second triangle
				if(i != 0)
				{
					int n2 = p2 + p3;
					int n4 = p1 + p3;
					newTriangles.Add(n1);
		
					if((invert == false && invertNormal == false) || (invert == true && invertNormal == true))
					{
						newTriangles.Add(n2);
						newTriangles.Add(n4);
					}
					else
					{
						newTriangles.Add(n4);
						newTriangles.Add(n2);					
					}
				}
			}
		}
		
		// Vertices are set before triangles so that every index is valid when the triangles are
		// assigned.
		mesh.vertices = newVertices.ToArray();
		mesh.triangles = newTriangles.ToArray();
		mesh.uv = newUV.ToArray();
		mesh.normals = newNormals.ToArray();
		
		meshFilter.mesh = mesh;
	}
	
	protected override string getName()
	{
		return "ParametricSphere";
	}
}
