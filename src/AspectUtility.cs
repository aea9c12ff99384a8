/*
 * The 16:9 picture inside the window: its size in pixels and its offset from the window's corner
 * (bars left and right on a wider window, top and bottom on a taller one). The uic_ values are the
 * same picture as seen by the UI clip camera, which letterboxes the same way.
 */
using UnityEngine;

public static class AspectUtility
{
	const float wantedAspect = 16f / 9f;

	public static float screenWidth { get { return Mathf.Min(Screen.width, Screen.height * wantedAspect); } }
	public static float screenHeight { get { return Mathf.Min(Screen.height, Screen.width / wantedAspect); } }
	public static float xOffset { get { return (Screen.width - screenWidth) / 2f; } }
	public static float yOffset { get { return (Screen.height - screenHeight) / 2f; } }

	public static float uic_screenWidth { get { return screenWidth; } }
	public static float uic_screenHeight { get { return screenHeight; } }
	public static float uic_xOffset { get { return xOffset; } }
	public static float uic_yOffset { get { return yOffset; } }
}
