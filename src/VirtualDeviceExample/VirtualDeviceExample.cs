/*
 * On enable, creates an InControl VirtualDevice and attaches it when InputManager runs its setup;
 * on disable, detaches it. Each frame, the active device's sticks rotate the two objects, and its
 * action buttons pick the left object's colour.
 */
using UnityEngine;
using InControl;

namespace VirtualDeviceExample
{
	[AddComponentMenu( "Input Manager/Examples/Custom InputDevice Example" )]
	public class VirtualDeviceExample : MonoBehaviour
	{
		public GameObject leftObject;
		public GameObject rightObject;
		
		VirtualDevice virtualDevice;
		
		void OnEnable()
		{
			// First, create our virtual device.
			virtualDevice = new VirtualDevice();
			
			// Now attach our device to the InputManager during its Setup lifecycle event.
			InputManager.OnSetup += AttachVirtualDevice;
		}
		
		
		void AttachVirtualDevice()
		{
			// Attaching inside the OnSetup handler adds the device once InputManager runs its
			// setup, not at once.
			InputManager.AttachDevice( virtualDevice );
		}
		
		
		void OnDisable()
		{
			InputManager.OnSetup -= AttachVirtualDevice;
			InputManager.DetachDevice( virtualDevice );
		}
		

		void Update()
		{
			// Input comes from whichever device InputManager reports as active, which need not be
			// the virtual one.
			var inputDevice = InputManager.ActiveDevice;
			
			// The rate is 500 degrees per second at full deflection, scaled by deltaTime. Example:
			// a stick at 0.5 and 60 fps gives 500 × 0.0167 × 0.5 ≈ 4.2 degrees per frame.
			leftObject.transform.Rotate( Vector3.down, 500.0f * Time.deltaTime * inputDevice.LeftStickX, Space.World );
			leftObject.transform.Rotate( Vector3.right, 500.0f * Time.deltaTime * inputDevice.LeftStickY, Space.World );
			
			rightObject.transform.Rotate( Vector3.down, 500.0f * Time.deltaTime * inputDevice.RightStickX, Space.World );
			rightObject.transform.Rotate( Vector3.right, 500.0f * Time.deltaTime * inputDevice.RightStickY, Space.World );

			// Later checks overwrite earlier ones, so with several buttons held, the last pressed
			// in this order wins: Action4 yellow beats all.
			Color color = Color.white;
			if (inputDevice.Action1.IsPressed)
			{
				color = Color.green;
			}
			if (inputDevice.Action2.IsPressed)
			{
				color = Color.red;
			}
			if (inputDevice.Action3.IsPressed)
			{
				color = Color.blue;
			}
			if (inputDevice.Action4.IsPressed)
			{
				color = Color.yellow;
			}
			// Only the left object is tinted, and it turns white again on any frame with no action
			// button held.
			leftObject.GetComponent<Renderer>().material.color = color;
		}
	}
}
