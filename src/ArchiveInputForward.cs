/*
 * Turns on input delivery for the CoherentUIView on the same GameObject at start, logging an error
 * and doing nothing if that component is absent.
 */
using UnityEngine;

public class ArchiveInputForward : MonoBehaviour
{
    void Start()
    {
        CoherentUIView view = GetComponent<CoherentUIView>();
        if(view == null)
        {
            Debug.LogError("The GameObject must have a CoherentUIView component!");
            return;
        }
        // Inputs needs to be forwarded manually for Archive
        view.ReceivesInput = true;
    }

    void Update()
    {
        
    }
}
