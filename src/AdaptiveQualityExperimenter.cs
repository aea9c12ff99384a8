/*
 * Holds a viewport scale value for other code to read and does nothing itself.
 */
using UnityEngine;

public class AdaptiveQualityExperimenter : MonoBehaviour {
	
	public float renderViewportScale = 1.0f;
	
}
