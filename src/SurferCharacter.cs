/*
 * Chooses and toggles the rider's stand and squat mesh renderers. Start picks the skier or surfer
 * pair and points the surfer fields at whichever pair is active, so every later toggle works on
 * it. Messenger events hide the renderers, show the squat one when the camera goes external (a
 * rival always counts as external) and, once gameStarted is set, copy a body prototype's mesh,
 * material, shadows and layer onto the squat renderer.
 */
using UnityEngine;

public class SurferCharacter : MonoBehaviour
{
    public MeshRenderer surferStandRenderer, surferSquatRenderer, surferBoardRenderer, surferBoardTextRenderer;
    public SurferTricks surferTricks;

    public MeshRenderer skierStandRenderer, skierSquatRenderer;

    private bool isCameraExternal = true;

    public bool isRival = false;

    float armRotation;
    bool isJumping;
    bool isTrickCharging;


    void Start()
    {
        // The skier renderers replace the surfer references, so every later method drives the
        // skier meshes.
        if (CharacterManager.Instance.useSkis) {
            surferStandRenderer.enabled = false;
            surferSquatRenderer.enabled = false;
            surferStandRenderer = skierStandRenderer;
            surferSquatRenderer = skierSquatRenderer;
            surferStandRenderer.enabled = true;
            surferSquatRenderer.enabled = false;
        } else {
            skierStandRenderer.enabled = false;
            skierSquatRenderer.enabled = false;
            surferStandRenderer.enabled = true;
            surferSquatRenderer.enabled = false;
        }
    }

    void OnEnable()
    {
        Messenger<int>.AddListener("LevelUp", OnLevelUp);
        Messenger<bool>.AddListener("CameraIsNowExternal", OnCameraIsNowExternal);
        Messenger<bool>.AddListener("HideSurfer", OnHideSurfer);
           
        Messenger<GameObject>.AddListener("BodyPrototypeReady", OnBodyPrototypeReady);
    }
    void OnDisable()
    {
        Messenger<int>.RemoveListener("LevelUp", OnLevelUp);
        Messenger<bool>.RemoveListener("CameraIsNowExternal", OnCameraIsNowExternal);
        Messenger<bool>.RemoveListener("HideSurfer", OnHideSurfer);

        Messenger<GameObject>.RemoveListener("BodyPrototypeReady", OnBodyPrototypeReady);
    }
 

    private Vector3 myHeadStandPosition;
    private Vector3 myHeadSquatPosition;
    private Vector3 myArmStandPosition;
    private Vector3 myArmSquatPosition;

    bool HideMe = false;

    /// <summary>
    /// Passing false only clears the flag; the renderers come back on the next external-camera or
    /// squat call.
    /// </summary>
    void OnHideSurfer(bool dohide)
    {
        HideMe = dohide;
        if (dohide == true) {
            surferStandRenderer.enabled = false;
            surferSquatRenderer.enabled = false;
        }
    }

    void OnCameraIsNowExternal(bool isCameraExternalNew)
    {
        // A rival's renderers ignore the camera switch and stay visible.
        isCameraExternal = isCameraExternalNew || isRival;

        if (!isCameraExternal)
        {
            surferStandRenderer.enabled = false;
            surferSquatRenderer.enabled = false;
        }
        else
        {
            if (!HideMe)
                surferSquatRenderer.enabled = true;
        }
    }

    void OnLevelUp(int newLevel)
    {
    }

    public GameObject proto;
    /// <summary>
    /// Stores the prototype for OnGameplayStart_LateOne and applies it only after gameStarted is
    /// set; Renderer.material and MeshFilter.mesh give the squat renderer its own instances.
    /// </summary>
    public void OnBodyPrototypeReady(GameObject prototype) {
        proto = prototype;

        if (gameStarted) {
            MeshFilter mf = proto.GetComponent<MeshFilter>();
            if (mf != null && mf.mesh != null)
            {
                surferSquatRenderer.gameObject.GetComponent<MeshFilter>().mesh = mf.mesh;
            }
            surferSquatRenderer.material = proto.GetComponent<Renderer>().material;
            surferSquatRenderer.castShadows = proto.GetComponent<Renderer>().castShadows;
            surferSquatRenderer.receiveShadows = proto.GetComponent<Renderer>().receiveShadows;
            surferSquatRenderer.gameObject.layer = proto.gameObject.layer;
        }
    }

    bool gameStarted;
    void OnGameplayStart_LateOne()
    {
        gameStarted = true;
        if (proto != null) {
            OnBodyPrototypeReady(proto);
        }
    }

    public void ChangeColorForTime(Color newColor, float timeToRevert)
    {
    }

    public void SetModelRotation(Quaternion q)
    {
        this.transform.localRotation = q;
    }

    public void SetExtraHeightForWake(float y)
    {
        // Also zeroes the local x and z, pinning the model above its parent's origin.
        this.transform.localPosition = new Vector3(0, y, 0);
    }

    public void SetCharacterAnimationAngles(float modelSpin, bool bLeftOfWake, float desiredLean)
    {
    }

    private void StandUp()
    {
    }

    /// <summary>
    /// Swaps to the squat mesh only while the camera is external, the rider is grounded and not
    /// hidden.
    /// </summary>
    private void Squat() {
        if (isCameraExternal && !isJumping && !HideMe) {
            surferStandRenderer.enabled = false;
            surferSquatRenderer.enabled = true;
        }
    }

    private void MsgJumped()
    {
        isJumping = true;
        isCameraExternal = true;
    }

    private void MsgLanded()
    {
        isCameraExternal = false;
        isJumping = false;
        Squat();
        // StandUp is called by name through Invoke, 0.85 s after landing.
        Invoke("StandUp", 0.85f);
    }

    private void MsgCrashLanded()
    {
        isCameraExternal = false;
        isJumping = false;
    }
}
