// Stand-in for the Unity engine's Material, MaterialPropertyBlock and Shader: properties kept by name, nothing is drawn.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
	// Named shader properties shared by Material, MaterialPropertyBlock and the Shader globals.
	internal sealed class PropertyStore
	{
		internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
		internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
		internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
		internal readonly Dictionary<string, Matrix4x4> matrices = new Dictionary<string, Matrix4x4>();
		internal readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
		internal readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();

		internal PropertyStore Copy()
		{
			var p = new PropertyStore();
			foreach (var kv in vectors) p.vectors[kv.Key] = kv.Value;
			foreach (var kv in floats) p.floats[kv.Key] = kv.Value;
			foreach (var kv in textures) p.textures[kv.Key] = kv.Value;
			foreach (var kv in matrices) p.matrices[kv.Key] = kv.Value;
			foreach (var kv in offsets) p.offsets[kv.Key] = kv.Value;
			foreach (var kv in scales) p.scales[kv.Key] = kv.Value;
			return p;
		}
		internal void Clear()
		{
			vectors.Clear(); floats.Clear(); textures.Clear(); matrices.Clear(); offsets.Clear(); scales.Clear();
		}
		internal bool Has(string n)
		{
			return vectors.ContainsKey(n) || floats.ContainsKey(n) || textures.ContainsKey(n) || matrices.ContainsKey(n);
		}
		internal Color GetColor(string n) { return vectors.TryGetValue(n, out Vector4 v) ? (Color)v : Color.white; }
		internal Vector4 GetVector(string n) { return vectors.TryGetValue(n, out Vector4 v) ? v : Vector4.zero; }
		internal float GetFloat(string n) { return floats.TryGetValue(n, out float v) ? v : 0f; }
		internal Texture GetTexture(string n) { return textures.TryGetValue(n, out Texture v) ? v : null; }
	}

	public partial class Material : Object
	{
		internal PropertyStore props = new PropertyStore();
		HashSet<string> keywords = new HashSet<string>();
		Dictionary<string, string> tags = new Dictionary<string, string>();
		int queue = -1;
		public Shader shader { get; set; }

		internal Material() { }
		public Material(Shader shader) { this.shader = shader; }
		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			props = source.props.Copy();
			keywords = new HashSet<string>(source.keywords);
			tags = new Dictionary<string, string>(source.tags);
			queue = source.queue;
		}
		public Material(string contents)
		{
			Match m = Regex.Match(contents ?? "", "Shader\\s*\"([^\"]*)\"");
			shader = Shader.Find(m.Success ? m.Groups[1].Value : "");
		}

		public int renderQueue
		{
			get { return queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; }
			set { queue = value; }
		}
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public Vector2 mainTextureOffset { get { return props.offsets.TryGetValue("_MainTex", out Vector2 v) ? v : Vector2.zero; } set { props.offsets["_MainTex"] = value; } }
		public Vector2 mainTextureScale { get { return props.scales.TryGetValue("_MainTex", out Vector2 v) ? v : Vector2.one; } set { props.scales["_MainTex"] = value; } }

//X		public bool HasProperty(string name) { return props.Has(name); }
		public void SetColor(string name, Color value) { props.vectors[name] = value; }
		public void SetColor(int nameID, Color value) { SetColor(Shader.IDToName(nameID), value); }
		public Color GetColor(string name) { return props.GetColor(name); }
		public void SetVector(string name, Vector4 value) { props.vectors[name] = value; }
		public void SetVector(int nameID, Vector4 value) { SetVector(Shader.IDToName(nameID), value); }
		public Vector4 GetVector(string name) { return props.GetVector(name); }
		public void SetFloat(string name, float value) { props.floats[name] = value; }
		public void SetFloat(int nameID, float value) { SetFloat(Shader.IDToName(nameID), value); }
		public float GetFloat(string name) { return props.GetFloat(name); }
		public void SetInt(string name, int value) { SetFloat(name, value); }
		public void SetMatrix(string name, Matrix4x4 value) { props.matrices[name] = value; }
		public void SetTexture(string name, Texture value) { props.textures[name] = value; }
		public Texture GetTexture(string name) { return props.GetTexture(name); }
		public void EnableKeyword(string keyword) { keywords.Add(keyword); }
		public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
		public void SetOverrideTag(string tag, string val) { tags[tag] = val; }

		internal override Object CloneAsset()
		{
			var m = (Material)base.CloneAsset();
			m.props = props.Copy();
			m.keywords = new HashSet<string>(keywords);
			m.tags = new Dictionary<string, string>(tags);
			return m;
		}
	}

	public sealed partial class MaterialPropertyBlock
	{
		readonly PropertyStore props = new PropertyStore();
		public void Clear() { props.Clear(); }
		public void SetColor(string name, Color value) { props.vectors[name] = value; }
		public void SetColor(int nameID, Color value) { SetColor(Shader.IDToName(nameID), value); }
	}

	public sealed partial class Shader : Object
	{
		static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		static readonly List<string> names = new List<string>();
		static readonly PropertyStore globals = new PropertyStore();

		Shader() { }
		public bool isSupported { get { return true; } }
		public int renderQueue { get { return 2000; } }

		public static Shader Find(string name)
		{
			name = name ?? "";
			if (!found.TryGetValue(name, out Shader s) || !s) found[name] = s = new Shader { name = name };
			return s;
		}
		public static int PropertyToID(string name)
		{
			name = name ?? "";
			if (!ids.TryGetValue(name, out int id))
			{
				id = names.Count;
				ids[name] = id;
				names.Add(name);
			}
			return id;
		}
		internal static string IDToName(int id) { return id >= 0 && id < names.Count ? names[id] : ""; }

		public static void SetGlobalColor(string name, Color value) { globals.vectors[name] = value; }
		public static void SetGlobalColor(int nameID, Color value) { SetGlobalColor(IDToName(nameID), value); }
		public static void SetGlobalFloat(string name, float value) { globals.floats[name] = value; }
		public static void SetGlobalFloat(int nameID, float value) { SetGlobalFloat(IDToName(nameID), value); }
		public static void SetGlobalMatrix(string name, Matrix4x4 value) { globals.matrices[name] = value; }
	}
}
