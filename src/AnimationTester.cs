/*
 * Resets game speed to normal, then restarts this object's animation on the thumbsup clip at
 * startup.
 */
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif

public class AnimationTester : MonoBehaviour 
{
	// Use this for initialization
	void Start () 
	{
		Time.timeScale = 1f;
		GetComponent<Animation>().Stop();
		GetComponent<Animation>().Play("thumbsup");				
	}
		
	// Update is called once per frame
	void Update () 
	{
	
	}
}
