/*
 * Draws the mesh a second time with an extra material by copying all triangles into a second
 * submesh and giving the renderer one material per submesh.
 */
using UnityEngine;

public class AddSubmesh : MonoBehaviour {

	public Material subMeshMaterial;

	void Start() {
		Mesh mesh = GetComponent<MeshFilter>().mesh;
		mesh.subMeshCount = 2;
		
		mesh.SetTriangles(mesh.triangles, 1);
		
		Renderer renderer = GetComponent<Renderer>();
		Material material = renderer.material;
		renderer.materials = new Material[] { material, subMeshMaterial } ;
	}
	
}
