/*
 * Another instance of a skin's thruster: it shows the same trail mesh as its thrusterParent.
 */
using UnityEngine;

public class ThrusterClone : MonoBehaviour
{
	public Thruster thrusterParent;

	private MeshFilter meshFilter;

	void LateUpdate()
	{
		if (thrusterParent == null || thrusterParent.mesh == null)
		{
			return;
		}
		if (meshFilter == null)
		{
			meshFilter = GetComponent<MeshFilter>();
		}
		if (meshFilter != null && meshFilter.sharedMesh != thrusterParent.mesh)
		{
			meshFilter.sharedMesh = thrusterParent.mesh;
		}
	}
}
