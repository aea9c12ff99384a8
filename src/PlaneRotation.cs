/*
 * Rotates about local y at one degree per second, independent of frame rate.
 */
using UnityEngine;
 
public class PlaneRotation : MonoBehaviour
{
     void Update ()
     {
         transform.Rotate(new Vector3(0,1,0) * Time.deltaTime);
     }
 }
