/*
 * Subscribes to the "ControllerDisconnected" message only while enabled and answers each message
 * by calling TogglePauseOn on a pause manager, trying the assigned field before the same object's
 * component.
 */
using UnityEngine;
using UnityEngine.Assertions;

public class ControllerDisconnect : MonoBehaviour {

    /// <summary>
    /// May be left null; the lookup result is never stored back here, so every message repeats it.
    /// </summary>
    public PauseScreenManager pauser;

    private void OnEnable()
    {
        Messenger.AddListener("ControllerDisconnected", OnControllerDisconnected);
    }

    private void OnDisable()
    {
        // Must use the same handler as OnEnable so a disabled component stops receiving messages.
        Messenger.RemoveListener("ControllerDisconnected", OnControllerDisconnected);
    }

    // Show Paused Screen when controller is disconnected
    void OnControllerDisconnected()
    {

        Logger.Log("ControllerDisconnected message received by ControllerDisconnect.cs");

        if (pauser != null)
        {
            pauser.TogglePauseOn();
        }
        else
        {
            // Find the instance that holds the manager on this object
            PauseScreenManager tempPauser = gameObject.GetComponent<PauseScreenManager>();
            if (tempPauser != null)
            {
                Logger.Log("PauseScreenManager found");
                tempPauser.TogglePauseOn();
            }
            else
            {
                // Nothing is paused in this case.
                Logger.Log("PauseScreenManager NOT found");
            }
        }
    }

}
