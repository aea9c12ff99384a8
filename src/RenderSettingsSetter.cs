/*
 * Snapshots the scene fog when GameplayStart arrives, then swaps in squared-exponential fog tinted
 * from the highway color during long jumps and restores the snapshot on landing. Nothing runs
 * before that message, or while either the skin-wide or the per-component switch is off.
 */
using UnityEngine;

/// <summary>
/// Changes the fog in the Render Settings while the surfer is jumping, and restores it on landing.
/// </summary>
public class RenderSettingsSetter : MonoBehaviour
{
	public Surfer surfer;

	public float jumpFogColorScaler = 0.3f;
	public bool allowJumpFogEffect = true;

	bool hasStarted;
	bool normalFogIsOn;
	FogMode normalFogMode = FogMode.Linear;
	Color normalFogColor = new Color(0,0,0);
	
	void OnEnable () 
	{
		Messenger.AddListener("GameplayStart", OnGameplayStart);
	}
	
	void OnDisable () 
	{
		Messenger.RemoveListener ("GameplayStart", OnGameplayStart);
	}
	
	void OnGameplayStart()
	{
		normalFogIsOn = RenderSettings.fog;
		normalFogColor = RenderSettings.fogColor;
		normalFogMode = RenderSettings.fogMode;
		
		hasStarted = true;
	}

	bool prev_isJumping = false;
	void Update()
	{
		if(!hasStarted || !SkinManager.allowFogColorEffectWhenJumping || !allowJumpFogEffect)
			return;

		if(surfer.isJumping)
		{
			if(surfer.airSeconds > 1.0f && !prev_isJumping)
			{
				RenderSettings.fog = true;
				RenderSettings.fogColor = GlobalColors.HighwayColor*jumpFogColorScaler;
				RenderSettings.fogMode = FogMode.ExponentialSquared;
			}

			// Re-applied on every jumping frame, so the fog tracks the current highway color
			// scaled by jumpFogColorScaler.
			RenderSettings.fogColor = GlobalColors.HighwayColor*jumpFogColorScaler;
		}
		else
		{
			// Restores only on the landing frame, when the previous frame was still jumping.
			if(prev_isJumping)
			{
				RenderSettings.fog = normalFogIsOn;
				RenderSettings.fogColor = normalFogColor;
				RenderSettings.fogMode = normalFogMode;
			}
		}
		prev_isJumping = surfer.isJumping;
	}
}
