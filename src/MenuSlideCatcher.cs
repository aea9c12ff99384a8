/*
 * Sits on a menu slider and takes the gamepad's left/right "slide" message, moving the slider one
 * step (or a tenth when it has no steps).
 */
using UnityEngine;

public class MenuSlideCatcher : MonoBehaviour
{
	public UISlider slider;

	void slide(int direction)
	{
		if (slider == null)
			return;
		float step = slider.steps > 1 ? 1f / (slider.steps - 1) : 0.1f;
		slider.Value = Mathf.Clamp01(slider.Value + direction * step);
	}
}
