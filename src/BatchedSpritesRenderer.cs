/*
 * Builds one batched mesh of sprites placed on highway rings: each node index selects a ring,
 * whose position and rotation place a sprite at a per-node or shared offset, scale and color.
 * Optional repeater spacings add extra copies along each ring's local Z. All sprites go into an
 * added SpriteCache, which is baked once at the end.
 */
using UnityEngine;
using System.Collections;

public class BatchedSpritesRenderer : MonoBehaviour
{
	public void Init(Material mat, int[] nodes, Vector3[] offs, Vector3[] scales, Color[] colors = null, float[] repeaterSpacings = null)
	{
		StartCoroutine (InitCo (mat, nodes, offs, scales, colors, repeaterSpacings));
	}

	IEnumerator InitCo(Material mat, int[] nodes, Vector3[] offsets, Vector3[] scales, Color[] colors, float[] repeaterSpacings)
	{
		SpriteCache spriteCache = gameObject.AddComponent <SpriteCache>();
		GetComponent<Renderer>().material = mat;
		var rings = Highway.Instance.rings;

		// Assign the node transforms and colors.
		Vector3 scaleToUseForAllSprites = Vector3.one;
		bool useOneScaleForAllSprites = false;
		// An array shorter than nodes is treated as one shared value taken from element 0, so it
		// must then hold at least one element; for example, 4 nodes with 1 scale all use
		// scales[0].
		if (scales != null && scales.Length < nodes.Length) {
			scaleToUseForAllSprites = scales [0];
			useOneScaleForAllSprites = true;
		}


		if (colors != null && colors.Length < nodes.Length) {
			Color colorToUseForAllSprites = colors [0];
			colors = new Color[nodes.Length];
			for (int i = 0; i < nodes.Length; ++i) {
				colors [i] = colorToUseForAllSprites;
			}
		}

		Vector3 offsetToUseForAllSprites = Vector3.zero;
		bool useOneOffsetForAllSprites = false;
		if (offsets != null && offsets.Length < nodes.Length) {
			offsetToUseForAllSprites = offsets [0];
			useOneOffsetForAllSprites = true;
		}



		// Reserves one sprite per node plus one per repeater; for example, 3 nodes with 2 spacings
		// give 3 × 3 = 9.
		spriteCache.Init (nodes.Length * (repeaterSpacings == null ? 1 : repeaterSpacings.Length + 1));

		for (int i = 0; i < nodes.Length; ++i)
		{
			int o = nodes [i];
			Quaternion rot = rings [o].rot;
			Vector3 position = rings [o].pos;
			Vector3 offset = useOneOffsetForAllSprites ? offsetToUseForAllSprites : offsets [i];
			Vector3 pos = position + rot * offset;
			Vector3 scale = useOneScaleForAllSprites ?
				scaleToUseForAllSprites : scales == null ? Vector3.one : scales [i];
			Color color = colors != null ? colors [i] : Color.white;

			spriteCache.AddOne (pos, rot, scale, color);

			if (repeaterSpacings != null) {
				for (int repeater = 0; repeater < repeaterSpacings.Length; ++repeater) {
					// Each repeater shifts the base offset along local Z before rotating by the
					// ring, so copies follow the ring's orientation.
					Vector3 offset2 = offset + new Vector3 (0, 0, repeaterSpacings [repeater]);
					pos = position + rot * offset2;
					spriteCache.AddOne (pos, rot, scale, color);
				}
			}
		}

		// Baking happens only after every AddOne call, so the cache holds the full set.
		spriteCache.Bake (false);

		yield return 0;
	}
}
