/*
 * Each frame moves this object to attachPoint's viewport position as seen by cam.
 */
using UnityEngine;

public class TranslateToScreenSpace : MonoBehaviour
{
	public Transform attachPoint;
	public Camera cam;
	
	void Update()
	{
		transform.position = cam.WorldToViewportPoint( attachPoint.position );
	}

}
