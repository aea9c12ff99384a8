/*
 * A colour as hue, saturation and brightness (each 0..1) plus alpha, made from an RGB Color.
 */
using UnityEngine;

public struct HSBColor
{
	public float h;
	public float s;
	public float b;
	public float a;

	public HSBColor(Color color)
	{
		float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
		float min = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
		float delta = max - min;
		h = 0f;
		if (delta > 0f)
		{
			if (max == color.r)
				h = (color.g - color.b) / delta;
			else if (max == color.g)
				h = 2f + (color.b - color.r) / delta;
			else
				h = 4f + (color.r - color.g) / delta;
			h /= 6f;
			if (h < 0f)
				h += 1f;
		}
		s = max > 0f ? delta / max : 0f;
		b = max;
		a = color.a;
	}
}
