// Stand-in for the Unity engine's legacy text and image elements: GUIElement, GUIText, GUITexture, TextMesh; draw nothing.
using System;

namespace UnityEngine
{
	public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }
	public enum TextAlignment { Left = 0, Center = 1 }
	public enum FontStyle { Normal = 0, Bold = 1 }

	public partial class GUIElement : Behaviour
	{
	}

	public partial class GUIText : GUIElement
	{
		Material textMaterial;
		public string text { get; set; } = "";
		public TextAlignment alignment { get; set; }
		public Vector2 pixelOffset { get; set; }
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
		public float lineSpacing { get; set; } = 1f;
		public Color color { get; set; } = Color.white;
		public Material material { get { return textMaterial ?? (textMaterial = new Material(Shader.Find("GUI/Text Shader"))); } set { textMaterial = value; } }

		public Rect GetScreenRect()
		{
			string[] lines = (text ?? "").Split('\n');
			int longest = 0;
			foreach (string line in lines)
				longest = Math.Max(longest, line.Length);
			float size = fontSize > 0 ? fontSize : 16f;
			Vector3 p = transform.position;
			return new Rect(p.x * Screen.width + pixelOffset.x, p.y * Screen.height + pixelOffset.y, longest * size * 0.5f, lines.Length * size * lineSpacing);
		}
	}

	public partial class GUITexture : GUIElement
	{
		public Texture texture { get; set; }
		public Rect pixelInset { get; set; }
	}

	public partial class TextMesh : Component
	{
		public string text { get; set; } = "";
		public int fontSize { get; set; }
		public float characterSize { get; set; } = 1f;
		public bool richText { get; set; } = true;
		public TextAnchor anchor { get; set; }
		public TextAlignment alignment { get; set; }
	}
}
