// Stand-in for the SilverLining sky asset: keeps the sky, time and cloud settings it is given, draws nothing.
using UnityEngine;

public partial class SilverLining : MonoBehaviour
{
	public double latitude, longitude;
	public int month, hour, minutes;
	public Vector3 windVelocity;
	public bool hasCumulusClouds, hasCirrusClouds;
	public float cumulusCoverage;
	public Vector3 cumulusPosition, cumulusDimensions, cirrusPosition;
}
