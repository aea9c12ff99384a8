/*
 * Poses and shows the player's leg meshes: either a single leg with its minimal variants, or a
 * left and a right ski leg. While enabled it listens for messages: gameplay start unlocks
 * everything, landings start a short pose blend, tricks hide the legs in third-person camera, and
 * a leg prototype message supplies the mesh and material. Update does nothing until gameplay has
 * started; its first frame after that records the rest poses and hides the main renderers. Landing
 * from a distance sets landingTicker, which Update counts down while blending each leg from its
 * landing transform back to its rest pose.
 */
using UnityEngine;

public class LegMover : MonoBehaviour
{
  public float posSpeed = 0.1f;
  public float rotSpeed = 0.1f;

	public Surfer surfer;

  public Transform RightLane;
  public Transform LeftLane;
	public Transform landingTransform;
  public Transform Leg;
  public Transform skiLegL;
  public Transform skiLegR;

  public Transform skiLegL_LandingTransform;
  public Transform skiLegR_LandingTransform;
  public Transform minimalLeg;
  public Renderer[] minimalLegRenderers;

  private Vector3 skiLegL_normalPos;
  private Vector3 skiLegR_normalPos;
  private Quaternion skiLegL_normalRot;
  private Quaternion skiLegR_normalRot;
  
  private Vector3 CenterLane_pos;
  private Quaternion CenterLane_rot;  
  private bool isTricking = false;

  private bool legsShowing = true;

	private bool useSkis = false;

  private bool inited = false;

  private float prevPosFactor;
  private float prevRotFactor;
  
  void OnEnable()
  {
    Messenger.AddListener("GameplayStart_LateOne", OnGameplayStart_LateOne);
    Messenger<int, float>.AddListener("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
    Messenger.AddListener("PlayerCrashLanded", OnPlayerCrashLanded);
    
    Messenger<int>.AddListener("TrickStarted", OnTrickStarted);
    Messenger<int,int>.AddListener("TrickDone", OnTrickEnded);
    
    Messenger<GameObject>.AddListener("LegPrototypeReady", OnLegPrototypeReady);
  }
  void OnDisable()
  {
    Messenger.RemoveListener("GameplayStart_LateOne", OnGameplayStart_LateOne);
    Messenger<int, float>.RemoveListener("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
    Messenger.RemoveListener("PlayerCrashLanded", OnPlayerCrashLanded);
    
    Messenger<int>.RemoveListener("TrickStarted", OnTrickStarted);
    Messenger<int,int>.RemoveListener("TrickDone", OnTrickEnded);
    
    Messenger<GameObject>.RemoveListener("LegPrototypeReady", OnLegPrototypeReady);
  }
    
    
  GameObject proto;

  /// <summary>
  /// The prototype reference is stored even before gameplay starts, so OnGameplayStart_LateOne can
  /// apply it later; before then nothing else is done.
  /// </summary>
  public void OnLegPrototypeReady(GameObject prototype)
  {
    proto = prototype;

    if(gameStarted)
    {
      // Only set the material properties when the game is started. Setting this crashes the game randomly. (Specifically, INVALID_ARGUMENT to D3D11.)
      // Perhaps this could happen because Unity tries to load and apply the material before the class has been started up...
      // Also:, crashed when setting the mesh.
      MeshFilter legProtoMeshFilter = proto.GetComponent<MeshFilter>();
      // The mesh is copied only if the prototype has a non-empty one, while material and shadow
      // settings are copied in every case, using the prototype's shared material.
      if(legProtoMeshFilter != null && legProtoMeshFilter.mesh != null && legProtoMeshFilter.mesh.vertexCount > 0)
      {
        Leg.GetComponent<MeshFilter>().mesh = legProtoMeshFilter.mesh;
      }
      Leg.GetComponent<Renderer>().material = proto.GetComponent<Renderer>().sharedMaterial;
      Leg.GetComponent<Renderer>().castShadows = proto.GetComponent<Renderer>().castShadows;
      Leg.GetComponent<Renderer>().receiveShadows = proto.GetComponent<Renderer>().receiveShadows;
    }
  }
    
  /// <summary>
  /// Runs once, from Update on the first frame after gameplay starts, so the recorded centre-lane
  /// and ski rest poses are whatever the transforms hold at that moment. The leg and both ski
  /// renderers start hidden; the minimal leg renderers are left as they are.
  /// </summary>
  void Init()
  {
    // Cached once here, so a later change to the character's ski setting does not switch which
    // legs ShowLegs enables.
    useSkis = CharacterManager.Instance.useSkis;
    
    CenterLane_pos = Leg.localPosition;
    CenterLane_rot = Leg.localRotation;
    
    skiLegL_normalPos = skiLegL.localPosition;
    skiLegR_normalPos = skiLegR.localPosition;
    
    skiLegL_normalRot = skiLegL.localRotation;
    skiLegR_normalRot = skiLegR.localRotation;
    
    Leg.GetComponent<Renderer>().enabled = false;
    skiLegL.GetComponent<Renderer>().enabled = false;
    skiLegR.GetComponent<Renderer>().enabled = false;
    
    inited = true;
  }
    
  private bool gameStarted = false;
  /// <summary>
  /// The prototype message may arrive before this one; replaying it here means the two messages can
  /// come in either order.
  /// </summary>
  void OnGameplayStart_LateOne()
  {
    gameStarted = true;
    if(proto != null)
    {
      // if the prototype already triggered its event before the gameplay was started we have set the properties here when gameStarted is set.
      OnLegPrototypeReady(proto);
    }
  }
    
  void OnTrickStarted(int i)
  {
    isTricking = true;
    // Legs are hidden for tricks only in third-person camera; with other camera types their
    // visibility is left unchanged.
    if(SkinManager.camType == SkinManager.CAMTYPE.third)
    {
      ShowLegs(false);
    }
  }
  void OnTrickEnded(int i, int j)
  {
    isTricking = false;
    if(SkinManager.camType == SkinManager.CAMTYPE.third)
    {
      ShowLegs(true);
    }
  }
    
  private float landingTicker = 0.0f; 
  private float landingTickerDuration = 0.45f;
  /// <summary>
  /// Only a landing from a distance starts the 0.45 second blend; a crash landing resets visibility
  /// without posing the legs. The distance and airtime arguments are not used.
  /// </summary>
  void OnPlayerLandedFromDistance(int dist, float airTime)
  {
    landingTicker = landingTickerDuration; 
    OnPlayerLanded();
  }
  void OnPlayerCrashLanded()
  {
    OnPlayerLanded();
  }
  void OnPlayerLanded()
  {
    isTricking = false;
    if(SkinManager.camType == SkinManager.CAMTYPE.third)
    {
        ShowLegs(true);
    }
  }
    
  /// <summary>
  /// While a trick runs in third-person camera, any request to show becomes a hide, so a landing or
  /// trick-end call is what brings the legs back. With skis, only the two ski renderers are shown;
  /// without skis, the leg and every minimal leg renderer are shown.
  /// </summary>
  public void ShowLegs(bool show)
  {
    if (isTricking && SkinManager.camType == SkinManager.CAMTYPE.third)
    {
      show = false;
    }
    
    if (!show)
    {
      Leg.GetComponent<Renderer>().enabled = false;
      skiLegL.GetComponent<Renderer>().enabled = false;
      skiLegR.GetComponent<Renderer>().enabled = false;

      for (int i = 0; i < minimalLegRenderers.Length; i++)
      {
          minimalLegRenderers[i].enabled = false;
      }
    }
    else
    {
      if (useSkis)
      {
        skiLegL.GetComponent<Renderer>().enabled = true;
        skiLegR.GetComponent<Renderer>().enabled = true;
      }
      else
      {
        Leg.GetComponent<Renderer>().enabled = true;
        for (int i = 0; i < minimalLegRenderers.Length; i++)
        {
          minimalLegRenderers[i].enabled = true;
        }
      }
    }

    legsShowing = show;
  }

  void Update()
  {
    if (!gameStarted)
    {
      return;
    }

    if (!inited)
    {
      Init();
    }

    Vector3 position = CenterLane_pos;
    Quaternion rotation = CenterLane_rot;

    // skis
    position = skiLegL_normalPos;
    rotation = skiLegL_normalRot;

    if (landingTicker > 0.0f)
    {
      // f starts at 1 right after landing and falls toward 0, so the leg begins at the landing
      // transform and eases back to rest; with 0.225 seconds left, f is 0.5 and the pose is
      // halfway between the two.
      float f = landingTicker / landingTickerDuration;
      position = Vector3.Lerp(position, skiLegL_LandingTransform.localPosition, f);
      rotation = Quaternion.Lerp(rotation, skiLegL_LandingTransform.localRotation, f);
    }

    skiLegL.localPosition = position;
    skiLegL.localRotation = rotation;

    position = skiLegR_normalPos;
    rotation = skiLegR_normalRot;

    if (landingTicker > 0.0f)
    {
      float f = landingTicker / landingTickerDuration;
      position = Vector3.Lerp(position, skiLegR_LandingTransform.localPosition, f);
      rotation = Quaternion.Lerp(rotation, skiLegR_LandingTransform.localRotation, f);
    }

    skiLegR.localPosition = position;
    skiLegR.localRotation = rotation;

    // non-skis
    position = CenterLane_pos;
    rotation = CenterLane_rot;

    if (landingTicker > 0.0f)
    {
      float f = landingTicker / landingTickerDuration;
      position = Vector3.Lerp(position, landingTransform.localPosition, f);
      rotation = Quaternion.Lerp(rotation, landingTransform.localRotation, f);
    }

    Leg.localPosition = position; 
    Leg.localRotation = rotation;

    // The minimal leg copies the main leg's pose, so the two stay aligned whether or not a landing
    // blend is running.
    minimalLeg.localPosition = position;
    minimalLeg.localRotation = rotation;

    if (landingTicker > 0.0f)
    {
      // The ticker can end slightly below zero; from then on the > 0 checks skip the blend, so
      // every leg sits at its rest pose.
      landingTicker -= Time.deltaTime;
    }
  }
}
