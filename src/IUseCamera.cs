/*
 * Declares a contract for objects that hold a settable Unity camera for rendering.
 */
using UnityEngine;

public interface IUseCamera
{
	Camera RenderCamera { get; set; }
	void SetCamera();
	void SetCamera(Camera c);
}
