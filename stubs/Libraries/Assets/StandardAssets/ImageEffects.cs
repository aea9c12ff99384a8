// Stand-in for Unity's Standard Assets image effects (and the Water/CinematicEffects namespaces the scripts import): settings are kept, nothing is rendered.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
	public partial class GlowEffect : MonoBehaviour
	{
		public Color glowTint;
		public int blurIterations;
		public float blurSpread;
	}

	public partial class GlobalFogU5 : MonoBehaviour
	{
		public Shader fogShader;
		public float heightDensity, height;
		public bool heightFog;
	}

	public partial class Crease : MonoBehaviour
	{
		public float intensity;
	}
}

namespace UnityStandardAssets.Water
{
	internal static partial class NamespaceMarker
	{
	}
}

namespace UnityStandardAssets.CinematicEffects
{
	internal static partial class NamespaceMarker
	{
	}
}

// The older global-namespace motion blur, which MotionBlurAmountSetter names without an import.
public partial class MotionBlur : MonoBehaviour
{
	public float blurAmount;
}
