/*
 * Poses two arm models by blending each arm's local position and rotation between a captured
 * center pose and lane target transforms, driven by the surfer's strafeCosmetic value. Two
 * messages drive setup: ArmPrototypeReady supplies a prototype whose mesh, material and shadow
 * settings are copied to both arm renderers, and GameplayStart_LateOne switches posing on. Either
 * message may arrive first, because the prototype is stored and reapplied once gameplay starts.
 * The first Update after that captures the arms' current local poses as the center pose, and each
 * later frame overwrites the arms from it.
 */
using UnityEngine;
#pragma warning disable 0162
#pragma warning disable 0219

public class ArmMover : MonoBehaviour
{
	
	public Surfer surfer;
	public Transform RightLane_LeftArm;
	public Transform RightLane_RightArm;
	public Transform LeftLane_LeftArm;
	public Transform LeftLane_RightArm;
	public Transform LeftArm;
	public Transform RightArm;
    public Transform RightLane_LeftArm_Mouse;
    public Transform LeftLane_RightArm_Mouse;
	public Material normalMaterial;
	public Material twoToneMaterial;
	public MeshRenderer leftRenderer;
	public MeshRenderer rightRenderer;
    public Material normalMaterial_RightArm;
	private Vector3 CenterLane_LeftArm_pos;
	private Quaternion CenterLane_LeftArm_rot;
	private Vector3 CenterLane_RightArm_pos;
	private Quaternion CenterLane_RightArm_rot;
	private Vector3 prevPosLeft;
	private Quaternion prevRotLeft;
	private Vector3 prevPosRight;
	private Quaternion prevRotRight;
	private GameObject proto;
	private bool inited;
	private bool gameStarted;
	
	private void OnEnable()
	{
		// Removal in OnDisable works with fresh delegate instances because C# delegates compare
		// equal by target and method.
		Messenger.AddListener("GameplayStart_LateOne", new Callback(this.OnGameplayStart_LateOne));
		Messenger<GameObject>.AddListener("ArmPrototypeReady", new Callback<GameObject>(this.OnArmPrototypeReady));
	}
	
	private void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart_LateOne", new Callback(this.OnGameplayStart_LateOne));
		Messenger<GameObject>.RemoveListener("ArmPrototypeReady", new Callback<GameObject>(this.OnArmPrototypeReady));
	}
	
	private void OnArmPrototypeReady(GameObject protoType)
	{
		// The prototype is kept even before gameplay starts so OnGameplayStart_LateOne can replay
		// this handler later.
		this.proto = protoType;
		if (this.gameStarted)
		{
			MeshFilter protoMeshFilter = this.proto.GetComponent<MeshFilter>();
			// A missing or empty mesh is skipped, leaving the arms' current meshes, while
			// materials and shadow settings are still copied.
			if (protoMeshFilter != null && protoMeshFilter.mesh != null && protoMeshFilter.mesh.vertexCount > 0)
			{
				this.SetMesh(protoMeshFilter.mesh);
			}
			this.leftRenderer.material = this.proto.GetComponent<Renderer>().sharedMaterial;
			this.rightRenderer.material = this.proto.GetComponent<Renderer>().sharedMaterial;
			this.leftRenderer.castShadows = this.proto.GetComponent<Renderer>().castShadows;
			this.leftRenderer.receiveShadows = this.proto.GetComponent<Renderer>().receiveShadows;
			this.rightRenderer.castShadows = this.proto.GetComponent<Renderer>().castShadows;
			this.rightRenderer.receiveShadows = this.proto.GetComponent<Renderer>().receiveShadows;
			// Overwriting both normal materials means a later Init assigns the prototype's
			// material rather than the inspector-set ones.
			this.normalMaterial = this.proto.GetComponent<Renderer>().sharedMaterial;
            this.normalMaterial_RightArm = this.proto.GetComponent<Renderer>().sharedMaterial;
		}
	}
	
	/**
	 * Sets the mesh:
	 * 
	 * @param mesh
	 */
	private void SetMesh(Mesh mesh)
	{
		this.leftRenderer.gameObject.GetComponent<MeshFilter>().mesh = mesh;
		this.rightRenderer.gameObject.GetComponent<MeshFilter>().mesh = mesh;
	}
	
	private void Init()
	{
		// Init runs once, on the first gameplay frame, so the arms' pose at that moment becomes
		// the center pose every blend starts from.
		this.CenterLane_LeftArm_pos = this.LeftArm.localPosition;
		this.CenterLane_LeftArm_rot = this.LeftArm.localRotation;
		this.CenterLane_RightArm_pos = this.RightArm.localPosition;
		this.CenterLane_RightArm_rot = this.RightArm.localRotation;
		this.prevPosLeft = this.CenterLane_LeftArm_pos;
		this.prevRotLeft = this.CenterLane_LeftArm_rot;
		this.prevPosRight = this.CenterLane_RightArm_pos;
		this.prevRotRight = this.CenterLane_RightArm_rot;
		this.leftRenderer.material = this.normalMaterial;
		this.rightRenderer.material = this.normalMaterial_RightArm;
		this.inited = true;
	}
	
	private void OnGameplayStart_LateOne()
	{
		this.gameStarted = true;
		if (this.proto != null)
		{
			this.OnArmPrototypeReady(this.proto);
		}
	}

	private void Update()
	{
		if (this.gameStarted)
        {
			if (!this.inited)
				this.Init();
            
            bool isMouseControl = Game.Instance.GetIsMouseControl();
            

            Quaternion qRotLeft;
            Quaternion qRotRight;
            Vector3 v3PosLeft;
            Vector3 v3PosRight;
	
			if (this.surfer.strafeCosmetic > 0f) // Camera strafing is left
			{
				// Positive strafe blends toward the right-lane targets; t is strafe divided by 3
				// then scaled by 0.4, so a strafe of 1.5 gives 0.2 and 3 gives 0.4. Both Lerp
				// calls clamp t to 0..1, so values above 7.5 hold the full target pose.
				float LerpValue = this.surfer.strafeCosmetic / 3f;

				LerpValue *= 0.4f;

                // Under mouse control only the left arm switches to a mouse-specific target; the
                // right arm keeps its normal right-lane target.
                Transform leftTarget = isMouseControl ? this.RightLane_LeftArm_Mouse : this.RightLane_LeftArm;
                v3PosLeft = Vector3.Lerp(this.CenterLane_LeftArm_pos, leftTarget.localPosition, LerpValue);
                qRotLeft = Quaternion.Lerp(this.CenterLane_LeftArm_rot, leftTarget.localRotation, LerpValue);

                v3PosRight = Vector3.Lerp(this.CenterLane_RightArm_pos, this.RightLane_RightArm.localPosition, LerpValue);
                qRotRight = Quaternion.Lerp(this.CenterLane_RightArm_rot, this.RightLane_RightArm.localRotation, LerpValue);
			}
			else // Camera strafing is right
			{
				// Zero strafe also lands here and yields t of 0, the center pose; negative strafe
				// is negated so t stays positive while blending toward left-lane targets.
				float LerpValue = -this.surfer.strafeCosmetic / 3f;

				LerpValue *= 0.4f;

                v3PosLeft = Vector3.Lerp(this.CenterLane_LeftArm_pos, this.LeftLane_LeftArm.localPosition, LerpValue);
                qRotLeft = Quaternion.Lerp(this.CenterLane_LeftArm_rot, this.LeftLane_LeftArm.localRotation, LerpValue);

                // The mirror case: here only the right arm uses a mouse-specific target.
                Transform rightTarget = isMouseControl ? this.LeftLane_RightArm_Mouse : this.LeftLane_RightArm;
                v3PosRight = Vector3.Lerp(this.CenterLane_RightArm_pos, rightTarget.localPosition, LerpValue);
                qRotRight = Quaternion.Lerp(this.CenterLane_RightArm_rot, rightTarget.localRotation, LerpValue);
			}

            this.LeftArm.localPosition = v3PosLeft;
            this.LeftArm.localRotation = qRotLeft;
            this.RightArm.localPosition = v3PosRight;
            this.RightArm.localRotation = qRotRight;
		}
	}
}
