// Stand-in for Sonic Ether's Natural Bloom & Dirty Lens asset: keeps its settings, renders nothing.
using UnityEngine;

public partial class SENaturalBloomAndDirtyLens : MonoBehaviour
{
	public float bloomIntensity, lensDirtIntensity;
	public Texture2D lensDirtTexture;
}
