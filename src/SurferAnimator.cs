/*
 * Poses this skeleton every frame by blending each bone's local position and rotation between
 * same-named bones of separate pose rigs (squat, tall, and optionally normal and trick). Start
 * indexes each pose rig by transform name and walks this object's own hierarchy into a list of
 * blend targets. Update turns the surfer's jump, landing and trick state into a smoothed
 * standHeight and lerps every target from it, then twists the upper arms by strafe and moves the
 * rope points onto the hands. Messenger events start a short landing recovery and copy the body
 * prototype's look onto the third-person renderer once gameplay has started.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SurferAnimator : MonoBehaviour
{
    /// <summary>
    /// Pose rigs whose bones are matched to this skeleton by name; squat and tall are required,
    /// while normal and trick are used only when assigned.
    /// </summary>
    public SurferAnimator squat, normal, tall, trick;
    public Surfer surfer;
    public SurferTricks surferTricks;
    public Renderer thirdPersonRenderer;

    public float heightChangeSpeed = 10;
    /// <summary>
    /// Ranges from -1 (squat pose) to 1 (tall pose); Update snaps it to either end on jump and
    /// landing frames and eases it toward a target otherwise.
    /// </summary>
    public float standHeight;

    /// <summary>
    /// Moved onto the hand bones each frame, after the pose blend, so anything attached to them
    /// follows the hands.
    /// </summary>
    public Transform leftHandRopePoint, rightHandRopePoint;

    /// <summary>
    /// One entry per transform in this object's hierarchy, itself included; stays null unless Start
    /// finds squat and tall, and Update does nothing while it is null.
    /// </summary>
    List<animTransforms> animTargets;
    struct animTransforms
    {
        public Transform myTransform;
        public Transform normalTransform;
        public Transform squatTransform;
        public Transform tallTransform;
        public Transform trickTransform;
    };
    /// <summary>
    /// Set when a normal rig exists; Update then blends around the normal pose instead of straight
    /// from squat to tall.
    /// </summary>
    bool useMediumTallTarget = false;

    GameObject proto;
    bool gameplayStarted;

    void OnEnable()
    {
        Messenger<float>.AddListener("PlayerJumped", OnPlayerJumped);
        Messenger<int, float>.AddListener("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
        Messenger.AddListener("PlayerCrashLanded", OnPlayerCrashLanded);
        Messenger<bool>.AddListener("CameraIsNowExternal", OnCameraIsNowExternal);
        Messenger.AddListener("GameplayStart_LateOne", OnGameplayStart_LateOne);
        Messenger<GameObject>.AddListener("BodyPrototypeReady", OnBodyPrototypeReady);
    }
    void OnDisable()
    {
        Messenger<float>.RemoveListener("PlayerJumped", OnPlayerJumped);
        Messenger<int, float>.RemoveListener("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
        Messenger.RemoveListener("PlayerCrashLanded", OnPlayerCrashLanded);
        Messenger<bool>.RemoveListener("CameraIsNowExternal", OnCameraIsNowExternal);
        Messenger.RemoveListener("GameplayStart_LateOne", OnGameplayStart_LateOne);
        Messenger<GameObject>.RemoveListener("BodyPrototypeReady", OnBodyPrototypeReady);
    }

    /// <summary>
    /// Keeps the prototype so OnGameplayStart_LateOne can apply it later; its look is copied only
    /// once gameplay has started, so the two events can arrive in either order.
    /// </summary>
    private void OnBodyPrototypeReady(GameObject prototype)
    {
        proto = prototype;

        if (gameplayStarted && thirdPersonRenderer != null) {
            thirdPersonRenderer.sharedMaterial = proto.GetComponent<Renderer>().sharedMaterial;
            thirdPersonRenderer.castShadows = proto.GetComponent<Renderer>().castShadows;
            thirdPersonRenderer.receiveShadows = proto.GetComponent<Renderer>().receiveShadows;
            thirdPersonRenderer.gameObject.layer = proto.gameObject.layer;
        }
    }

    void OnGameplayStart_LateOne()
    {
        gameplayStarted = true;

        if (proto != null) {
            OnBodyPrototypeReady(proto);
        }

        // Hiding both objects also fires OnDisable, which removes every listener added in
        // OnEnable.
        if(!SkinManager.showSurfer) {
            thirdPersonRenderer.gameObject.SetActive(false);
            this.gameObject.SetActive(false);
        }
    }

    private void OnCameraIsNowExternal(bool isExternal)
    {
        thirdPersonRenderer.enabled = isExternal;
    }

    /// <summary>
    /// Maps every transform name under trans, trans included, to its transform, depth first. A
    /// duplicate name is logged, and Dictionary.Add then throws for it, ending the walk.
    /// </summary>
    private void PopulateTransformDictionary(Transform trans, ref Dictionary<string, Transform> dict)
    {
        if (dict.ContainsKey(trans.name)) {
            Logger.LogError("dict already contains key:" + trans.name);
        }
        dict.Add(trans.name, trans);
        for (int i=0; i<trans.childCount; i++)
        {
            PopulateTransformDictionary(trans.GetChild(i), ref dict);
        }
    }

    void Start()
    {
        // Without both required rigs the object is turned off and animTargets stays null.
        if(squat == null || tall == null) {
            gameObject.SetActive(false);
            return;
        }
        if (normal != null)
            useMediumTallTarget = true;

        var dictNormal = new Dictionary<string, Transform>();
        if (useMediumTallTarget)
            PopulateTransformDictionary(normal.transform, ref dictNormal);

        var dictSquat = new Dictionary<string, Transform>();
        PopulateTransformDictionary(squat.transform, ref dictSquat);

        var dictTall = new Dictionary<string, Transform>();
        PopulateTransformDictionary(tall.transform, ref dictTall);

        var dictTrick = new Dictionary<string, Transform>();
        if (trick != null)
            PopulateTransformDictionary(trick.transform, ref dictTrick);

        animTargets = new List<animTransforms>();
        AddAnimTargets(transform, animTargets, dictNormal, dictSquat, dictTall, dictTrick);
    }

    Transform transRightHand, transLeftHand, transLeftUpperArm, transRightUpperArm;
    /// <summary>
    /// Records one blend target for trans and each descendant, remembering the hand and upper-arm
    /// bones by name for Update. Each name must also exist in the squat and tall maps, and in the
    /// normal and trick maps when those rigs are used, or the dictionary indexer throws.
    /// </summary>
    void AddAnimTargets(Transform trans, List<animTransforms> ats, Dictionary<string, Transform> normalTransforms, Dictionary<string, Transform> squatTransforms, Dictionary<string, Transform> tallTransforms, Dictionary<string, Transform> trickTransforms)
    {
        animTransforms at = new animTransforms();
        at.myTransform = trans;
        if (trans.name == "Bip01 R Hand") {
            transRightHand = trans;
        }
        else if (trans.name == "Bip01 L Hand") {
            transLeftHand = trans;
        } else if (trans.name == "Bip01 L UpperArm") {
            transLeftUpperArm = trans;
        } else if (trans.name == "Bip01 R UpperArm") {
            transRightUpperArm = trans;
        }
        if (useMediumTallTarget)
            at.normalTransform = normalTransforms[trans.name];
        at.squatTransform = squatTransforms[trans.name];
        at.tallTransform = tallTransforms[trans.name];
        if (trick != null)
            at.trickTransform = trickTransforms[trans.name];
        ats.Add(at);

        for(int i=0; i<trans.childCount; i++)
        {
            AddAnimTargets(trans.GetChild(i), ats, normalTransforms, squatTransforms, tallTransforms, trickTransforms);
        }
    }

    void TransformLerp(ref Transform target, Transform from, Transform to, float f)
    {
        target.localPosition = Vector3.Lerp(from.localPosition, to.localPosition, f);
        target.localRotation = Quaternion.Lerp(from.localRotation, to.localRotation, f);
    }

    void OnPlayerJumped (float airTime)
	{
	}

	/// <summary>
	/// Both landing events end up here; the flag makes Update hold standHeight at -1 until the
	/// coroutine clears it half a second later.
	/// </summary>
	void OnPlayerLanded()
	{
        recoveringFromLanding = true;
        StartCoroutine(RecoverFromLandingCO());
	}

    bool recoveringFromLanding = false;
    IEnumerator RecoverFromLandingCO()
    {
        yield return new WaitForSeconds(0.5f);
        recoveringFromLanding = false;
    }
    
    void OnPlayerLandedFromDistance (int i, float f)
	{
        OnPlayerLanded ();
    }

	void OnPlayerCrashLanded()
	{
        OnPlayerLanded ();
    }

    bool prevIsJumping = false;
    void Update()
    {
        if (animTargets == null)
            return;

        bool isJumping = surfer.isJumping;
        // Trick posing keys off trickID, while the crouch target below asks GetIsTrickCharging.
        bool isTrickCharging = trick != null && surferTricks.trickID>0;

        // Jump start: snap straight to tall and drop any landing recovery still running.
        if (isJumping && !prevIsJumping) {
            standHeight = 1;
            recoveringFromLanding = false;
        } else if (recoveringFromLanding || (!this.surfer.isJumping && prevIsJumping)) {
            standHeight = -1;
        }
        else {
            // Targets: grounded with a trick charging crouches; the first 0.2 s of air stays tall,
            // then the rider crouches; otherwise stand tall.
            float desiredHeight = 1f;

            if(!isJumping && surferTricks.GetIsTrickCharging()) {
                desiredHeight = -1;
            }
            else if ((isJumping && this.surfer.airborneSecondsSoFar < 0.2f)) {
                desiredHeight = 1f;
            }
            else if (isJumping && this.surfer.airborneSecondsSoFar >= 0.2f) {
                desiredHeight = -1;
            }

            var stepMul = heightChangeSpeed;
            // On the ground, lowering eases at 40% of the normal rate.
            if(!isJumping && desiredHeight < standHeight)
                stepMul *= 0.4f;             
            // Moves a fraction of the remaining gap each frame; e.g. speed 10 at 0.02 s per frame
            // goes from -1 toward 1 by 0.2 of 2, landing at -0.6.
            standHeight += stepMul * Time.deltaTime * (desiredHeight - standHeight);
        }
        prevIsJumping = isJumping;

        float heightBlend = 0;
        // Trick charging overrides height: with a blend of 1 every bone takes the trick pose
        // outright.
        if (isTrickCharging)
        {
            heightBlend = 1;
            for(int i=0; i<animTargets.Count; i++)
            {
                var target = animTargets[i].myTransform;
                TransformLerp(ref target,
                    animTargets[i].squatTransform,
                    animTargets[i].trickTransform,
                    heightBlend);
            }
        } else if(!useMediumTallTarget)
        {
            // Legacy interpolation to tall if no medium target is set
            heightBlend = standHeight + 1;
            // Maps standHeight -1..1 onto 0..1; e.g. -1 gives pure squat, 0 a half blend, 1 pure
            // tall.
            heightBlend *= 0.5f;
            for (int i = 0; i < animTargets.Count; i++)
            {
                var target = animTargets[i].myTransform;
                TransformLerp(ref target,
                    animTargets[i].squatTransform,
                    animTargets[i].tallTransform,
                    heightBlend);
            }
        } else
        {
            // At or below zero the pose runs from normal to squat by |standHeight|; above zero
            // from normal to tall; e.g. -0.5 is halfway between normal and squat.
            if(standHeight <= 0)
            {
                heightBlend = Mathf.Clamp01(Mathf.Abs(standHeight));
                for (int i = 0; i < animTargets.Count; i++)
                {
                    var target = animTargets[i].myTransform;
                    TransformLerp(ref target,
                        animTargets[i].normalTransform,
                        animTargets[i].squatTransform,
                        heightBlend);
                }
            } else
            {
                heightBlend = Mathf.Clamp01(standHeight);
                for (int i = 0; i < animTargets.Count; i++)
                {
                    var target = animTargets[i].myTransform;
                    TransformLerp(ref target,
                        animTargets[i].normalTransform,
                        animTargets[i].tallTransform,
                        heightBlend);
                }
            }
        }

        // Every branch above has just rewritten all local rotations, so these extra turns do not
        // build up frame to frame. E.g. strafe -4.5 turns the right arm -60 degrees about its up
        // axis; strafe 2.25 turns the left arm 22.5 degrees up and -10 forward.
        if (transRightUpperArm != null && surfer.strafe < 0 ) {
            float aRight = surfer.strafe / -4.5f;
            transRightUpperArm.Rotate(Vector3.up, -60f * aRight, Space.Self);
        }
        if (transLeftUpperArm != null && surfer.strafe > 0) {
            float aLeft = surfer.strafe / 4.5f;
            transLeftUpperArm.Rotate(Vector3.up, 45f * aLeft, Space.Self);
            transLeftUpperArm.Rotate(Vector3.forward, -20f * aLeft, Space.Self);
        }
        if(leftHandRopePoint != null && transLeftHand != null) {
            leftHandRopePoint.position = transLeftHand.position;
        }
        if (rightHandRopePoint != null && transRightHand != null)
        {
            rightHandRopePoint.position = transRightHand.position;
        }
    }
}
