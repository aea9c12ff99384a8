/*
 * Keeps this object's material in the given render queue. While enabled it puts the renderer's shared
 * material back into renderQueue each frame; other scripts read the value to apply it to materials
 * they swap in, and disable this one when they take over the material.
 */
using UnityEngine;

public class SetMaterialRenderQueue : MonoBehaviour
{
	public int renderQueue = 3000;

	public int GetRenderQueue()
	{
		return renderQueue;
	}

	void Start()
	{
		Apply();
	}

	void Update()
	{
		Apply();
	}

	void Apply()
	{
		Renderer r = GetComponent<Renderer>();
		if (r != null && r.sharedMaterial != null && r.sharedMaterial.renderQueue != renderQueue)
		{
			r.sharedMaterial.renderQueue = renderQueue;
		}
	}
}
