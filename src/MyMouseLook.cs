/*
 * Rotates the object from mouse movement while rotation is on: yaw, pitch or both, depending on
 * axes. A Builder component on the same object decides whether the cursor is locked; without one,
 * rotation stays on. Otherwise holding the right mouse button turns rotation on, hiding and
 * locking the cursor unless the selected mode's path contains "visualizer", and releasing it
 * restores the cursor.
 */
using UnityEngine;

[AddComponentMenu("Camera-Control/TerraVol Mouse Look")]
public class MyMouseLook : MonoBehaviour
{
	public enum RotationAxes { MouseXAndY = 0, MouseX = 1, MouseY = 2 }
	public RotationAxes axes = RotationAxes.MouseXAndY;
	public float sensitivityX = 15F;
	public float sensitivityY = 15F;

	public float minimumX = -360F;
	public float maximumX = 360F;

	public float minimumY = -60F;
	public float maximumY = 60F;

	float rotationY = 0F;
    public bool rotateOn = false;
    bool lockCursor = false;

	void  Update (){

		// lockCursor is reset to true every frame, and wasLocked keeps the previous frame's value
		// for the release branch below.
		bool wasLocked = lockCursor;
		lockCursor = true;

		Builder builder = (Builder) GetComponent(typeof(Builder));
		if (builder != null)
		{
			lockCursor = builder.LockCursor;
		}

		if (lockCursor)
		{
        	rotateOn = true;
        }
        else if (Input.GetMouseButtonDown(1))
		{
        	rotateOn = true;


			if (!ModeSelect.selectedModeScript.relativePath.Contains("visualizer"))
			{
		      	Cursor.visible = false;
		        Screen.lockCursor = true;
			}
		}
		else if (wasLocked || Input.GetMouseButtonUp (1))
		{
			rotateOn = false;
  			Cursor.visible = true;
        	Screen.lockCursor = false;
		}

        if (rotateOn)
		{
            if (axes == RotationAxes.MouseXAndY)
			{
                // Yaw is read back from the transform each frame while pitch accumulates in
                // rotationY and is clamped, e.g. 55 plus 10 becomes 60 with the default maximum.
                float rotationX = transform.localEulerAngles.y + Input.GetAxis("Mouse X") * sensitivityX;
				
                rotationY += Input.GetAxis("Mouse Y") * sensitivityY;
                rotationY = Mathf.Clamp (rotationY, minimumY, maximumY);
				
                transform.localEulerAngles = new Vector3(-rotationY, rotationX, 0);
            }
            else if (axes == RotationAxes.MouseX)
			{
                transform.Rotate(0, Input.GetAxis("Mouse X") * sensitivityX, 0);        
            }
            else
			{
                rotationY += Input.GetAxis("Mouse Y") * sensitivityY;
                rotationY = Mathf.Clamp (rotationY, minimumY, maximumY);
				
                transform.localEulerAngles = new Vector3(-rotationY, transform.localEulerAngles.y, 0);
            }
        }
    }
	
	/// <summary>
	/// Freezing a Rigidbody's rotation keeps physics from changing the rotation this script sets.
	/// </summary>
	void  Start (){
		// Make the rigid body not change rotation
   		if (GetComponent<Rigidbody>())
			GetComponent<Rigidbody>().freezeRotation = true;
	}
}
