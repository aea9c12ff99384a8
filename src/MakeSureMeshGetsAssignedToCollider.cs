/*
 * Added by the skin loader beside a MeshCollider whose mesh is loaded later: as soon as the object's
 * MeshFilter holds a mesh, the collider gets that mesh and this component removes itself.
 */
using UnityEngine;

public class MakeSureMeshGetsAssignedToCollider : MonoBehaviour
{
	void Update()
	{
		MeshCollider meshCollider = GetComponent<MeshCollider>();
		MeshFilter meshFilter = GetComponent<MeshFilter>();
		if (meshCollider != null && (meshFilter == null || meshFilter.sharedMesh == null))
			return;
		if (meshCollider != null)
			meshCollider.sharedMesh = meshFilter.sharedMesh;
		Destroy(this);
	}
}
