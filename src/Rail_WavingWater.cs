/*
 * Marks a skin's waving water rail; waveCompression is how much the waves are squeezed along the
 * track, which the wake and the floating blocks use to find the water height.
 */
using UnityEngine;

public class Rail_WavingWater : MonoBehaviour
{
	public float waveCompression = 0.45f;
}
