// Stand-in for Heathen's Selective Glow asset: keeps its shaders and settings, renders nothing.
using UnityEngine;

public partial class SelectiveGlow : MonoBehaviour
{
	public Shader compositeShader, renderGlowShader, blurShader, fastBlurShader;
	public bool UseFastBlur;

	public void Init() { }
}
