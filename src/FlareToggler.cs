/*
 * Turns this GameObject's FlareLayer behaviour on or off whenever an EnableFlare message arrives,
 * doing nothing if there is none.
 */
using UnityEngine;

public class FlareToggler : MonoBehaviour {

	void OnEnable()
	{
		Messenger<bool>.AddListener ("EnableFlare", OnEnableFlare);
	}
	
	void OnDisable()
	{
		Messenger<bool>.RemoveListener ("EnableFlare", OnEnableFlare);
	}
	
	void OnEnableFlare( bool show )
	{
		Behaviour flareLayer = (Behaviour)this.gameObject.GetComponent( "FlareLayer" );
		if( flareLayer != null ){
			flareLayer.enabled = show;
		}
	}
}
