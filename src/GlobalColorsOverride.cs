/*
 * Replaces the global track palette with this component's colors when the "OverrideColorsNow"
 * message arrives, but only while the object is active, the component is enabled and the array is
 * non-empty.
 */
using System.Linq;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using UnityStandardAssets.Water;

public class GlobalColorsOverride : MonoBehaviour
	{
		public Color[] colors;

		private void Start()
		{
			for (int idx = 0; idx < this.colors.Length; idx++)
			{
			}
		}

		private void OnEnable()
		{
			// Registration follows enable/disable, so disabled components do not receive the
			// message.
			Messenger.AddListener("OverrideColorsNow", new Callback(this.OnOverrideColorsNow));
		}

		private void OnDisable()
		{
			Messenger.RemoveListener("OverrideColorsNow", new Callback(this.OnOverrideColorsNow));
		}

		private void OnOverrideColorsNow()
		{
			if (base.gameObject.activeSelf && base.enabled && this.colors.Length > 0)
			{
				Debug.Log("Overriding color from: " + base.gameObject.name);
				// Assigns the array itself, so later edits to colors also change the global track
				// palette.
				GlobalColors.trackColors = this.colors;
			}
		}
	}
