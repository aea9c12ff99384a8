/*
 * Shows this object's renderer only while the hand is far enough from the headset and offset to
 * one side in world x.
 */
using UnityEngine;

public class HideByTransformState : MonoBehaviour {
	public Transform hmd;
	public Transform relevantHand;
	public float minRadialDist = 0.5f;
	public float minXDelta = 0.1f;
	public float maxXDelta = 9.0f;
	Renderer myRenderer;
	
	void  Start ()
	{
		myRenderer = gameObject.GetComponent<Renderer>();
	}
	
	void  Update ()
	{
		float handXDelta = relevantHand.position.x - hmd.position.x;
		
		float radialDist = Vector3.Distance(hmd.position, relevantHand.position);
		
		// Hidden by default; for example, a hand 0.6 away with an x offset of 0.05 stays hidden.
		myRenderer.enabled = false;
		if (radialDist >= minRadialDist &&
			handXDelta > minXDelta && 
			handXDelta < maxXDelta)
		{
			myRenderer.enabled = true;
		}
	}
}
