/*
 * Disables every listed post-processing component at start when the quality level is below 2, and
 * leaves them as they are otherwise.
 */
using UnityEngine;

public class PostProcessingDetailController : MonoBehaviour {
	public MonoBehaviour[] postProcessors;
	
	
	// Use this for initialization
	void Start () {
		if( QualitySettings.GetQualityLevel() < 2 )
		{
			for( int i =0 ; i < postProcessors.Length; i++)
			{
				postProcessors[i].enabled = false;
			}
		}
	}
	
}
