/*
 * Small math helpers for the game's own code: a plain, unclamped Vector3 lerp done component by component.
 */
using UnityEngine;

public static class MathS
{
	public static Vector3 Vector3Lerp(Vector3 a, Vector3 b, float t)
	{
		return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
	}
}
