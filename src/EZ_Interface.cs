/*
 * Declares GUI contracts: a container that is also a drag-drop-capable UI object and tracks child
 * and subject objects, a radio button, a sprite mesh exposing its geometry, and a packable sprite
 * with animation states.
 */
using UnityEngine;

public interface IUIContainer : IUIObject, IEZDragDrop
{
	void AddChild(GameObject go);
	void RemoveChild(GameObject go);
	void AddSubject(GameObject go);
	void RemoveSubject(GameObject go);
}

public interface IRadioButton
{
	bool Value
	{
		get;
		set;
	}

	string name
	{
		get;
		set;
	}
}

public interface ISpriteMesh
{
	SpriteRoot sprite { get; set; }
	Texture texture { get; }
	Material material { get; }
	Vector3[] vertices { get; }
	Vector2[] uvs { get; }
	Vector2[] uvs2 { get; }
	bool UseUV2 { get; set; }

	void Init();
	/// <summary>
	/// Vertices, UVs and colours each have their own update call.
	/// </summary>
	void UpdateVerts();
	void UpdateUVs();
	void UpdateColors(Color color);
	void Hide(bool tf);
	bool IsHidden();
}

public interface ISpritePackable
{
	GameObject gameObject { get; }
	TextureAnim[] States { get; set; }
	SpriteRoot.ANCHOR_METHOD Anchor { get; }
	Color Color { get; set; }
	bool SupportsArbitraryAnimations { get; }
}
