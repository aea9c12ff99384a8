/*
 * Each frame points this object at the target, rolled to another transform's up axis when one is
 * given.
 */
using UnityEngine;
public class LookAt : MonoBehaviour {
	// Transform that this GameObject will look at. Configurable in the inspector.
	public Transform target;
	// used to orient the up direction with a different rotation
	public Transform up;
	// Update is called once per frame
	void Update()
	{
		if(target != null)
		{
			if(up != null)
			{
				// Rotating world up by that transform's rotation yields its own up axis.
				Vector3 convertedUp = up.rotation * Vector3.up;
				this.transform.LookAt(target.position, convertedUp);
			}
			else
			{
				this.transform.LookAt(target.position, Vector3.up);	
			}
		}
		else
		{
			if(Application.isEditor)
				Debug.LogError("LookAt failed on:"+gameObject.name);
		}
	}
}
