/*
 * Draws many copies of one prefab mesh along track rings each frame with Graphics.DrawMesh rather
 * than as separate scene objects. Init starts InitCo, which waits for the mesh and then builds
 * per-unit positions, rotations, matrices and colour blocks. It also runs one-time overlap tests
 * against other instances through the static layers dictionary and against the track, and units
 * that hit something are never drawn. LateUpdate then walks units from firstNode forward relative
 * to the playhead ring, building each transform, sending impact or box-collision messages,
 * applying post-collision drift and drawing with the block picked by the colour mode. Setters such
 * as SetWorldSpaceOffsets, SetCompression and SetPostCollisionVelocities are read inside InitCo's
 * first synchronous pass, so they belong before Init.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class BatchRenderEveryFrame : MonoBehaviour
{
    /// <summary>
    /// Replaced by the proto passed to Init; its renderer supplies the shadow flags and material,
    /// and its local scale is the default unit scale.
    /// </summary>
    public GameObject prefab;

    /// <summary>
    /// Mesh source for every draw; InitCo blocks until its shared mesh has vertices.
    /// </summary>
    public MeshFilter prefabMF;
    /// <summary>
    /// Caps how many units LateUpdate processes per frame; the loop stops once num reaches it, and
    /// num counts processed units, not only drawn ones.
    /// </summary>
    public int maxRenderCount = 100;
    /// <summary>
    /// Units whose ring is more than this many rings ahead of the playhead end the frame's loop, so
    /// every later unit is skipped too; also scales the sin-curve distortion.
    /// </summary>
    public int maxRenderDist = 600;

    public bool floatWavingWater;//update height to the waving water height

    public bool rotateWithNodes = true;//whether to use the nodes rotation for rendering
    /// <summary>
    /// Key into the static layers dictionary; a negative value turns the overlap test between units
    /// off.
    /// </summary>
    public int collisionLayer = -1;//if I collide with a previous unit of the same layer, I do not render


    /// <summary>
    /// A unit keeps being processed until the playhead is this many rings past its ring; firstNode
    /// advances past units beyond that.
    /// </summary>
    public int post_impactNodeDistanceToStillRender = 50;

    /// <summary>
    /// Above 0.99 the full node rotation is used, exactly 0 drops the pitch taken from rotVector.y,
    /// and values in between scale that pitch after wrapping it.
    /// </summary>
    public float trackTiltFactor = 1f; //0 to 1, not practical though 0 to 2
    public bool castShadows;
    public bool receiveShadows;
    /// <summary>
    /// Single ratio used by the compression path when no per-unit compressions array was given.
    /// </summary>
    private float compression = 1f;
    public bool scaleOverrideVelocitiesByTrackSpeed = true;
    /// <summary>
    /// Recomputed for each unit in InitCo; the condition is the same for every unit, so it holds
    /// for the whole instance.
    /// </summary>
    private bool useCachedMatrices = true;
    public Vector3 extraOverridePositionsOffset = Vector3.zero;
    public Vector3 extraRot1;
    public Vector3 extraRot2;
    public bool useAutoHeightAdjustment = true;

    /// <summary>
    /// Render layer for the normal draws, copied from the prefab mesh object every frame.
    /// </summary>
    private int prevLayer = -1;
	public float maxCollisionDistToHide = .1f;//if we are close to another object with the same id, hide me because im clipping with it.

	private bool useCompression = false;


    /// <summary>
    /// Read only in the override-position path, indexed by unit, so it needs an entry per unit when
    /// set.
    /// </summary>
    public Vector3[] sinCurvePositionDistortionPeaks;//peak, in world space, from the height of the highway nodepos. null if unused
    /// <summary>
    /// Added to unit positions after the ring-rotated offsets, without rotation.
    /// </summary>
    private Vector3[] worldSpaceOffsets;

    /// <summary>
    /// Enables an extra spin around the movement direction in the override path.
    /// </summary>
    public void SetIsMeteorTails(bool isTail)
    {
        isMeteorTails = isTail;
    }
    
    /// <summary>
    /// Read in InitCo and LateUpdate and indexed by unit, so the array needs one entry per unit.
    /// </summary>
    public void SetWorldSpaceOffsets(Vector3[] vs)
    {
        worldSpaceOffsets = vs;
    }


    /// <summary>
    /// Picks the property block used in drawing; InitCo forces array whenever colors or
    /// emissiveColors are present.
    /// </summary>
    public enum ColorMode
    {
        none,
        highway,
        highwayinverted,
        node,
        array
    }
    /// <summary>
    /// Set only when both override positions and directions reach InitCo.
    /// </summary>
    private bool usePosDirOverride;
    private Vector3[] overridePositions;
    private Vector3[] overrideVelocities;
    private Vector3[] scales;
    private Quaternion[] rotations;
    private Vector3[] rotationSpeeds;
    /// <summary>
    /// Accumulated Euler angles per unit; InitCo seeds them from the given rotations or zero, and
    /// LateUpdate adds speed times deltaTime each frame.
    /// </summary>
    private Vector3[] rotationsVectors; // used when speeds are given

    /// <summary>
    /// Hidden clone of the prefab with a BoxCollider, posed at each candidate spot during InitCo's
    /// tests.
    /// </summary>
    private GameObject myColliderProxy;

    /// <summary>
    /// Ring index per unit; the early breaks in LateUpdate and CollisionMarkAndHideRestOfChainByID
    /// rely on these rising with the unit index.
    /// </summary>
    private int[] renderNodes;
    private Vector3[] offsets;
    private Matrix4x4[] cachedMatrices;
    private Vector3[] cachedPositions;
    private Quaternion[] cachedRotations;
    private int[] cachedRingIDs;
    /// <summary>
    /// Units flagged here by InitCo are skipped by LateUpdate entirely: no drawing, no reports.
    /// </summary>
    private bool[] collides; //whether each one collides with anything (not just track, everything)
    /// <summary>
    /// Shared by all instances; set at the end of LateUpdate to the colour of the first unit in
    /// range that has not reported an impact yet.
    /// </summary>
    public static Color nextImpactColor = Color.white;
    /// <summary>
    /// Visibility per unit index; hidden units still run their transform and report logic while
    /// reportImpactVelocities is on.
    /// </summary>
    private bool[] shown;
    /// <summary>
    /// Only moves forward, so units left behind are never visited again.
    /// </summary>
    private int firstNode = 0;
    /// <summary>
    /// One block per unit, holding its colour and 0.9 times its emissive colour.
    /// </summary>
    private MaterialPropertyBlock[] mpbs;//per color
    private MaterialPropertyBlock[] mpbsNodeColors;//per node
    private MaterialPropertyBlock mpbsHighway;
    private MaterialPropertyBlock mpbsHighwayInverted;
    private MaterialPropertyBlock mpbImpact;
    private bool isMeteorTails;
    ColorMode myColorMode = ColorMode.none;

    /// <summary>
    /// Each list holds spots from every instance sharing that collisionLayer, so later batches
    /// avoid earlier ones.
    /// </summary>
    private static Dictionary<int, List<CollisionSpot>> layers; // this is null when not in level, but its okay. we only need one set of these at a time, the layer index doubles as portal ID.
    /// <summary>
    /// Stores a pose plus the proxy whose collider stands for it; one proxy serves many spots, so
    /// it is moved to the stored pose before each test.
    /// </summary>
    private struct CollisionSpot
    {
        public Vector3 pos;
        public Quaternion rot;
        public GameObject colliderProxy;
        public CollisionSpot(Vector3 p, Quaternion r, GameObject go)
        {
            pos = p;
            rot = r;
            colliderProxy = go;
        }
    }

    /// <summary>
    /// Message payload; id is the unit index, trackNode its ring, and numColliders and colliders
    /// carry data only for box-collision messages.
    /// </summary>
    public struct BREImpactInfo
    {
        public Vector3 pos;
        public Vector3 vel;
        public Color? c;
        public int id;
        public BatchRenderEveryFrame BRE;
        public int trackNode;
        public int typeid;
        public int numColliders;
        public Collider[] colliders;
        public BREImpactInfo(Vector3 p, Vector3 v, Color? col, int myID, BatchRenderEveryFrame br, int tn, int ti, int numberColliders, Collider[] theColliders)
        {
            pos = p;
            vel = v;
            c = col;
            id = myID;
            BRE = br;
            trackNode = tn;
            typeid = ti;
            numColliders = numberColliders;
            colliders = theColliders;
        }
    }


    // BEGIN 2nd run
    private float[] compressions;
    /// <summary>
    /// Per-unit drift velocity applied after MarkCollisionByID or chain hiding sets the unit's
    /// flag.
    /// </summary>
    private Vector3[] postCollisionVelocities;
    private Vector3[] collisionPositions;
    /// <summary>
    /// Per-unit scale change per second after a collision; clamped so no axis goes below zero.
    /// </summary>
    private Vector3[] postCollisionScaleRates;
    private Vector3[] postCollisionScales;
    private bool[] hasCollidedFlags;
    /// <summary>
    /// Indexed by unit in both broadcasts, so it must be set when impacts or box colliders are in
    /// use.
    /// </summary>
    private int[] typeIDs;
    // END 2nd run...

    private bool reRenderInNormalLayerAsDepthOnly = false;

    private int _Color_NameID;
    private int _Emissive_NameID;

    /// <summary>
    /// Dropping the dictionary makes the next InitCo start with empty collision lists.
    /// </summary>
    public static void ClearCollisionDataFromLastSong()
    {
        layers = null; // if we wanted to cache pitches across different sings we could remove this line, but it shouldnt matter
    }
    private void OnEndCleanup()
    {
        ClearCollisionDataFromLastSong();
    }
    /// <summary>
    /// Listeners are added here and removed in OnDisable in matching pairs, so a disabled instance
    /// gets no cleanup or gameplay-start calls.
    /// </summary>
    void OnEnable()
    {
        Messenger.AddListener("EndCleanup", OnEndCleanup);
        Messenger.AddListener("GameplayStart", OnGameplayStart);
    }

    void OnDisable()
    {
        Messenger.RemoveListener("EndCleanup", OnEndCleanup);
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
    }


    /// <summary>
    /// Also forces the uncached path, since compression moves units every frame.
    /// </summary>
    public void SetCompression(float comp)
    {
        compression = comp;
        useCompression = true;
    }
    /// <summary>
    /// Per-unit ratios replace the single compression value unit by unit in LateUpdate.
    /// </summary>
    public void SetCompressions(float []comps)
    {
        useCompression = true;
        compressions = comps;
    }
    // WARNING - CALL BEFORE INIT!
    public void SetPostCollisionVelocities(Vector3[] vels)
    {
        // Companion arrays are sized from vels, so it must have one entry per unit; scale rates
        // already set are kept.
        postCollisionVelocities = vels;
        collisionPositions = new Vector3[vels.Length];
        postCollisionScales = new Vector3[vels.Length];
        hasCollidedFlags = new bool[vels.Length];
        if (postCollisionScaleRates == null)
        {
            postCollisionScaleRates = new Vector3[vels.Length];
        }
    }

    /// <summary>
    /// Mirror of SetPostCollisionVelocities; it rebuilds the shared collision arrays and creates
    /// zero velocities only if none exist.
    /// </summary>
    public void SetPostCollisionScaleRates(Vector3[] vels)
    {
        postCollisionScaleRates = vels;
        collisionPositions = new Vector3[vels.Length];
        postCollisionScales = new Vector3[vels.Length];
        hasCollidedFlags = new bool[vels.Length];
        if (postCollisionVelocities == null)
        {
            postCollisionVelocities = new Vector3[vels.Length];
        }
    }
    
    public void SetTypes(int[] types)
    {
        typeIDs = types;
    }

    /// <summary>
    /// Proxy colliders from every instance, shared statically so one GameplayStart call can disable
    /// them all.
    /// </summary>
    private static List<BoxCollider> temporaryBoxColliders = null;

    void OnGameplayStart()
    {
        // this is to handle that during songs when difficulty changes, more or less materialpropertyblocks are needed than at level start,
        // we cache colors b nodes so this is relatively fast
        if (mpbsNodeColors != null)
        {
            // Unit count may differ from the array built in InitCo, so the array is resized to
            // cachedRingIDs before refilling.
            if (mpbsNodeColors.Length != cachedRingIDs.Length)
            {
                mpbsNodeColors = new MaterialPropertyBlock[cachedRingIDs.Length];
            }
            TrackServer.Node[] nodes = Highway.Instance.rings;
            for (int i = 0; i < cachedRingIDs.Length; i++)
            {
                int ringID = cachedRingIDs[i];
                mpbsNodeColors[i] = new MaterialPropertyBlock();
                mpbsNodeColors[i].SetColor(_Color_NameID, nodes[ringID].color);
            }
        }   
        // Disables every proxy collider registered since the last start and drops the list, so
        // physics queries no longer see them; the next InitCo begins a new list.
        try
        {
            if (temporaryBoxColliders == null)
                return;

            for (int i = 0; i < temporaryBoxColliders.Count; i++)
            {
                if (temporaryBoxColliders[i] != null)
                {
                    temporaryBoxColliders[i].enabled = false;
                }
            }
            temporaryBoxColliders = null;
        }
        catch (System.Exception e)
        {
            Debug.Log("error removing temporary colliders in bref:" + e.ToString());
        }
    }




    /// <summary>
    /// Full form; the work happens in InitCo, which finishes in this call unless the mesh is not
    /// ready yet.
    /// </summary>
    public void Init(GameObject proto, int[] nodes, Vector3[] offs, Color[] colors, bool hideIfCollidesWithTrack, Vector3[] override_NodePos, Vector3[] override_Direction, Vector3[] scales, ColorMode colormode, Vector3[] rotations, float trackTiltRespectAmount = 1f, float alphaFade_TrackDistance = 0f, float alpha_fade_seconds=0f, Vector3[] rotSpeeds = null, bool ReRenderAsDepthOnly=false)
    {
        StartCoroutine(InitCo(proto, nodes, offs, colors, hideIfCollidesWithTrack, override_NodePos, override_Direction, scales, colormode, rotations, trackTiltRespectAmount, alphaFade_TrackDistance,alpha_fade_seconds, rotSpeeds,ReRenderAsDepthOnly));
    }

    /// <summary>
    /// Short form with no overrides, scales or rotations, full tilt and no fading.
    /// </summary>
    public void Init(GameObject proto, int[] nodes, Vector3[] offs, Color[] colors = null, bool hideIfCollidesWithTrack = false)
    {
        StartCoroutine(InitCo(proto, nodes, offs, colors, hideIfCollidesWithTrack,null,null,null, ColorMode.none, null, 1f, 0f, 0f, null, false));
    }

    /// <summary>
    /// Distance fade in rings; when above zero it takes priority over the time fade.
    /// </summary>
    float alphaFadeDist = 0f;
    float alphaFadeSeconds = 0f;
    /// <summary>
    /// Sentinel -999 marks units whose first rendered ring position is not yet recorded.
    /// </summary>
    float[] firstRingPosRenderedAt;
    /// <summary>
    /// Sentinel 9999 marks units whose first rendered song time is not yet recorded.
    /// </summary>
    float[] birthSeconds;



    /// <summary>
    /// Emissive colours when their count matches the unit count, otherwise the plain colours; used
    /// in impact messages and for nextImpactColor.
    /// </summary>
    private Color[] impactColors;
    public Color[] emissiveColors;


    SpriteCache distantSpriteCache = null;
    BRE_DistantSpriteProxies distantSpriteFindable = null;

    /// <summary>
    /// Created lazily the first time the depth-only pass draws.
    /// </summary>
    Material depthOnlyMaterial;

    public bool useLookatTarget;
    public bool lookatTargetIsCamera;
    public Vector3 lookatTarget;

    IEnumerator InitCo(GameObject proto, int[] nodes, Vector3[] offs, Color[] colors, bool hideIfCollidesWithTrack, Vector3[] override_NodePos, Vector3[] override_Direction, Vector3[] objectscales, ColorMode colormode, Vector3[] objectrots, float trackTiltRespectAmount, float alphaFade_TrackDistance, float alpha_fade_seconds, Vector3[] objectRotSpeeds,bool ReRenderAsDepthOnly)
    {
        alphaFadeDist = alphaFade_TrackDistance;
        alphaFadeSeconds = alpha_fade_seconds;

        reRenderInNormalLayerAsDepthOnly = ReRenderAsDepthOnly;
        // do we have a lookat (for the conch's huge ends)

        
        useLookatTarget = false;
        // A LookAtPos in the prefab makes every recomputed unit face a target; a camera target is
        // refreshed each LateUpdate, a fixed target is copied once here.
        LookAtPos lookat = proto.GetComponentInChildren<LookAtPos>();
        if (lookat != null)
        {
            useLookatTarget = true;
            if (lookat.lookAtCamera)
            {
                lookatTargetIsCamera = true;
            }
            else
            {
                lookatTarget = lookat.target;
            }
        }


        // Lazily created so instances set up after a clear share one fresh dictionary.
        if (layers == null)
        {
            layers = new Dictionary<int, List<CollisionSpot>>();
        }

        if (override_NodePos != null && override_Direction != null)
        {
            usePosDirOverride = true;
            overridePositions = override_NodePos;
            overrideVelocities = override_Direction;
        }

        prefab = proto;
        // Shadow flags come from the prefab renderer, so public values set earlier are
        // overwritten.
        castShadows = prefab.GetComponent<Renderer>().castShadows;
        receiveShadows = prefab.GetComponent<Renderer>().receiveShadows;

        prefabMF = prefab.GetComponent<MeshFilter>();
        renderNodes = nodes;
        trackTiltFactor = trackTiltRespectAmount;
        offsets = offs;
        // No offsets gives zeros; fewer offsets than nodes repeats the first one, e.g. one offset
        // and five nodes gives five copies of offs[0].
        if (offsets == null)
        {
            offsets = new Vector3[renderNodes.Length];
            for (int i = 0; i < renderNodes.Length; i++)
            {
                offsets[i] = Vector3.zero;
            }
        }
        else if (offsets.Length < renderNodes.Length)
        {
            Vector3 off = offsets[0];
            offsets = new Vector3[renderNodes.Length];
            for (int i = 0; i < renderNodes.Length; i++)
            {
                offsets[i] = off;
            }
        }
        this.scales = objectscales;
        if (objectrots != null)
        {
            // Euler angles are turned into quaternions once here instead of per frame.
            this.rotations = new Quaternion[objectrots.Length];
            for (int i = 0; i < rotations.Length; i++)
            {
                rotations[i] = Quaternion.Euler(objectrots[i]);
            }
        }

        if (objectRotSpeeds != null)
        {
            // Built only when still null, so a second Init keeps the accumulated angles; the seed
            // copies objectrots, which must be at least as long.
            if (rotationsVectors == null)
            {
                rotationsVectors = new Vector3[objectRotSpeeds.Length];
                if (objectrots == null)
                {
                    for (int i = 0; i < rotationsVectors.Length; i++)
                    {
                        rotationsVectors[i] = Vector3.zero;
                    }
                }
                else
                {
                    for (int i = 0; i < rotationsVectors.Length; i++)
                    {
                        rotationsVectors[i] = objectrots[i];
                    }
                }
            }
            this.rotationSpeeds = new Vector3[objectRotSpeeds.Length];
            for (int i = 0; i < rotationSpeeds.Length; i++)
            {
                rotationSpeeds[i] = objectRotSpeeds[i];
            }
        }


        // Every per-unit cache is sized to the node list, one slot per unit index.
        cachedMatrices = new Matrix4x4[nodes.Length];
        collides = new bool[nodes.Length];
        shown = new bool[nodes.Length];
		cachedPositions = new Vector3[nodes.Length];
		cachedRotations = new Quaternion[nodes.Length];
        cachedRingIDs = new int[nodes.Length];

        TrackServer.Node[] rings = Highway.Instance.rings;
        myColorMode = colormode;
        // Either colour array switches to array mode and gives each unit its own block.
        if (colors != null || emissiveColors != null)
        {
            if (emissiveColors != null && emissiveColors.Length == nodes.Length)
            {
                impactColors = emissiveColors;
            }
            else
            {
                impactColors = colors;
            }
            mpbs = new MaterialPropertyBlock[nodes.Length];
            myColorMode = ColorMode.array;
        }
        if (myColorMode == ColorMode.node)
        {
            mpbsNodeColors = new MaterialPropertyBlock[nodes.Length];
        }
        mpbsHighway = new MaterialPropertyBlock();
        mpbsHighwayInverted = new MaterialPropertyBlock();

        
        // Waits one frame end at a time until the shared mesh exists and has vertices.
        while (prefabMF.sharedMesh == null || prefabMF.sharedMesh.vertexCount == 0)
        {
            yield return new WaitForEndOfFrame();
        }


        
        myColliderProxy = null;

        // The proxy clone gets the real mesh and prefab scale, its renderers are hidden, and it is
        // given a BoxCollider if it has none.
        myColliderProxy = Instantiate(prefab);
        myColliderProxy.transform.parent = transform;
        myColliderProxy.GetComponent<MeshFilter>().sharedMesh = prefabMF.sharedMesh;
        myColliderProxy.name = "aaaCollisionTestGo";
        myColliderProxy.transform.localScale = prefab.transform.localScale;
        Renderer[] theseRenderers = myColliderProxy.GetComponentsInChildren<Renderer>();
        foreach (Renderer r in theseRenderers)
        {
            r.enabled = false;
        }

        BoxCollider bc = myColliderProxy.GetComponent<BoxCollider>();
        if (bc == null)
        {
            bc = myColliderProxy.AddComponent<BoxCollider>();
        }
        if (temporaryBoxColliders == null)
        {
            temporaryBoxColliders = new List<BoxCollider>();
        }
        temporaryBoxColliders.Add(bc);
        
            
        // Creates this layer's spot list the first time any instance uses the key.
        if (collisionLayer >= 0 && !layers.ContainsKey(collisionLayer))
        {
            layers[collisionLayer] = new List<CollisionSpot>();
        }

		// Property IDs are looked up once so SetColor calls skip the string lookup.
		_Color_NameID = Shader.PropertyToID("_Color");
		_Emissive_NameID  = Shader.PropertyToID("_EmissionColor");

        firstRingPosRenderedAt = new float[nodes.Length];
        birthSeconds = new float[nodes.Length];
        // Per unit: reset fade sentinels, place it at ring position plus ring-rotated offset plus
        // world offset, then test and cache.
        for (int j = 0; j < nodes.Length; j++)
        {
            firstRingPosRenderedAt[j] = -999f;
            birthSeconds[j] = 9999f;
            int node = nodes[j];
            Quaternion r2 = rings[node].rot;
            Vector3 pos = rings[node].pos;
            if (offsets != null)
            {
                pos += r2 * offsets[j];
            }
			if (worldSpaceOffsets != null)
			{
				pos += worldSpaceOffsets[j];
			}

            // Pose used for the collision tests and cached rotation: node rotation or none, by
            // rotateWithNodes.
            Quaternion r3 = rotateWithNodes ? rings[node].rot : Quaternion.identity;
            if (mpbs != null)
            {
                mpbs[j] = new MaterialPropertyBlock();

                if (colors != null)
                {
                    mpbs[j].SetColor(_Color_NameID, colors[j]);
                }
                if (emissiveColors != null)
                {
                    mpbs[j].SetColor(_Emissive_NameID, emissiveColors[j] * 0.9f);
                }
			}
            if (mpbsNodeColors != null)
            {
                mpbsNodeColors[j] = new MaterialPropertyBlock();
                mpbsNodeColors[j].SetColor(_Color_NameID, rings[node].color);
            }
            mpbImpact = new MaterialPropertyBlock();
            mpbImpact.SetColor(_Color_NameID, Color.white);

            

            // Tests against spots registered earlier first; the costlier track raycast runs only
            // if that found nothing.
            collides[j] = false;
            if (collisionLayer >= 0)
            {
                collides[j] = CollideAgainstOthers(layers[collisionLayer], pos, r3);
            }

            if (hideIfCollidesWithTrack && !collides[j])
            {
                collides[j] = CollidesWithTrack(pos, r3, nodes[j], rings);
            }



            // Only units that survived are registered, so hidden units never block later ones.
            if (myColliderProxy != null && collisionLayer >= 0 && !collides[j])
            {
                layers[collisionLayer].Add(new CollisionSpot(pos, r3, myColliderProxy));
            }
            cachedRingIDs[j] = node;
			cachedPositions[j] = pos;
			cachedRotations[j] = r3;
            shown[j] = true;

            // START : fix for something that wasn't cachable before
            if (useCompression || floatWavingWater || usePosDirOverride || rotationSpeeds != null || useLookatTarget)
            {
                useCachedMatrices = false;
            }
            else
            {
                useCachedMatrices = true;
                Vector3 scale = prefab.transform.localScale;
                if (this.scales != null)
                {
                    scale = Vector3.Scale(scale, this.scales[j]);
                }
                Quaternion r4 = Quaternion.identity;
                if (this.rotateWithNodes)
                {
                    if (this.trackTiltFactor > 0.99f)
                    {
                        r4 = rings[node].rot;
                    }
                    else if (this.trackTiltFactor == 0f)
                    {
                        Vector3 rot = rings[node].rotVector;
                        r4 = Quaternion.Euler(0, rot.x, rot.z);
                    }
                    else
                    {
                        Vector3 rot = rings[node].rotVector;
                        // Example at factor 0.5: rotVector.y of -200 stays -200 after % 360, is
                        // below -180 so becomes 160, then scales to 80.
                        rot.y = rot.y % 360;
                        if (rot.y < -180)
                        {
                            rot.y += 360;
                        }
                        rot.y = rot.y * this.trackTiltFactor;
                        r4 = Quaternion.Euler(rot.y, rot.x, rot.z);
                    }
                }
                if (this.rotations != null)
                {
                    r4 = r4 * this.rotations[j];
                }
                this.cachedMatrices[j] = Matrix4x4.TRS(pos, r4, scale);                
            }
            // END : fix for something that wasnt cachable before

        }
        yield return null;
    }

    /// <summary>
    /// Layer used by the extra depth-only draw.
    /// </summary>
    const int Layer__RenderDepthOnly = 13;

    /// <summary>
    /// Per unit; when true the unit runs an overlap-box query instead of impact reporting.
    /// </summary>
    public bool[] useScaledBoxColliders;
    /// <summary>
    /// The box query runs only while the unit's ring is at most this many rings ahead of the
    /// playhead.
    /// </summary>
    public float scaledBoxColliderMaxDistance = 10f;

    

    /// <summary>
    /// Poses the own proxy, then moves each stored proxy to its spot and compares world bounds;
    /// returns at the first overlap and false for an empty list. Axis-aligned bounds of rotated
    /// boxes are larger than the boxes, so touching corners can count.
    /// </summary>
    bool CollideAgainstOthers(List<CollisionSpot> spots, Vector3 pos, Quaternion rot)
    {
        if (myColliderProxy == null)
        {
            return false;
        }

        myColliderProxy.transform.position = pos;
        myColliderProxy.transform.rotation = rot;
        Bounds thisBounds = myColliderProxy.GetComponent<Collider>().bounds;
        for (int i = 0; i < spots.Count; i++)
        {
            CollisionSpot s = spots[i];
            s.colliderProxy.transform.position = s.pos;
            s.colliderProxy.transform.rotation = s.rot;
            Bounds otherBounds = s.colliderProxy.GetComponent<Collider>().bounds;
            if (otherBounds.Intersects(thisBounds))
            {
                return true;
            }
        }
        return false;
    }

    // returns true if a track segment passes through this object's collider
    bool CollidesWithTrack(Vector3 pos, Quaternion rot, int centerNode, TrackServer.Node[] rings)
    {
        // Without a proxy nothing can be tested, so the unit counts as clear.
        if (myColliderProxy == null) // quickfix
        {
            return false;
        }


		// cast rays along the track segments and test them against the collider.
		myColliderProxy.transform.position = pos;
		myColliderProxy.transform.rotation = rot;
		// Raycast on this one collider only tests the proxy, not other scene colliders.
		BoxCollider bc = (BoxCollider)(myColliderProxy.GetComponent<Collider>() );
        // Segments span 30 rings; the start is up to 3000 rings before the unit and at least 30 so
        // i - 30 is a valid index.
        int cutoffMax = 30;
		int blockHeight = 200;		
		int blocksSoFar = 0;
		RaycastHit rh;		
		Vector3 posDif;
		float dist;
		Ray r;
        int startOfSong = Mathf.Max(centerNode - 3000, cutoffMax);
        rh = new RaycastHit();
		// Up to 200 segments run: for centerNode 5000 the start is 2000 and the last segment ends
		// at ring 7970 or the end of rings, whichever comes first.
		for (int i = startOfSong; i < rings.Length; i += cutoffMax)
        {
            // if any of these segments intersect, the object is hidden
            Vector3 s1 = rings[i - cutoffMax].pos;
            Vector3 s2 = rings[i].pos;
            posDif = s2 - s1;
            dist = posDif.magnitude;
            r = new Ray(s1, posDif.normalized);
            if (bc.Raycast(r, out rh, dist))
            {
				return true;
			}
			blocksSoFar++;
			if (blocksSoFar >= blockHeight) {
				break;
			}
		}
		return false;
    }

    public int GetNumNodesRenderedAt()
    {
        if (renderNodes != null)
        {
            return renderNodes.Length;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Values are used as unit indices into shown, not ring numbers; those at or past the end are
    /// ignored.
    /// </summary>
    public void FilterRenderList(int[] changedNodes, bool show)
    {
        foreach (int node in changedNodes)
        {
            if (node < shown.Length)
            {
                shown[node] = show;
            }
        }
        return;
    }
    /// <summary>
    /// id is a unit index.
    /// </summary>
    public void ShowUnitByID(int id, bool show)
    {
        shown[id] = show;
    }

    /// <summary>
    /// Records where and at what scale drift starts; LateUpdate then moves and rescales the unit
    /// each frame from here.
    /// </summary>
    public void MarkCollisionByID(int id, Vector3 pos)
    {
        if (hasCollidedFlags != null)
        {
            hasCollidedFlags[id] = true;
            collisionPositions[id] = pos;
            if (scales != null)
            {
                postCollisionScales[id] = scales[id];
            }
            else
            {
                postCollisionScales[id] = prefab.transform.localScale;
            }
        }
        else
        {
            Debug.LogError("tried to mark BRE collision, but post_collision_velocities not set up");
        }
    }

    /// <summary>
    /// Hides units after id while each ring lies within 2 of the last hidden one, e.g. rings 10,
    /// 11, 13, 16 with id 0 hide 11 and 13 and stop at 16.
    /// </summary>
    public void CollisionMarkAndHideRestOfChainByID(int id, bool alsoDisableCollidingNode)
    {
        int currentNode = renderNodes[id];
        const int nodeDiff = 2;
        int length = renderNodes.Length;


        int start = id;
        if (!alsoDisableCollidingNode)
        {
            start++;
        }
        for (int i = start; i < length; i++)
        {
             if (renderNodes[i] <= (currentNode + nodeDiff))
            {
                shown[i] = false;
                if (hasCollidedFlags != null)
                {
                    // The flag also stops later box queries and turns on post-collision drift for
                    // these units.
                    hasCollidedFlags[i] = true;//STILL COLLIDE, BUT HIDE BECAUSE AlREADY COLLIDED WITH AROUND THIS NODE
                }
                currentNode = renderNodes[i];
            }
            else
            {
                break;
            }
        }
    }

    private void LateUpdate()
    {

        // Counters report this frame's mesh and sprite draws.
        numRenderedThisFrame = 0;
        numRenderedDistantlyThisFrame = 0;

        TrackServer.Node[] rings = Highway.Instance.rings;
        if (useLookatTarget && lookatTargetIsCamera)
        {
            lookatTarget = Camera.main.transform.position;
        }

		// Integer playhead ring, fractional ring position and song seconds drive every unit this
		// frame.
		int rawNode = SongSync.Playhead.iCurrentRing;
		float pos = SongSync.Playhead.ringPos;
        float songPos = SongSync.Playhead.songPos;
		if (renderNodes == null) {
			return;
		}


        
        // Example with distance 50 at ring 200: units on rings up to 150 are passed; it stops at
        // the first unit still in range.
        for (int i = firstNode; i < renderNodes.Length; i++)
        {
			if (renderNodes[i] <= (rawNode - post_impactNodeDistanceToStillRender))
            {
                firstNode = i;
            }
            else
            {
                break;
            }
        }
        // The material is refetched only during the first two song seconds; after that the last
        // fetched one is used.
        if (prefab != null && SongSync.Playhead.songPos < 2f)
        {
            prefabMat = prefab.GetComponent<Renderer>().sharedMaterial;
        }

        // if optimising, set up this ahead of time. presently as it is, vector time.
        if (myColorMode == ColorMode.highway)
        {
            // Highway colours are re-set each frame to follow the global colours.
            mpbsHighway.Clear();
            mpbsHighway.SetColor(_Color_NameID, GlobalColors.HighwayColorSmooth);
        }
        else if (myColorMode == ColorMode.highwayinverted)
        {
            mpbsHighwayInverted.Clear();
            mpbsHighwayInverted.SetColor(_Color_NameID, GlobalColors.HighwayColorInverse);
        }
		int num = 0;

		if (playhead == null) {
			playhead = new SongSync.HighwayPosition ();
		}


        if (mpLoaner == null)
        {
            mpLoaner = new MaterialPropertyBlock();
        }
        // Reset to opaque white each frame; the fade path overwrites its alpha per unit.
        mpLoaner.Clear();
        mpLoaner.SetColor(_Color_NameID, new Color(1f, 1f, 1f, 1f));

        if (prefabMF != null)
        {
            if (prefabMF.gameObject != null)
            {
                prevLayer = prefabMF.gameObject.layer;
            }
        }


        // Reallocating when the unit count changes clears the previous positions to zero.
        if (prevPositions == null || prevPositions.Length!=renderNodes.Length)
        {
            prevPositions = new Vector3[renderNodes.Length];
            for (int i = 0; i < prevPositions.Length; i++)
            {
                prevPositions[i] = Vector3.zero;
            }
        }

        if (hasReportedImpact == null || hasReportedImpact.Length != renderNodes.Length)
        {
            hasReportedImpact = new bool[renderNodes.Length];
            for (int i = 0; i < hasReportedImpact.Length; i++)
            {
                hasReportedImpact[i] = false;
            }
        }
        // First unit in range not yet reported, used after the loop for nextImpactColor.
        int lastImpactReportedRenderIndex = -1;
        Matrix4x4 m = Matrix4x4.identity;
        float richTimeSystem = Time.realtimeSinceStartup;
        for (int j = firstNode; j < renderNodes.Length; j++)
        {
            int renNode = renderNodes[j];
            float fRenNode = renNode;
            // Ring too far ahead or cap reached ends the loop, since later units are further ahead
            // still.
            if ((renNode - rawNode) > maxRenderDist || num >= maxRenderCount)
            {
                break;
            }
            else if (!collides[j])

            {
                if (this.shown[j] || reportImpactVelocities)
                {
                    // Ring position where the unit stops drawing, e.g. ring 100 with distance 50
                    // stops at 150.
                    float compressedISwimyThing = fRenNode + post_impactNodeDistanceToStillRender;

                    bool reportedThisFrame = false;

					// An impact is reported once per unit, on the first frame the playhead reaches
					// its ring.
					if (reportImpactVelocities && renNode <= rawNode && !hasReportedImpact[j])
                    {
						hasReportedImpact[j] = true;
                        reportedThisFrame = true;
                    }

					if (lastImpactReportedRenderIndex<0 && !hasReportedImpact[j])
					{
						lastImpactReportedRenderIndex = j;
					}
                    Matrix4x4 m2 = m;
                    Vector3 vector = Vector3.zero;
                    Quaternion qRot = Quaternion.identity;
                    if (pos <= compressedISwimyThing)
                    {
                        // Negative while the unit is ahead, e.g. pos 95.5 at ring 100 gives -4.5.
                        float distTrav = pos - fRenNode;// diff is how much its moving in terms of ring speed

                        float fadeOutMultiThing = 1f;
                        // Alpha rises from first sight and falls towards the end ring; e.g.
                        // alphaFadeDist 10, first seen at 40, now 45, end 150 gives min(105, 5) /
                        // 10 = 0.5.
                        if (alphaFadeDist > 0f || alphaFadeSeconds>0f)
                        {
                            if (alphaFadeDist > 0)
                            {
                                float distPosToEndFade = compressedISwimyThing - pos;
                                if (firstRingPosRenderedAt[j] < 0)
                                {
                                    firstRingPosRenderedAt[j] = pos;
                                }
                                float distTrcFromPos = pos - firstRingPosRenderedAt[j];
                                fadeOutMultiThing = Mathf.Min(distPosToEndFade, distTrcFromPos) / alphaFadeDist;
                                fadeOutMultiThing = Mathf.Clamp01(fadeOutMultiThing);
                            }
                            else
                            {
                                // Time fade ends at the seconds of the end ring, clamped to the
                                // ring array; a negative birth time keeps full opacity.
                                int lastToFirstIndex = renNode + post_impactNodeDistanceToStillRender;
                                lastToFirstIndex = Mathf.Min(rings.Length - 1, Mathf.Max(0, lastToFirstIndex));

                                float timeLeftUntilInvisible = rings[lastToFirstIndex].seconds - songPos;
                                if (birthSeconds[j] > 9998)
                                {
                                    birthSeconds[j] = songPos;
                                }
                                if (birthSeconds[j] < 0f)
                                {
                                    fadeOutMultiThing = 1f;
                                }
                                else
                                {
                                    float secondsSinceBirth = songPos - birthSeconds[j];
                                    fadeOutMultiThing = Mathf.Min(timeLeftUntilInvisible, secondsSinceBirth) / alphaFadeSeconds;
                                    fadeOutMultiThing = Mathf.Clamp01(fadeOutMultiThing);
                                }
                            }
                        }

                        // Cached units reuse the InitCo matrix and position, so qRot stays
                        // identity for them.
                        if (useCachedMatrices)
                        {
                            m2 = cachedMatrices[j];
                            vector = cachedPositions[j];
						}
						else
						{
							TrackServer.Node nod;
						// Slides the unit between its ring and the playhead: ring 100, pos 90 and
						// compression 0.5 give 95; 1 gives the playhead, 0 the ring.
						if (useCompression) {
                                if (compressions != null)
                                {
                                    compression = compressions[j];
                                }
								float compressedDiff = fRenNode - compression*(fRenNode - pos);
								playhead.Init(compressedDiff);
								nod = Highway.Instance.GetInterpolatedNode(playhead);
							} else {
								nod = rings[renNode];
							}
							vector = nod.pos;
                            if (floatWavingWater)
                            {
                                // Only the height is replaced, sampled at the unit's own ring.
                                vector.y = Highway.Instance.GetWavingWaterHeight(fRenNode, 0f);
                            }

                            if (offsets != null)
                            {
                                vector += nod.rot * offsets[j];
                            }

                            if (worldSpaceOffsets!= null)
							{
								vector += worldSpaceOffsets[j];
							}
                            if (usePosDirOverride)
                            {


                                // Ring-speed mode moves 3 times distTrav along the velocity:
                                // distTrav -4.5 with velocity (0,0,2) and compression 1 gives -27
                                // on z; the other mode uses seconds past the ring's time.
                                float invScale = distTrav;
                                if (scaleOverrideVelocitiesByTrackSpeed)
                                {
                                    const float mult = 3f;//default 50 == 1, this is relative to that.
                                    invScale = mult * distTrav;
                                    vector = overridePositions[j] + (useAutoHeightAdjustment ? extraOverridePositionsOffset : Vector3.zero) + invScale * overrideVelocities[j] * compression;
                                }
                                else
                                {
                                    float mult = songPos - rings[renNode].seconds;
                                    vector = overridePositions[j] + (useAutoHeightAdjustment ? extraOverridePositionsOffset : Vector3.zero) + mult * overrideVelocities[j];

                                }

                                if (overrideVelocities[j] != Vector3.zero)
                                {
                                    // Units face their override velocity; meteor tails also spin
                                    // 20 degrees per ring travelled around it.
                                    qRot = Quaternion.LookRotation(overrideVelocities[j], Vector3.up);
                                    if (isMeteorTails)
                                    {
                                        qRot = Quaternion.AngleAxis((distTrav * 20f) % 360, overrideVelocities[j]) * qRot;
                                    }
                                }
                                if (rotations != null || rotationsVectors!=null)
                                {
                                    if (rotationSpeeds != null)
                                    {
                                        // Angles accumulate as Euler values per frame, so the spin
                                        // depends on frame time.
                                        rotationsVectors[j] += rotationSpeeds[j] * Time.deltaTime; // we compute the euler for a while. maybe another way better?
                                        qRot = qRot * Quaternion.Euler(rotationsVectors[j]);
                                    }
                                    else
                                    {
                                        qRot = qRot * rotations[j];
                                    }
                                }

                                if (sinCurvePositionDistortionPeaks != null)
                                {
                                    Vector3 offsetPeak = sinCurvePositionDistortionPeaks[j];
                                    // Offset peaks halfway: distTrav -300 with maxRenderDist 600
                                    // gives sin(1.57), about 1, and distTrav 0 gives 0.
                                    float angle = Mathf.Sin(3.14f * (-1f*(distTrav / maxRenderDist)));

                                    vector += offsetPeak * angle;
                                    if (rotations==null && rotationsVectors==null)
                                    {
                                        //only set this by the direction (which is prev pos) if there is no rotations.
                                        Vector3 executedPositionPrev = vector - prevPositions[j];
                                        // Facing comes from movement since the last stored
                                        // position; zero movement keeps the earlier facing.
                                        if (executedPositionPrev != Vector3.zero)
                                        {
                                            executedPositionPrev = Vector3.Normalize(executedPositionPrev);
                                            qRot = Quaternion.LookRotation(executedPositionPrev, Vector3.up);
                                            if (isMeteorTails)
                                            {
                                                qRot = Quaternion.AngleAxis((distTrav * 5f) % 360, executedPositionPrev) * qRot;
                                            }
                                        }
                                    }
                                }

                                m2 = Matrix4x4.TRS(vector, qRot, scales != null ? scales[j] : prefab.transform.localScale);
                            }
                            else
                            {
                                qRot = Quaternion.identity;


                                // Same tilt rules as the cached matrix in InitCo, applied to the
                                // live or interpolated node.
                                if (rotateWithNodes)
                                {
                                    if (trackTiltFactor > 0.99f)
                                    {
                                        qRot = nod.rot;
                                    }
                                    else if (trackTiltFactor == 0f)
                                    {
                                        Vector3 rotVector = nod.rotVector;
                                        qRot = Quaternion.Euler(0, rotVector.x, rotVector.z);
                                    }
                                    else
                                    {
                                        Vector3 rotVector = nod.rotVector;
                                        rotVector.y = rotVector.y % 360;
                                        if (rotVector.y < -180)
                                        {
                                            rotVector.y += 360;
                                        }
                                        rotVector.y = rotVector.y * trackTiltFactor;
                                        qRot = Quaternion.Euler(rotVector.y, rotVector.x, rotVector.z);
                                    }
                                }

                                if (rotations != null || rotationsVectors != null)
                                {
                                    if (rotationSpeeds != null)
                                    {
                                        rotationsVectors[j] += rotationSpeeds[j] * Time.deltaTime; // we compute the euler for a while. maybe another way better?
                                        qRot = qRot * Quaternion.Euler(rotationsVectors[j]);
                                    }
                                    else
                                    {
                                        qRot = qRot * rotations[j];
                                    }
                                }

                                if (useLookatTarget)
                                {
                                    // The look-at overrides every rotation computed above.
                                    qRot = Quaternion.LookRotation(lookatTarget - vector);
                                }

                                m2 = Matrix4x4.TRS(vector, qRot, scales != null ? scales[j] : prefab.transform.localScale);
							}
						}
						// Units on box colliders skip impact reporting, and their previous
						// positions are not updated.
						if (useScaledBoxColliders == null || !useScaledBoxColliders[j]) {
							if (reportImpactVelocities || sinCurvePositionDistortionPeaks != null)
							{
							if (reportImpactVelocities)
							{
								if (reportedThisFrame)
								{
									// Velocity sent is the displacement since the last stored
									// position, not a per-second rate.
									Vector3 ve = vector - prevPositions[j];

									Vector3 pos_ToPrevPositionVector = vector;
                                    if (overridePositions != null)
                                    {
                                        // With overrides, the reported position is the override
                                        // base plus offset, not the moved position.
                                        pos_ToPrevPositionVector = overridePositions[j] + (useAutoHeightAdjustment ? extraOverridePositionsOffset : Vector3.zero);
                                    }
                                    Color? color = null;
                                    if (impactColors != null)
                                    {
                                        color = impactColors[j];
                                    }



                                    float start = Time.realtimeSinceStartup;
                                    Messenger<BREImpactInfo>.Broadcast("BatchRenderedImpact", new BREImpactInfo(pos_ToPrevPositionVector, ve,color,j,this, renNode,typeIDs[j],0,null), MessengerMode.DONT_REQUIRE_LISTENER);
                                    float end = Time.realtimeSinceStartup;
                                }
                                else
                                {
                                    if (renNode <= rawNode + 300 && impactColors != null)
                                    {
                                        Vector3 vector333 = vector - prevPositions[j];
                                        Color c = impactColors[j];
                                    }
                                }
							}
						
						// The stored position lags until the unit moves more than 0.05, and it is
						// frozen while timeScale is 0.5 or below, so displacement covers several
						// frames when movement per frame is small.
						if (Time.timeScale > 0.5f && Vector3.Magnitude(vector-prevPositions[j])>0.05f) {
							prevPositions[j] = vector;
						}
							}
						}
						if (useScaledBoxColliders != null && useScaledBoxColliders[j])
                        {
							bool notCollidedYet = true;
							if (hasCollidedFlags != null && hasCollidedFlags[j]) {
								notCollidedYet = false;
							}
							if (notCollidedYet && renNode <= rawNode + scaledBoxColliderMaxDistance) {
								if (preAllocColliderList == null)
                                {
									preAllocColliderList = new Collider[10];
								}
								Vector3 scaleSize = Vector3.zero;
								if (scales == null) {
									// Half extents are half the unit scale, matching a unit cube
									// mesh scaled by it.
									scaleSize = new Vector3 (prefab.transform.localScale.x / 2, prefab.transform.localScale.y / 2, prefab.transform.localScale.z / 2);
								} else {
									scaleSize = new Vector3(scales[j].x*0.5f, scales[j].y*0.5f, scales[j].z*0.5f);
								}
								// Mask value 2 selects only layer index 1.
								int layerMaskEnemiesOnlyHey = 2;//enemies only, so they no longer clog up everything else


								// At most 10 hits are written into a reused buffer, so listeners
								// must read the colliders during the broadcast; triggers are
								// ignored.
								int numColliders = Physics.OverlapBoxNonAlloc(vector, scaleSize, preAllocColliderList, qRot, layerMaskEnemiesOnlyHey, QueryTriggerInteraction.Ignore);
								if (numColliders > 0) { // hm, bug, this reports a ton of collision in the underside of track			
                                    Messenger<BREImpactInfo>.Broadcast("BatchRenderedBoxCollision",
                                       new BREImpactInfo(vector, qRot * Vector3.forward, null, j, this, renNode, typeIDs[j],numColliders,preAllocColliderList), MessengerMode.REQUIRE_LISTENER);
								}
						}


                        }
                        // update post collision movement and scale
						if (hasCollidedFlags != null && hasCollidedFlags[j]) {
                            // Drift replaces the computed position and scale but keeps qRot; scale
                            // is clamped at zero per axis.
                            collisionPositions[j] = collisionPositions[j] + Time.deltaTime * postCollisionVelocities[j];
                            postCollisionScales[j] = postCollisionScales[j] + Time.deltaTime * postCollisionScaleRates[j];

                            postCollisionScales[j].x = Mathf.Max(0, postCollisionScales[j].x);
                            postCollisionScales[j].y = Mathf.Max(0, postCollisionScales[j].y);
                            postCollisionScales[j].z = Mathf.Max(0, postCollisionScales[j].z);
                            vector = collisionPositions[j];
                            m2 = Matrix4x4.TRS(vector, qRot, postCollisionScales[j]); // deliberate change of scale!
						}





                        if (shown[j])
                        {

                            // Mode picks the block: per-node colour, shared highway colours, fade
                            // alpha, or per-unit block.
                            if (myColorMode == ColorMode.node)
                            {
                                Graphics.DrawMesh(prefabMF.sharedMesh, m2, prefabMat, prevLayer, null, 0, mpbsNodeColors[j], castShadows, receiveShadows);
                            }
                            else if (myColorMode == ColorMode.highway)
                            {
                                Graphics.DrawMesh(prefabMF.sharedMesh, m2, prefabMat, prevLayer, null, 0, mpbsHighway, castShadows, receiveShadows);
                            }
                            else if (myColorMode == ColorMode.highwayinverted)
                            {
                                Graphics.DrawMesh(prefabMF.sharedMesh, m2, prefabMat, prevLayer, null, 0, mpbsHighwayInverted, castShadows, receiveShadows);
                            }
                            else if (myColorMode == ColorMode.none)
                            {
                                if (alphaFadeDist > 0f || alphaFadeSeconds > 0)
                                {
                                    mpLoaner.SetColor(_Color_NameID, new Color(1f, 1f, 1f, fadeOutMultiThing));
                                    Graphics.DrawMesh(prefabMF.sharedMesh, m2, prefabMat, prevLayer, null, 0, mpLoaner, castShadows, receiveShadows);
                                }
                                else
                                {
                                    Graphics.DrawMesh(prefabMF.sharedMesh, m2, prefabMat, prevLayer, null, 0, null, castShadows, receiveShadows);
                                }
                            }
                            else
                            {
                                MaterialPropertyBlock mpb = mpbs != null ? mpbs[j] : null;
                                if (distantSpriteCache != null)
                                {
                                    // Units with distTrav above the proxies' threshold draw as
                                    // meshes, the rest go into the sprite cache.
                                    if (distTrav > distantSpriteFindable.minNodeDist)
                                    {
                                        Graphics.DrawMesh(prefabMF.sharedMesh, m2, prefabMat, prevLayer, null, 0, mpb, castShadows, receiveShadows);
                                        numRenderedThisFrame++;
                                    }
                                    else
                                    {
                                        distantSpriteCache.AddOne(vector, qRot, distantSpriteFindable.scale, impactColors[j]);
                                        numRenderedDistantlyThisFrame++;
                                    }
                                }
                                else
                                {
                                    bool cs = castShadows;
                                    bool rs = receiveShadows;
                                    Graphics.DrawMesh(prefabMF.sharedMesh, m2, prefabMat, prevLayer, null, 0, mpb, castShadows, receiveShadows);
                                    numRenderedThisFrame++;
                                }
							}
							// A second draw of the same matrix writes depth only, on the fixed
							// layer without shadows.
							if (reRenderInNormalLayerAsDepthOnly) {// ADD DEPTH ONLY FIRST PASS!
                                if (depthOnlyMaterial==null) {
                                    depthOnlyMaterial = new Material(Shader.Find("DepthWriteOnly"));
                                }
                                Graphics.DrawMesh(prefabMF.sharedMesh, m2, depthOnlyMaterial, Layer__RenderDepthOnly, null, 0, null, false,false);
							}
                        }

                        // Counts every processed unit toward maxRenderCount, drawn or hidden.
                        num++;
                    }
                }
            }
        }



        if (distantSpriteCache != null)
        {
            // Sprites added this frame are baked once after the loop.
            distantSpriteCache.Bake(true);
        }

		// Publishes the colour of the next unit due to impact for other code to read.
		if (lastImpactReportedRenderIndex >= 0 && impactColors != null) {
			nextImpactColor = impactColors[lastImpactReportedRenderIndex];
		}
    }



    private Material prefabMat;
    private MaterialPropertyBlock mpLoaner;
    /// <summary>
    /// Reused playhead for interpolated node lookups in the compression path.
    /// </summary>
    private SongSync.HighwayPosition playhead;
    private Collider[] preAllocColliderList;


    public float ticksSincePositionHistoryUpdated;
    private Vector3[] prevPositions;
    private bool[] hasReportedImpact;

    
    /// <summary>
    /// When on, hidden units are also processed so their impacts still broadcast.
    /// </summary>
    public bool reportImpactVelocities;

    public int numRenderedThisFrame;
    public int numRenderedDistantlyThisFrame;
}
