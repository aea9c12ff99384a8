/*
 * Moves the object over the XZ plane from the Horizontal and Vertical input axes at Speed times
 * six units per second, leaving its height unchanged.
 */
using UnityEngine;

public class MoveSphereINFINIGRASS : MonoBehaviour
{

public float Speed = 1;

private Transform this_transf;

// Use this for initialization
        void  Start (){

            this_transf = transform;
}
        void  Update (){

            this_transf.position = new Vector3 (this_transf.position.x + Input.GetAxis("Horizontal") * Speed * Time.deltaTime * 6, this_transf.position.y, this_transf.position.z + Input.GetAxis("Vertical") * Speed * Time.deltaTime * 6);
}
}
