/*
 * Configures a GlowEffect on the same GameObject. It enables the effect at gameplay start in
 * Visualizer mode, then each frame while the game runs it copies blur passes and spread from Game.
 */
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using UnityStandardAssets.Water;

public class GlowEffectColorSetter : MonoBehaviour
	{
		private GlowEffect glowEffect;

		public bool enableGlowEffectIfVisualizerMode = true;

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
			// The reference is fetched only on the "GameplayStart" message, so Update does nothing
			// before that message arrives.
			this.glowEffect = base.gameObject.GetComponent<GlowEffect>();
			if (this.glowEffect)
			{
				if (this.enableGlowEffectIfVisualizerMode && Game.Instance.mode == Game.Modes.Visualizer)
				{
					this.glowEffect.enabled = true;
				}
			}
			else
			{
				Logger.LogError("GlowEffectColorSetter: failed to get needed references");
			}
		}

		private void Update()
		{
			if (Game.Instance.gameIsRunning)
			{
				// Zero passes disables the effect. Nothing here turns it back on if the pass count
				// later rises.
				if (Game.Instance.glowPasses < 1)
				{
					if (this.glowEffect)
					{
						this.glowEffect.enabled = false;
					}
				}
				else if (this.glowEffect)
				{
					this.glowEffect.glowTint = Color.white;
					// The tint is white with zero alpha.
					this.glowEffect.glowTint.a = 0f;
					this.glowEffect.blurIterations = Game.Instance.glowPasses;
					this.glowEffect.blurSpread = Game.Instance.glowSpread;
				}
			}
		}
	}
