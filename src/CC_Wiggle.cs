/*
 * Distorts the camera image by passing an advancing timer and a scale to the effect material and
 * blitting through it each frame.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Colorful/Wiggle")]
public class CC_Wiggle : CC_Base
{
	public float timer;
	public float speed = 1.0f;
	public float scale = 12.0f;
	public bool autoTimer = true;

	void Update()
	{
		// With autoTimer off, timer keeps whatever value other code assigns.
		if(autoTimer) timer += speed * Time.deltaTime;
	}

	void OnRenderImage (RenderTexture source, RenderTexture destination) {
		material.SetFloat("_Timer", timer);
		material.SetFloat("_Scale", scale);

		Graphics.Blit(source, destination, material);
	}
}
