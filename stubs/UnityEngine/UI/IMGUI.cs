// Stand-in for the Unity engine's immediate-mode GUI: GUI, GUIStyle, GUISkin, Event; draws nothing. The engine loop
// sends each frame's key presses and typed characters as KeyDown events, then a Repaint; a text field with the
// keyboard focus takes the typed characters ('\b' deletes one) and uses up the event.
namespace UnityEngine
{
	public enum EventType { MouseDown = 0, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

	public partial class Event
	{
		public static Event current { get; set; } = new Event { type = EventType.Layout };
		public EventType type { get; set; }
		public KeyCode keyCode { get; set; }
		public char character { get; set; }
	}

	public partial class GUIStyleState
	{
		public Color textColor { get; set; }
	}

	public partial class GUIStyle
	{
		public GUIStyleState normal { get; set; } = new GUIStyleState();
		public int fontSize { get; set; }
	}

	public partial class GUISkin : ScriptableObject
	{
		public GUIStyle box { get; set; } = new GUIStyle();
		public GUIStyle textField { get; set; } = new GUIStyle();
	}

	public static partial class GUI
	{
		static GUISkin currentSkin;
		public static GUISkin skin { get { return currentSkin ?? (currentSkin = new GUISkin()); } set { currentSkin = value; } }
		public static int depth { get; set; }
		public static string focusedControl { get; private set; } = "";
		static string nextControlName = "";

		public static void SetNextControlName(string name) { nextControlName = name ?? ""; }
		public static void FocusControl(string name) { focusedControl = name ?? ""; }
		public static void Box(Rect position, string text) { }
		public static void Label(Rect position, string text) { }
		public static void Label(Rect position, string text, GUIStyle style) { }
		public static bool Button(Rect position, string text) { return false; }
		public static string TextField(Rect position, string text, int maxLength)
		{
			bool focused = nextControlName == focusedControl;
			nextControlName = "";
			char c = Event.current.character;
			if (!focused || Event.current.type != EventType.KeyDown || c == '\0') return text;
			text = text ?? "";
			Event.current.type = EventType.Used;
			if (c == '\b') return text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
			return c >= ' ' && text.Length < maxLength ? text + c : text;
		}
		public static string TextArea(Rect position, string text) { return text; }
		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return value; }
	}
}
