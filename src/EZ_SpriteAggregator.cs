/*
 * Declares asset lookup and loading delegates, plus the contract for an object that packs source
 * textures into sprite frames and supplies one shared material.
 */
using UnityEngine;
using System;

public delegate string PathFromGUIDDelegate(string path);
public delegate UnityEngine.Object LoadAssetDelegate(string path, Type type);
public delegate string GUIDFromPathDelegate(string guid);
public delegate UnityEngine.Object AssetLoaderDelegate(string path, Type type);
public delegate string GetAssetPathDelegate(UnityEngine.Object asset);

public interface ISpriteAggregator
{
	Texture2D[] SourceTextures { get; }
	CSpriteFrame[] SpriteFrames { get; }
	CSpriteFrame DefaultFrame { get; }
	GameObject gameObject { get; }
	bool DoNotTrimImages { get; }

	/// <summary>
	/// Aggregate takes path, GUID and load functions as arguments rather than resolving assets
	/// itself.
	/// </summary>
	void Aggregate(PathFromGUIDDelegate guid2Path, LoadAssetDelegate load, GUIDFromPathDelegate path2Guid);

	// Returns the material to be used by all of the ISpriteMesh components
	// that make use of textures that belong to this aggregator.
	Material GetPackedMaterial(out string errString);

	void SetUVs(Rect uvs);
}
