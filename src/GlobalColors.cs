/*
 * Holds the game's shared color palettes and resolves color IDs to actual colors for the track,
 * blocks, elite items, shields, sparks and orbs. Three highway-color properties read the current
 * ring's color from the highway at the playhead and cache it per frame, so many callers in one
 * frame share one lookup. The Get*FromID methods check special IDs from CharacterManager before
 * they index the palette arrays. The Set* methods replace whole arrays instead of editing them in
 * place, and SetShieldColors also pushes its three colors to global shader properties.
 */
using System.Linq;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using UnityStandardAssets.Water;

public static class GlobalColors
	{
		/// <summary>
		/// Track palette read by GetColorFromColorID; it can be replaced by SetTrackColors or by a
		/// GlobalColorsOverride component.
		/// </summary>
		public static Color[] trackColors;

		public static Color[] eliteColors;

		public static Color[] blockColors;

		private static Color highwayColor;

		/// <summary>
		/// Frame number of the last refresh of highwayColor. It starts at -1 so the first read
		/// always refreshes, because Time.frameCount is never negative.
		/// </summary>
		private static int highwayColor_UpdateFrame;

		private static Color highwayColorInverse;

		private static int highwayColorInverse_UpdateFrame;

		private static Color highwayColorSmooth;

		private static int highwayColorSmooth_UpdateFrame;

		/// <summary>
		/// Fallback color for unknown or grey IDs. The static constructor sets it to white, not
		/// grey.
		/// </summary>
		public static Color grey;

		public static Color[] shieldColors;

		public static Color[] sparkColors;

		public static Color[] orbColors;

		public static bool shieldColorsAreDefaults;

		/// <summary>
		/// Shader property IDs, resolved on the first SetShieldColors call and reused on later
		/// calls.
		/// </summary>
		private static int[] shaderColorIDs;

		private static float smoothHighwayColorSpeed;

		/// <summary>
		/// Eases toward the current ring color instead of jumping to it. Each new frame it moves by
		/// the fraction smoothHighwayColorSpeed * deltaTime. With speed 1 and a 0.016 s frame, that
		/// is 1.6% of the remaining distance. It starts from the default transparent black, so it
		/// fades in after start-up.
		/// </summary>
		public static Color HighwayColorSmooth
		{
			get
			{
				Color result;
				// A second read in the same frame returns the cached value, so the lerp runs at
				// most once per frame.
				if (highwayColorSmooth_UpdateFrame == Time.frameCount)
				{
					result = highwayColorSmooth;
				}
				else
				{
					Color target = Highway.Instance.rings[SongSync.Playhead.iCurrentRing].color;
					highwayColorSmooth = Color.Lerp(highwayColorSmooth, target, smoothHighwayColorSpeed * Time.deltaTime);
					highwayColorSmooth_UpdateFrame = Time.frameCount;
					result = highwayColorSmooth;
				}
				return result;
			}
		}

		public static Color HighwayColor
		{
			get
			{
				Color result;
				if (highwayColor_UpdateFrame == Time.frameCount)
				{
					result = highwayColor;
				}
				else
				{
					highwayColor = Highway.Instance.rings[SongSync.Playhead.iCurrentRing].color;
					highwayColor_UpdateFrame = Time.frameCount;
					result = highwayColor;
				}
				return result;
			}
		}

		/// <summary>
		/// Inverts RGB and keeps alpha. For example, (0.2, 0.6, 1, 1) becomes (0.8, 0.4, 0, 1). It
		/// is built on HighwayColor, so it shares that per-frame cache.
		/// </summary>
		public static Color HighwayColorInverse
		{
			get
			{
				Color result;
				if (highwayColorInverse_UpdateFrame == Time.frameCount)
				{
					result = highwayColorInverse;
				}
				else
				{
					Color highwayColor = HighwayColor;
					highwayColorInverse.a = highwayColor.a;
					highwayColorInverse.r = 1f - highwayColor.r;
					highwayColorInverse.g = 1f - highwayColor.g;
					highwayColorInverse.b = 1f - highwayColor.b;
					highwayColorInverse_UpdateFrame = Time.frameCount;
					result = highwayColorInverse;
				}
				return result;
			}
		}

		static GlobalColors()
		{
			GlobalColors.highwayColor = default(Color);
			GlobalColors.highwayColor_UpdateFrame = -1;
			GlobalColors.highwayColorInverse = default(Color);
			GlobalColors.highwayColorInverse_UpdateFrame = -1;
			GlobalColors.highwayColorSmooth = default(Color);
			GlobalColors.highwayColorSmooth_UpdateFrame = -1;
			// The grey fallback starts as white.
			GlobalColors.grey = Color.white;
			GlobalColors.shieldColorsAreDefaults = true;
			GlobalColors.smoothHighwayColorSpeed = 1f;
			GlobalColors.trackColors = new Color[6];
			GlobalColors.trackColors[0] = new Color(0f, 0.29f, 0.08f);
			GlobalColors.trackColors[1] = new Color(0.125f, 0.96f, 0.27f);
			GlobalColors.trackColors[2] = new Color(0.047f, 0.5098f, 0.94f);
			GlobalColors.trackColors[3] = new Color(1f, 0.85f, 0.4157f);
			GlobalColors.trackColors[4] = new Color(1f, 0.27f, 0.2f);
			GlobalColors.trackColors[5] = Color.white;
			GlobalColors.blockColors = new Color[6];
			GlobalColors.blockColors[0] = new Color(0f, 0.29f, 0.08f);
			GlobalColors.blockColors[1] = new Color(0.125f, 0.96f, 0.27f);
			GlobalColors.blockColors[2] = new Color(0.047f, 0.5098f, 0.94f);
			GlobalColors.blockColors[3] = new Color(1f, 0.85f, 0.4157f);
			GlobalColors.blockColors[4] = new Color(1f, 0.27f, 0.2f);
			GlobalColors.blockColors[5] = Color.white;
			GlobalColors.eliteColors = new Color[6];
			GlobalColors.eliteColors[0] = new Color32(109, 0, 255, 255);
			GlobalColors.eliteColors[1] = new Color32(34, 0, 255, 255);
			GlobalColors.eliteColors[2] = new Color32(0, 255, 169, 255);
			GlobalColors.eliteColors[3] = new Color32(196, 202, 0, 255);
			GlobalColors.eliteColors[4] = new Color32(255, 32, 0, 255);
			GlobalColors.eliteColors[5] = new Color32(255, 255, 255, 255);
		}

		/// <summary>
		/// Plain average of the three channels, with alpha kept. For example, (0.3, 0.6, 0.9) gives
		/// 0.6 on every channel.
		/// </summary>
		public static Color GetGreyscaleFromColor(Color color)
		{
			float num = (color.r + color.b + color.g) / 3f;
			return new Color(num, num, num, color.a);
		}

		public static void SetTrackColors(Color[] colors)
		{
			// At least one slot is allocated, so an empty input leaves a single default entry
			// instead of an empty array.
			GlobalColors.trackColors = new Color[Mathf.Max(1, colors.Length)];
			for (int idx = 0; idx < colors.Length; idx++)
			{
				GlobalColors.trackColors[idx] = colors[idx];
			}
		}

		public static Color GetEliteColorFromID(int colorID)
		{
			Color result;
			// ID 8 is answered with grey before the range check runs.
			if (colorID == 8)
			{
				result = GlobalColors.grey;
			}
			else
			{
				// Out-of-range IDs are logged and fall back to grey instead of throwing.
				if (colorID >= GlobalColors.eliteColors.Length)
				{
					Logger.LogError("elite color index out of range: " + colorID);
					result = GlobalColors.grey;
				}
				else
				{
					result = GlobalColors.eliteColors[colorID];
				}
			}
			return result;
		}

		public static Color GetColorFromColorID(int colorID)
		{
			Color result;
			// The two special track IDs are checked before the array index, so they win even when
			// they would also be valid indices.
			if (colorID == CharacterManager.Instance.trackColorBlockType)
			{
				result = GlobalColors.HighwayColor;
			}
			else if (colorID == CharacterManager.Instance.trackColorInverted_BlockType)
			{
				result = GlobalColors.HighwayColorInverse;
			}
			else if (colorID < GlobalColors.trackColors.Length)
			{
				result = GlobalColors.trackColors[colorID];
			}
			else
			{
				// IDs past the end of the palette fall back to the live highway color, not to
				// grey.
				result = GlobalColors.HighwayColor;
			}
			return result;
		}

		public static Color GetBlockColorFromColorID(int colorID)
		{
			Color result;
			if (colorID == CharacterManager.Instance.trackColorBlockType)
			{
				// When TrafficManager supplies an override color, it replaces the highway color
				// for both the normal and the inverted track block types.
				if (TrafficManager.useTrackColorOverride)
				{
					result = TrafficManager.trackColorOverride;
				}
				else
				{
					result = GlobalColors.HighwayColor;
				}
			}
			else if (colorID == CharacterManager.Instance.trackColorInverted_BlockType)
			{
				if (TrafficManager.useTrackColorOverride)
				{
					result = TrafficManager.trackColorOverrideInverse;
				}
				else
				{
					result = GlobalColors.HighwayColorInverse;
				}
			}
			else if (colorID == CharacterManager.Instance.greyBlockType)
			{
				result = GlobalColors.grey;
			}
			else if (colorID < GlobalColors.blockColors.Length && colorID >= 0)
			{
				result = GlobalColors.blockColors[colorID];
			}
			else
			{
				result = GlobalColors.grey;
			}
			return result;
		}

		/// <summary>
		/// Passing null restores the three built-in colors and marks them as defaults. A custom
		/// array fills as many of the three slots as it has, leaves the rest grey, and ignores any
		/// extra entries. For example, one color gives [c0, grey, grey].
		/// </summary>
		public static void SetShieldColors(Color[] colors = null)
		{
			GlobalColors.shieldColors = new Color[3];
			if (colors == null)
			{
				GlobalColors.shieldColorsAreDefaults = true;
				GlobalColors.shieldColors[0] = new Color32(53, 141, 255, 255);
				GlobalColors.shieldColors[1] = new Color32(255, 52, 0, 255);
				GlobalColors.shieldColors[2] = new Color32(103, 53, 176, 255);
			}
			else
			{
				GlobalColors.shieldColorsAreDefaults = false;
				GlobalColors.shieldColors[0] = Color.grey;
				GlobalColors.shieldColors[1] = Color.grey;
				GlobalColors.shieldColors[2] = Color.grey;
				for (int idx = 0; idx < GlobalColors.shieldColors.Length; idx++)
				{
					if (idx < colors.Length)
					{
						GlobalColors.shieldColors[idx] = colors[idx];
					}
				}
			}
			if (GlobalColors.shaderColorIDs == null)
			{
				GlobalColors.shaderColorIDs = new int[3];
				GlobalColors.shaderColorIDs[0] = Shader.PropertyToID("_GlobalShieldColor0");
				GlobalColors.shaderColorIDs[1] = Shader.PropertyToID("_GlobalShieldColor1");
				GlobalColors.shaderColorIDs[2] = Shader.PropertyToID("_GlobalShieldColor2");
			}
			// Every call republishes all three colors to shaders, including the defaults.
			Shader.SetGlobalColor(GlobalColors.shaderColorIDs[0], GlobalColors.shieldColors[0]);
			Shader.SetGlobalColor(GlobalColors.shaderColorIDs[1], GlobalColors.shieldColors[1]);
			Shader.SetGlobalColor(GlobalColors.shaderColorIDs[2], GlobalColors.shieldColors[2]);
		}

		/// <summary>
		/// Uses the same null/default and padding rules as SetShieldColors, but sets no shader
		/// globals and no defaults flag.
		/// </summary>
		public static void SetSparkColors(Color[] colors = null)
		{
			GlobalColors.sparkColors = new Color[3];
			if (colors == null)
			{
				GlobalColors.sparkColors[0] = new Color32(53, 141, 255, 255);
				GlobalColors.sparkColors[1] = new Color32(255, 52, 0, 255);
				GlobalColors.sparkColors[2] = new Color32(103, 53, 176, 255);
			}
			else
			{
				GlobalColors.sparkColors[0] = Color.grey;
				GlobalColors.sparkColors[1] = Color.grey;
				GlobalColors.sparkColors[2] = Color.grey;
				for (int idx = 0; idx < GlobalColors.sparkColors.Length; idx++)
				{
					if (idx < colors.Length)
					{
						GlobalColors.sparkColors[idx] = colors[idx];
					}
				}
			}
		}

		public static void SetOrbColors(Color[] colors = null)
		{
			GlobalColors.orbColors = new Color[3];
			if (colors == null)
			{
				GlobalColors.orbColors[0] = new Color32(53, 141, 255, 255);
				GlobalColors.orbColors[1] = new Color32(255, 52, 0, 255);
				GlobalColors.orbColors[2] = new Color32(103, 53, 176, 255);
			}
			else
			{
				GlobalColors.orbColors[0] = Color.grey;
				GlobalColors.orbColors[1] = Color.grey;
				GlobalColors.orbColors[2] = Color.grey;
				for (int idx = 0; idx < GlobalColors.orbColors.Length; idx++)
				{
					if (idx < colors.Length)
					{
						GlobalColors.orbColors[idx] = colors[idx];
					}
				}
			}
		}

		/// <summary>
		/// Skin colors are applied only when CharacterManager allows it and the array has at least
		/// colorCount entries. Otherwise the call does nothing.
		/// </summary>
		public static void SetBlockColors(Color[] colors)
		{
			if (CharacterManager.Instance.allowSkinToChangeBlockColors_IfItHasEnoughColors && colors.Length >= CharacterManager.Instance.colorCount)
			{
				GlobalColors.SetBlockColorsReal(colors);
			}
		}
		
		public static Color[] GetBlockColors()
		{
		  return GlobalColors.blockColors;
		}

		/// <summary>
		/// Bypasses the allowance and count checks that SetBlockColors applies.
		/// </summary>
		public static void SetBlockColors_FromMod(Color[] colors)
		{
			GlobalColors.SetBlockColorsReal(colors);
		}

		private static void SetBlockColorsReal(Color[] colors)
		{
			// At least six slots are allocated, so index 5 always exists. For example, four input
			// colors leave slot 4 at default and slot 5 set by the check below.
			GlobalColors.blockColors = new Color[Mathf.Max(6, colors.Length)];
			for (int idx = 0; idx < colors.Length; idx++)
			{
				GlobalColors.blockColors[idx] = colors[idx];
			}
			// With five or fewer gameplay colors, slot 5 is forced to the grey fallback, even if
			// the input supplied that slot.
			if (CharacterManager.Instance.colorCount <= 5)
			{
				GlobalColors.blockColors[5] = GlobalColors.grey;
			}
		}
	}
