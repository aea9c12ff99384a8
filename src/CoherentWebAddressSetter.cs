/*
 * Points the Coherent UI view on its object at webAddress when it starts. Until that page has
 * finished loading, blockOverlayURL_Catcher is set, so the overlay catcher does not take the
 * navigation for a link the player clicked.
 */
using UnityEngine;
using Coherent.UI;

public class CoherentWebAddressSetter : MonoBehaviour
{
	public static bool blockOverlayURL_Catcher;
	public string webAddress;

	void Start()
	{
		CoherentUIView view = GetComponent<CoherentUIView>();
		if (view == null || string.IsNullOrEmpty(webAddress))
			return;
		if (view.Listener != null)
		{
			blockOverlayURL_Catcher = true;
			view.Listener.StopLoading += () => { blockOverlayURL_Catcher = false; };
		}
		view.Page = webAddress;
	}

	void OnDestroy()
	{
		blockOverlayURL_Catcher = false;
	}
}
