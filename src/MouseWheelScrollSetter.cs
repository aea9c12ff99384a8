/*
 * Turns mouse-wheel scrolling on for a set of UIScrollList components only while HubManager is in
 * the state stored in myType, and off for every list otherwise. In the songs state it gives the
 * wheel to one of the first two lists, chosen by where the mouse is in world X, as seen through
 * the camera tagged "NavBarCam", compared against threshold. In any other matching state every
 * list scrolls at factor 100.
 */
using UnityEngine;

public class MouseWheelScrollSetter : MonoBehaviour
{
	public enum MWSSMode
	{
		SongBrowser,
		SkinBrowser,
		ModeBrowser,
        Hub
	}

	public HubManager.HubState myType;
	public UIScrollList[] lists;
	public float threshold;
	public float mouseWorldX_out;

    private Camera cam;

    /// <summary>
    /// Looks up the camera only while none is cached; when several cameras carry the tag, the loop
    /// keeps the last one.
    /// </summary>
    private void AcquireRenderCameraIfNeeded()
    {
        if (cam != null)
            return;

        for(int i = 0; i < Camera.allCamerasCount; i++ )
        {
            if (Camera.allCameras[i].tag == "NavBarCam")
                cam = Camera.allCameras[i];
        }
    }

	void  Update ()
	{
		if (myType == HubManager.currentState)
		{
            // The songs state needs at least two lists; lists[0] scrolls left of threshold and
            // lists[1] right of it, e.g. threshold 0 with mouse world X 2.5 scrolls lists[1].
            if (myType == HubManager.HubState.songs)
            {
                if (!cam)
                    AcquireRenderCameraIfNeeded();

                mouseWorldX_out = cam.ScreenToWorldPoint(Input.mousePosition).x;

                if (mouseWorldX_out > threshold)
                {
                    lists[1].scrollWheelFactor = 100f;
                    lists[0].scrollWheelFactor = 0f;
                }
                else
                {
                    lists[0].scrollWheelFactor = 100f;
                    lists[1].scrollWheelFactor = 0f;
                }
            }
            else
            {
                for (int x = 0; x < lists.Length; x++)
                {
                    lists[x].scrollWheelFactor = 100;
                }
            }
		}
		else
		{
			for (int x = 0; x < lists.Length; x++)
			{
				lists[x].scrollWheelFactor = 0f;
			}
		}
	}
}
