/*
 * Abstract contract for a sprite component whose source textures are gathered through asset-path
 * delegates and packed into one material, after which it receives its UV rectangle.
 */
using UnityEngine;

public abstract class PackableStub : MonoBehaviour {

	abstract public Texture2D[] SourceTextures { get; }
	abstract public CSpriteFrame[] SpriteFrames { get; }
	abstract public CSpriteFrame DefaultFrame { get; }
	abstract public bool DoNotTrimImages { get; set; }

	abstract public void Aggregate(
		PathFromGUIDDelegate guid2Path,
		LoadAssetDelegate load,
		GUIDFromPathDelegate path2Guid);

	abstract public Material GetPackedMaterial(out string errString);
	
	abstract public void SetUVs(Rect uvs);
}
