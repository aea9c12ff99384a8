/*
 * Keeps a snapshot of a SimpleSprite's pixel rectangle so changes can be found, and marks the
 * sprite's UVs for rebuilding when that rectangle moves or resizes.
 */
using UnityEngine;

public class SimpleSpriteMirror : SpriteRootMirror
{
	/// <summary>
	/// The casts require s to be a SimpleSprite.
	/// </summary>
	public override void Mirror(SpriteRoot s)
	{
		base.Mirror(s);
		this.lowerLeftPixel = ((SimpleSprite)s).lowerLeftPixel;
		this.pixelDimensions = ((SimpleSprite)s).pixelDimensions;
	}

	public override bool DidChange(SpriteRoot s)
	{
		if (base.DidChange(s))
		{
			return true;
		}
		if (((SimpleSprite)s).lowerLeftPixel != this.lowerLeftPixel)
		{
			s.uvsInitialized = false;
			return true;
		}
		
		if (((SimpleSprite)s).pixelDimensions != this.pixelDimensions)
		{
			s.uvsInitialized = false;
			return true;
		}
		
		
		
		return false;
	}
	public UnityEngine.Vector2 lowerLeftPixel;
	public UnityEngine.Vector2 pixelDimensions;
}
