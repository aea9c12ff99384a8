/*
 * Left clicks cast a ray up to 500 units from the main camera and report hits to Forcefield
 * components.
 */
using UnityEngine;

public class SimpleGun : MonoBehaviour {
	
	// Update is called once per frame
	void Update () {
		if (Input.GetMouseButtonDown(0))
		{		
			RaycastHit hit;
			if(Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),out hit, 500))
			{				
				// Only the object holding the struck collider is searched, not its parents.
				Forcefield ff = hit.transform.gameObject.GetComponent<Forcefield>();
				
				
				if(ff != null)
				{
					float mode = UnityEngine.Random.Range(-7f, 1f);					
					ff.OnHit(hit.point, mode, 1f);
				}
			}
		}
	}
}
