/*
 * Settings for drawing a batch renderer's far copies as sprites: minNodeDist is the track distance
 * (in nodes) that separates full meshes from sprites, scale the sprite size. BatchRenderEveryFrame
 * reads both when it has a distant sprite cache.
 */
using UnityEngine;

public class BRE_DistantSpriteProxies : MonoBehaviour
{
	public float minNodeDist;
	public Vector3 scale = Vector3.one;
}
