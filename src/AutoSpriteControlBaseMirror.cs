/*
 * Records an AutoSpriteControlBase's text and text Z offset so DidChange can spot edits, push the
 * changed value back onto the control, and otherwise defer to the base class's checks.
 */
using UnityEngine;

public class AutoSpriteControlBaseMirror : SpriteRootMirror {
	string text;
	float textOffsetZ;

	public override void Mirror(SpriteRoot s)
	{
		var asc = (AutoSpriteControlBase)s;
		base.Mirror(s);
		this.text = asc.text;
		this.textOffsetZ = asc.textOffsetZ;
	}

	public override bool DidChange(SpriteRoot s)
	{
		var asc = (AutoSpriteControlBase)s;

		if (this.text != asc.text) {
			asc.Text = asc.text;
			return true;
		}

		if (this.textOffsetZ != asc.textOffsetZ) {
			if (asc.spriteText != null) {
				asc.spriteText.offsetZ = asc.textOffsetZ;
			}
			return true;
		}

		return base.DidChange (s);
	}

}
