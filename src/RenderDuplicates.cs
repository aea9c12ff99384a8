/*
 * Draws the meshes under this object again at each offset, without extra GameObjects. Init (called by
 * the owner once it has built its children, see MountainManager) collects the child meshes; each frame
 * every visible one is drawn once more per offset with its own material.
 */
using UnityEngine;

public class RenderDuplicates : MonoBehaviour
{
	public Vector3[] offsets;

	private MeshFilter[] filters;
	private Renderer[] renderers;

	public void Init()
	{
		filters = GetComponentsInChildren<MeshFilter>();
		renderers = new Renderer[filters.Length];
		for (int i = 0; i < filters.Length; i++)
		{
			renderers[i] = filters[i].GetComponent<Renderer>();
		}
	}

	void LateUpdate()
	{
		if (filters == null || offsets == null)
		{
			return;
		}
		for (int i = 0; i < filters.Length; i++)
		{
			if (filters[i] == null || renderers[i] == null || !renderers[i].enabled || filters[i].sharedMesh == null)
			{
				continue;
			}
			Transform t = filters[i].transform;
			foreach (Vector3 offset in offsets)
			{
				Graphics.DrawMesh(filters[i].sharedMesh, t.position + offset, t.rotation, renderers[i].sharedMaterial, filters[i].gameObject.layer);
			}
		}
	}
}
