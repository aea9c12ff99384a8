/*
 * Keeps the scene's ambient light on the highway colour under the playhead, or on its inverse, once a
 * skin's "ambientlight" option picks one of those modes (SceneManager calls SetNewColorMode). Until
 * then the ambient light is left to whatever the skin set.
 */
using UnityEngine;

public class SetAmbientLight : MonoBehaviour
{
	public enum ColorMode { highway, highwayinverted }

	private ColorMode colorMode;
	private bool following;

	public void SetNewColorMode(ColorMode mode)
	{
		colorMode = mode;
		following = true;
	}

	void Update()
	{
		if (!following || Highway.Instance.rings == null || Highway.Instance.rings.Length == 0)
			return;
		RenderSettings.ambientLight = colorMode == ColorMode.highway ? GlobalColors.HighwayColor : GlobalColors.HighwayColorInverse;
	}
}
