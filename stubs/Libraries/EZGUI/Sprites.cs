// Stand-in for the EZ GUI asset's sprites and text: SpriteRoot, SimpleSprite, SpriteText, their mirrors and easing maths; they keep what is set and draw nothing.
using UnityEngine;

public partial class SpriteRoot : MonoBehaviour
{
	public enum ANCHOR_METHOD
	{
	}

	public bool uvsInitialized;
	public Color color = Color.white;
	bool hidden;
	Texture2D texture;

	public void Hide(bool tf)
	{
		hidden = tf;
	}

	public void SetTexture(Texture2D tex)
	{
		texture = tex;
	}
}

public partial class SimpleSprite : SpriteRoot
{
	public Vector2 lowerLeftPixel;
	public Vector2 pixelDimensions;
}

public partial class SpriteRootMirror
{
	public virtual void Mirror(SpriteRoot s)
	{
	}

	public virtual bool DidChange(SpriteRoot s)
	{
		return false;
	}
}

public partial class SpriteText : MonoBehaviour
{
	public string text = "";
	public float offsetZ;
	public float characterSize = 1f;
	public float maxWidth;
	public Camera renderCamera;

	public string Text
	{
		get { return text; }
		set { text = value ?? ""; }
	}
}

public partial class TextureAnim
{
}

public partial class CSpriteFrame
{
}

public partial class EZTransitionList
{
}

public partial class EZAnimation
{
	public enum EASING_TYPE
	{
		Linear,
		QuarticOut,
	}

	public static float expIn(float t, float b, float c, float d)
	{
		return t == 0f ? b : c * Mathf.Pow(2f, 10f * (t / d - 1f)) + b;
	}

	public static float expOut(float t, float b, float c, float d)
	{
		return t == d ? b + c : c * (1f - Mathf.Pow(2f, -10f * t / d)) + b;
	}
}
