/*
 * Each frame while the game runs, this drives shader parameters on a sky screen material, a pair
 * of shield manifold materials and an optional second pair, and sets two shield lights. Start
 * caches the shared materials once, and Update lazily fetches property IDs, then writes real time,
 * intensity and an accumulated intensity time to every material. The manifolds and lights follow
 * the smoothed music intensity, while the sky screen uses the highway's current intensity.
 */
using UnityEngine;
using UnityEngine.UI;

public class ShaderUpdater_shield : MonoBehaviour
{
	public Renderer skyscreen;
	public Renderer manifoldL;
	public Renderer manifoldR;
	public Light lightL;
	public Light lightR;
	public float lightIntensityMin = 1f;
	public float lightIntensityMax = 3.5f;
	public Renderer manifoldL2;
	public Renderer manifoldR2;
	public Renderer skySphereGO;

	private Material skyMat;
	private Material manifoldMatL;
	private Material manifoldMatR;
	private Material manifoldMatL2;
	private Material manifoldMatR2;

	#region cache variables for better performance
	/// <summary>
	/// A value of -1 means the ID has not been fetched yet; Update checks iGlobalTimeID alone and
	/// then fills all three.
	/// </summary>
	private int iGlobalTimeID = -1;
	private int iIntensityID = -1;
	private int iIntensityTimeID = -1;
	#endregion

	/// <summary>
	/// Advances by intensity times frame time, so shader animation speeds up with intensity; for
	/// example, intensity 2 over a 0.5 s frame adds 1.
	/// </summary>
	private float intensityTime = 0f;

	// Use this for initialization
	void Start()
	{
		if (skyscreen == null)
		{
			return;
		}

		// Shared materials are edited directly, so every renderer using them sees the same values.
		skyMat = skyscreen.sharedMaterial;

		manifoldMatL = manifoldL.sharedMaterial;
		manifoldMatR = manifoldR.sharedMaterial;

		if(manifoldL2 != null && manifoldR2 != null)
		{
			manifoldMatL2 = manifoldL2.sharedMaterial;
			manifoldMatR2 = manifoldR2.sharedMaterial;
		}
	}

	// Update is called once per frame
	void Update()
	{
		// Without a sky screen, Start cached nothing, so Update must stop here too.
		if (skyscreen == null || !Game.Instance.gameIsRunning)
			return;

		#region fetch shader property IDs if necessary
		if (iGlobalTimeID < 0)
		{
			iGlobalTimeID = Shader.PropertyToID("iGlobalTime");
			iIntensityID = Shader.PropertyToID("iIntensity");
			iIntensityTimeID = Shader.PropertyToID("iIntensityTime");
		}
		#endregion

		float intensity = Highway.Instance.GetCurrentIntensity();
		intensityTime += intensity * Time.deltaTime;


		// manifold
		// this is a double-sided shader with a pair of materials.
		float projectileIntensityForShield = MusicStats.smoothIntensity;
		manifoldMatL.SetFloat(iGlobalTimeID, Time.realtimeSinceStartup);
		manifoldMatL.SetFloat(iIntensityID, projectileIntensityForShield);
		manifoldMatL.SetFloat(iIntensityTimeID, intensityTime);
		manifoldMatR.SetFloat(iGlobalTimeID, Time.realtimeSinceStartup);
		manifoldMatR.SetFloat(iIntensityID, projectileIntensityForShield);
		manifoldMatR.SetFloat(iIntensityTimeID, intensityTime);

		// control the shield lighting
		if (lightL != null && lightR != null)
		{
			// This maps intensity linearly onto the light range; with the defaults, 0.4 gives 1 +
			// 0.4 × 2.5 = 2.0.
			float lightIntensity = lightIntensityMin + (projectileIntensityForShield * (lightIntensityMax - lightIntensityMin));
			lightL.intensity = lightIntensity;
			lightR.intensity = lightIntensity;
		}

		// skyscreen 
		skyMat.SetFloat(iGlobalTimeID, Time.realtimeSinceStartup);
		skyMat.SetFloat(iIntensityID, intensity);
		skyMat.SetFloat(iIntensityTimeID, intensityTime);

		// support optional second shield
		if (manifoldL2 != null && manifoldR2 != null)
		{
			manifoldMatL2.SetFloat(iGlobalTimeID, Time.realtimeSinceStartup);
			manifoldMatL2.SetFloat(iIntensityID, projectileIntensityForShield);
			manifoldMatL2.SetFloat(iIntensityTimeID, intensityTime);
			manifoldMatR2.SetFloat(iGlobalTimeID, Time.realtimeSinceStartup);
			manifoldMatR2.SetFloat(iIntensityID, projectileIntensityForShield);
			manifoldMatR2.SetFloat(iIntensityTimeID, intensityTime);
		}
	}
}
