/*
 * Keeps its object only between two graphics levels: at start, outside the range the object is
 * switched off. WaterSurfaceCubes also reads the range and turns itself off outside it.
 */
using UnityEngine;

public class ToggleByGraphicsLevel : MonoBehaviour
{
	public int minGraphicsLevel = 0;
	public int maxGraphicsLevel = 10;

	void Start()
	{
		long level = Game.Instance.graphicsLevel;
		if (level > maxGraphicsLevel || level < minGraphicsLevel)
			gameObject.SetActive(false);
	}
}
