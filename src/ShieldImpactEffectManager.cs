/*
 * Draws ripples where a shield mesh is hit by writing up to 12 hit records into the renderer's
 * second material. OnHit turns the world hit point into the mesh's local space, keeps it with a
 * strength in w, and sets power and color; hits closer together than ReactSpeed seconds are
 * dropped. Slots are reused in turn, so the thirteenth accepted hit overwrites the first. Each
 * frame Update advances the throttle timer and FadeMask decays every live strength and uploads
 * position and color. Setup, hits and fading all return early while allowShieldImpactEffect is
 * false.
 */
using UnityEngine;

public class ShieldImpactEffectManager : MonoBehaviour {

	/// <summary>
	/// Hides the inherited transform property and stays null until Awake fills it.
	/// </summary>
	Transform transform;
	MeshFilter mesh;
	/// <summary>
	/// Slot count; the property names built in Start run from index 0 to interpolators - 1.
	/// </summary>
	int interpolators = 12; 
	int[] shaderPosID;
	int[] shaderPowID;
	int[] shaderColorID; 

	Vector4[] shaderPos;
	Vector4[] shaderColors;

	/// <summary>
	/// Next slot to write; it wraps to 0 after the last one.
	/// </summary>
	int curProp = 0;
	/// <summary>
	/// Seconds since the last accepted hit; at 0 on start, so a hit before the first Update is
	/// dropped.
	/// </summary>
	float curTime = 0f;

	public float DecaySpeed = 2f;
	public float ReactSpeed = .1f;
	public bool FixNonUniformScale;
	public Material mat;

	bool allowShieldImpactEffect = false;


	public float rayHitPower;
	public float rayHitAlpha = 1f;


	void Awake()
	{
		transform = GetComponent<Transform>();
	}

	void Start()
	{
		if (!allowShieldImpactEffect)
		{
			Material[] mats = gameObject.GetComponent<Renderer>().materials;
			gameObject.GetComponent<Renderer>().materials = new Material[] { mats[0] };
			return;
		}

		// Material index 1 is the one driven, so the renderer needs at least two materials.
		mat = gameObject.GetComponent<Renderer>().materials[1];
		mesh = gameObject.GetComponent<MeshFilter>();


		shaderPosID = new int[interpolators];
		shaderPowID = new int[interpolators];
		shaderColorID = new int[interpolators];

		for (int i = 0; i < interpolators; i++)
		{
			shaderPosID[i] = Shader.PropertyToID("_Pos_" + i.ToString());
			shaderPowID[i] = Shader.PropertyToID("_Pow_" + i.ToString());
			shaderColorID[i] = Shader.PropertyToID("_Color_" + i.ToString());

		}
		shaderPos = new Vector4[interpolators];
		shaderColors = new Vector4[interpolators];
	}

	public void OnRayHit_Manual(RaycastHit hitInfo)
	{
		OnHit(hitInfo.point, rayHitPower, rayHitAlpha);
	}

	public void OnHit(Vector3 hitPoint, float hitPower = 0f, float hitAlpha = 1f)
	{
		OnHit(hitPoint, new Vector4(1f, 1f, 1f, 1f), hitPower, hitAlpha);
	}

	public void OnHit(Vector3 hitPoint, Vector4 hitColor, float hitPower = 0f, float hitAlpha = 1f)
	{
		if (!allowShieldImpactEffect)
		{
			return;
		}

		// With ReactSpeed 0.1, a hit 0.05 s after the previous accepted one is ignored.
		if (curTime >= ReactSpeed)
		{
			Vector4 pos = mesh.transform.InverseTransformPoint(hitPoint);
			// w is the ripple's starting strength, clamped to 0..1, which FadeMask then decays.
			pos.w = Mathf.Clamp(hitAlpha, 0f, 1f);

			shaderPos[curProp] = pos;
			shaderColors[curProp] = hitColor;


			if (FixNonUniformScale)
			{
				// When the lossy scale differs between axes, the local position is multiplied back
				// by it per axis.
				if (!(Mathf.Approximately(transform.lossyScale.x, transform.lossyScale.y) &&
					 Mathf.Approximately(transform.lossyScale.y, transform.lossyScale.z) &&
					 Mathf.Approximately(transform.lossyScale.y, transform.lossyScale.z))
					)
				{
					shaderPos[curProp].x *= transform.lossyScale.x;
					shaderPos[curProp].y *= transform.lossyScale.y;
					shaderPos[curProp].z *= transform.lossyScale.z;
				}
			}

			// Position is not uploaded here; FadeMask sends it on the next Update while w is above
			// 0.
			mat.SetFloat(shaderPowID[curProp], hitPower);
			mat.SetVector(shaderColorID[curProp], hitColor);

			curTime = 0f;
			curProp++;
			if (curProp == interpolators)
			{
				curProp = 0;
			}

		}
	}


	void FadeMask()
	{
		if (!allowShieldImpactEffect)
		{
			return;
		}

		for (int i = 0; i < interpolators; i++)
		{
			// Slots at 0 are skipped; the pass that clamps w to 0 still uploads it, so the
			// material ends with that ripple off.
			if (shaderPos[i].w > 0f)
			{
				// Targets just below zero so w crosses 0 and clamps there instead of only
				// approaching it; at DecaySpeed 2 and 60 fps each frame removes about 3.3% of the
				// strength.
				shaderPos[i].w = Mathf.Lerp(shaderPos[i].w, -.0001f, Time.deltaTime * DecaySpeed);
				shaderPos[i].w = Mathf.Clamp(shaderPos[i].w, 0f, 1f);
                        mat.SetVector(shaderPosID[i], shaderPos[i]);
                mat.SetVector(shaderColorID[i], shaderColors[i]);
            }
        }
	}


	void Update()
	{
		// The timer advances before fading and keeps running even when the effect is off.
		curTime += Time.deltaTime;
		FadeMask();
	}
}
