/*
 * Destroys its GameObject deadtime seconds after Awake; a deadtime of zero keeps the object.
 */
using UnityEngine;

public class FTIE01_DeadTime : MonoBehaviour {
    public float deadtime;

	// Use this for initialization
	void Awake () {
        if( deadtime != 0 )
        {
            GameObject.Destroy( this.gameObject, deadtime );
        }
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
