/*
 * Marks an object as wanted only between two graphics levels; WaterSurfaceCubes reads the range and
 * turns itself off outside it.
 */
using UnityEngine;

public class ToggleByGraphicsLevel : MonoBehaviour
{
	public int minGraphicsLevel = 0;
	public int maxGraphicsLevel = 10;
}
