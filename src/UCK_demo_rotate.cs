/*
 * Spins the object all the time: Start picks a random orientation and a random speed for each
 * axis, and Update applies those speeds every frame.
 */
using UnityEngine;

public class UCK_demo_rotate : MonoBehaviour
{
    public Vector3 rotationSpeed = new Vector3();
    private const float rotationSpeedCoef = 20;

	void Start()
	{
        transform.rotation = Random.rotation;
        // Each axis gets a speed between -20 and 20 degrees per second.
        rotationSpeed.x = Random.Range(-rotationSpeedCoef, rotationSpeedCoef);
        rotationSpeed.y = Random.Range(-rotationSpeedCoef, rotationSpeedCoef);
        rotationSpeed.z = Random.Range(-rotationSpeedCoef, rotationSpeedCoef);
	}
	
	void Update () 
	{
        // Multiplying by deltaTime keeps the spin rate independent of frame rate.
        transform.Rotate(Vector3.left * rotationSpeed.x * Time.deltaTime);
        transform.Rotate(Vector3.up * rotationSpeed.y * Time.deltaTime);
        transform.Rotate(Vector3.forward * rotationSpeed.z * Time.deltaTime);
	}
}
