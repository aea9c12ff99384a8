/*
 * Keeps a quad in front of the spectator camera at the depth of the headset or the nearer hand
 * shield, and scales it to cover a set fraction of that camera's view. Each frame it also passes
 * the tracked world positions to the quad's shared material. Start restores the camera's local
 * pose and the plane distance from PlayerPrefs. In the editor, a coroutine then writes them back
 * every half second.
 */
using UnityEngine;
using System.Collections;


public class GreenScreenCamSync : MonoBehaviour
{
    public Transform hmd;
    public Transform rightShield;
    public Transform leftShield;
    public Camera spectatorCam;
    public Camera leftShieldCamera;
    public Camera rightShieldCamera;
    public Transform webcamQuadForLeftShield;
    public float subFrameHorizonalsize = 0.75f;
    public float subFrameVerticalSize = 1.0f;
    public float distanceFromCamera = 1.6f;
    public bool useRightShieldForDistance_wOffset = true;
    /// <summary>
    /// When true, Start restores nothing and LateUpdate skips the shader vectors, but the quad is
    /// still placed and sized.
    /// </summary>
    public bool dumbScreenOnly = false;
    Material surfaceMat;

    void Start()
    {

        if (!dumbScreenOnly)
        {
            spectatorCam.transform.localPosition = new Vector3(
                PlayerPrefs.GetFloat("VRGreenscreenCamX", 0f),
                PlayerPrefs.GetFloat("VRGreenscreenCamY", 0f),
                PlayerPrefs.GetFloat("VRGreenscreenCamZ", 0f));

            spectatorCam.transform.localRotation = new Quaternion(
                PlayerPrefs.GetFloat("VRGreenscreenCam_qrotX", 0f),
                PlayerPrefs.GetFloat("VRGreenscreenCam_qrotY", 0f),
                PlayerPrefs.GetFloat("VRGreenscreenCam_qrotZ", 0f),
                PlayerPrefs.GetFloat("VRGreenscreenCam_qrotW", 1f));


            // A missing key gives 0, and LateUpdate treats any value of 0 or more as a fixed
            // distance.
            distanceFromCamera = PlayerPrefs.GetFloat("VRGreenscreenCam_superImposedDistance", 0f);


            if (Application.isEditor)
            {
                // Saving runs only in the editor, so a build reads whatever the editor last
                // stored.
                StartCoroutine(SaveGreenScreenStatePeriodically());
            }
        }




    }



    IEnumerator SaveGreenScreenStatePeriodically()
    {
        while (true)
        {

            // A realtime wait keeps the saves going even when Time.timeScale is 0.
            yield return new WaitForSecondsRealtime(0.5f);

            PlayerPrefs.SetFloat("VRGreenscreenCamX", spectatorCam.transform.localPosition.x);
            PlayerPrefs.SetFloat("VRGreenscreenCamY", spectatorCam.transform.localPosition.y);
            PlayerPrefs.SetFloat("VRGreenscreenCamZ", spectatorCam.transform.localPosition.z);
            PlayerPrefs.SetFloat("VRGreenscreenCam_qrotX", spectatorCam.transform.localRotation.x);
            PlayerPrefs.SetFloat("VRGreenscreenCam_qrotY", spectatorCam.transform.localRotation.y);
            PlayerPrefs.SetFloat("VRGreenscreenCam_qrotZ", spectatorCam.transform.localRotation.z);
            PlayerPrefs.SetFloat("VRGreenscreenCam_qrotW", spectatorCam.transform.localRotation.w);
            PlayerPrefs.SetFloat("VRGreenscreenCam_superImposedDistance", distanceFromCamera);

        }

    }


    void LateUpdate()
    {

        if (!dumbScreenOnly)
        {

            if (surfaceMat == null)
            {
                // The shared material is changed, so every renderer using it sees the same
                // vectors.
                surfaceMat = this.gameObject.GetComponent<Renderer>().sharedMaterial;
            }

            surfaceMat.SetVector("_HMD_World", hmd.position);
            surfaceMat.SetVector("_RightHand_World", rightShield.position);
            surfaceMat.SetVector("_LeftHand_World", leftShield.position);
        }




        // The headset's straight-line distance is only a default: a non-negative
        // distanceFromCamera replaces it, and the branch below replaces it again.
        float distFromCamToAttachedPlane = Vector3.Distance(hmd.position, spectatorCam.transform.position);

        if (distanceFromCamera >= 0)
        {
            distFromCamToAttachedPlane = distanceFromCamera;
        }


        float distToOtherPlane = Mathf.Infinity;

        if (useRightShieldForDistance_wOffset)
        {
                        
            // A plane facing the camera through the shield, hit by a ray along the camera's
            // forward axis, gives the shield's depth along the view. A shield 2 m ahead and 1 m to
            // the side gives 2, not about 2.24.
            Plane rightPlane = new Plane(-spectatorCam.transform.forward, rightShield.position);
            float distanceToRightShieldPoint = 1.6f;

            if (rightPlane.Raycast(new Ray(spectatorCam.transform.position, spectatorCam.transform.forward), out distanceToRightShieldPoint))
            {
                distFromCamToAttachedPlane = distanceToRightShieldPoint;
            }
            else
            {
                // The ray misses when the shield lies behind the camera, so the straight-line
                // distance is used instead.
                distFromCamToAttachedPlane = Vector3.Distance(rightShield.position, spectatorCam.transform.position);
            }



            Plane leftPlane = new Plane(-spectatorCam.transform.forward, leftShield.position);

            // If this ray misses, distToOtherPlane stays infinite, and the Min below keeps the
            // right shield's depth.
            if (leftPlane.Raycast(new Ray(spectatorCam.transform.position, spectatorCam.transform.forward), out distanceToRightShieldPoint))
            {
                distToOtherPlane = distanceToRightShieldPoint;
            }


            // The nearer of the two shield depths sets the plane.
            distFromCamToAttachedPlane = Mathf.Min(distToOtherPlane, distFromCamToAttachedPlane);

        }
        else
        {


            Plane plane = new Plane(-spectatorCam.transform.forward, hmd.position);

            float distanceToHMDPoint = 1.6f;
            if (plane.Raycast(new Ray(spectatorCam.transform.position, spectatorCam.transform.forward), out distanceToHMDPoint))
            {

                // In headset mode distanceFromCamera is an offset added to the headset's depth. If
                // the ray misses, the earlier value stays.
                distFromCamToAttachedPlane = distanceToHMDPoint + distanceFromCamera;

            }

            


        }


        


        this.transform.localPosition = new Vector3(0, 0, distFromCamToAttachedPlane);
        
        // The frustum height at depth d is 2·d·tan(fov/2). For example, a 60° field of view at 2 m
        // gives about 2.31.
        float sizeAt = Mathf.Tan(Mathf.Deg2Rad * (spectatorCam.fieldOfView / 2.0f)) * distFromCamToAttachedPlane * 2.0f;
        

        // The width is the height times the aspect ratio. The sub-frame factors then scale each
        // axis, so the 0.75 default covers three quarters of the view's width.
        this.transform.localScale = new Vector3(sizeAt * spectatorCam.aspect * subFrameHorizonalsize, sizeAt * subFrameVerticalSize, 1);


    }
}
