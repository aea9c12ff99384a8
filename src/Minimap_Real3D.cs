using System;
using UnityEngine;

	
public class Minimap_Real3D : MonoBehaviour
{
    public Surfer surfer;
    public Camera cam;
    public GameObject surferMarker;
    public float camX;
    public float camExtraZ; //This is the amount that the camera is backed up to account for




    private TrackServer.Node[] rings;

    public float yScreenOffset = -0.03f;
    public float maxScreenSizePercentage = 0.3f;

    private bool hasStarted = false;



    // Use this for initialization
    private void OnEnable()
    {
        Messenger.AddListener("GameplayStart", new Callback(this.OnGameplayStart));
    }

    private void OnDisable()
    {
        Messenger.RemoveListener("GameplayStart", new Callback(this.OnGameplayStart));
    }

    private void OnGameplayStart()
    {
        this.rings = Highway.Instance.rings;
        this.hasStarted = true;
    }


	public Transform minimapMarker;
    // Update is called once per frame
    private void Update()
    {
        if (!this.hasStarted)
        {
            return;
        }
        float ringPos = SongSync.Playhead.ringPos;
        int ring = (int)ringPos; //floats to int just drops the remainder
        int nextRing = Mathf.Min(this.rings.Length - 1, ring + 1);
        Vector3 startPos = this.rings[ring].straightPos;
        Vector3 endPos = this.rings[nextRing].straightPos;
        Vector3 markerPos = Vector3.Lerp(startPos, endPos, ringPos - (float)ring);
        if (surfer.isJumping)
        {
            markerPos.y += surfer.jumpHeight;
        }
        cam.transform.localPosition = new Vector3(camX, markerPos.y, markerPos.z + camExtraZ);
        this.surferMarker.transform.localPosition = markerPos;

        float proposedWidth = Mathf.Min(minimapMarker.transform.localPosition.x * 2, maxScreenSizePercentage);
        float proposedHeight = Mathf.Min((1 - ((minimapMarker.transform.localPosition.y + yScreenOffset))) * 2, maxScreenSizePercentage); //RECTS are weird, top and left corner starts, bottom and right corner contract, because of course that's how they work
        proposedWidth = Math.Min(proposedWidth, proposedHeight);
        proposedHeight = Math.Min(proposedWidth, proposedHeight);
        cam.rect = new Rect(minimapMarker.transform.localPosition.x - proposedWidth * 0.5f, minimapMarker.transform.localPosition.y + yScreenOffset - proposedHeight * 0.5f, proposedWidth, proposedHeight); 

    }
}
