/*
 * Turns on input for the Coherent UI view on the same GameObject, once at start.
 */
using UnityEngine;


 
public class InputForward : MonoBehaviour 
{
	// Use this for initialization
	void Start () 
	{
		var coherentUI = GetComponent<CoherentUIView>();
		// Without that view, only an error is logged and input stays unchanged.
		if(coherentUI == null)
		{
			Debug.LogError("The GameObject must have a CoherentUIView component!");
			return;
		}
		
		coherentUI.ReceivesInput = true;
	}
	
	// Update is called once per frame
	void Update () 
	{
		
	}
}
