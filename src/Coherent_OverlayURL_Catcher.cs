/*
 * Wires the browser view's events: the view takes focus when created, a busy animation shows and
 * hides while pages load, and navigation to Steam addresses is passed to SteamUserFriends.BrowseTo
 * unless CoherentWebAddressSetter.blockOverlayURL_Catcher is set.
 */
using UnityEngine;
using Coherent.UI;

public class Coherent_OverlayURL_Catcher : MonoBehaviour {

	void Start()
    {
        CoherentUIView v = GetComponent<CoherentUIView>();
        // If the view or its listener is missing at Start, no handler is ever attached.
        if (v != null && v.Listener != null)
        {
            v.OnViewCreated += (View view) =>
            {
                view.SetFocus();
            };

            v.Listener.NavigateTo += OnNavigateTo;
            v.Listener.StartLoading += () =>
            {
                Messenger<int>.Broadcast("ShowBusyAnimation", 0);
            };
            v.Listener.StopLoading += () =>
            {
                Messenger<int>.Broadcast("HideBusyAnimation", 0);
            };
        }
    }

    private void OnNavigateTo(string url)
    {
        // ignore request to navigate URL if it didn't have chance to stop loading yet
        if (CoherentWebAddressSetter.blockOverlayURL_Catcher)
        {
            return;
        }
        else if (url.StartsWith("https://steam") || url.StartsWith("https://store.steam"))
        {
            // Addresses with other prefixes are ignored here.
            SteamUserFriends.instance.BrowseTo(url, false);
        }
    }
}
