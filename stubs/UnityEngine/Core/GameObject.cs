// Stand-in for the Unity engine's GameObject: components, activation, tags, lookups, messages, cloning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public sealed partial class GameObject : Object
	{
		internal static readonly List<GameObject> All = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		internal bool dontDestroyOnLoad;
		internal bool isAsset;
		internal string sceneName;
		bool activeSelfValue = true;
		public string tag = "Untagged";
		public int layer;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, false) { }
		public GameObject(string name, params Type[] components) : this(name, false)
		{
			foreach (Type t in components) AddComponent(t);
		}
		internal GameObject(string name, bool asset)
		{
			this.name = name;
			isAsset = asset;
			sceneName = SceneManagement.SceneManager.loadingSceneName;
			var t = new Transform();
			t.gameObject = this;
			components.Add(t);
			if (!asset) All.Add(this);
		}

		public Transform transform { get { return (Transform)components[0]; } }
		public GameObject gameObject { get { return this; } }
		public SceneManagement.Scene scene { get { return new SceneManagement.Scene(transform.root.gameObject.sceneName); } }
		public bool activeSelf { get { return activeSelfValue; } }
		public bool activeInHierarchy { get { return !isAsset && !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
		public bool active { get { return activeSelf; } set { SetActive(value); } }
		public bool CompareTag(string t) { return tag == t; }

		public void SetActive(bool value)
		{
			if (value == activeSelfValue) return;
			bool before = activeInHierarchy;
			activeSelfValue = value;
			ActivationChanged(before);
		}
		public void SetActiveRecursively(bool state)
		{
			bool before = activeInHierarchy;
			foreach (Transform t in transform.SelfAndDescendants()) t.gameObject.activeSelfValue = state;
			ActivationChanged(before);
		}
		internal void ActivationChanged(bool wasActiveInHierarchy)
		{
			bool now = activeInHierarchy;
			if (now == wasActiveInHierarchy) return;
			foreach (Transform t in transform.SelfAndDescendants().ToArray())
			{
				if (t.gameObject != this && !t.gameObject.activeSelfValue) continue;
				foreach (Component c in t.gameObject.components.ToArray())
				{
					if (c is MonoBehaviour mb)
					{
						if (now) mb.Activate();
						else mb.Deactivate();
					}
				}
			}
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			components.Add(c);
			if (c is MonoBehaviour mb && !isAsset)
			{
				EngineLoop.Register(mb);
				if (activeInHierarchy) mb.Activate();
			}
			return c;
		}
		public Component AddComponent(string className) { return AddComponent(EngineLoop.FindType(className)); }

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public Component GetComponent(Type type)
		{
			foreach (Component c in components) if (c && type.IsInstanceOfType(c)) return c;
			return null;
		}
		public Component GetComponent(string type)
		{
			foreach (Component c in components) if (c && c.GetType().Name == type) return c;
			return null;
		}
		public T[] GetComponents<T>() { return GetComponents(typeof(T)).Cast<T>().ToArray(); }
		public Component[] GetComponents(Type type) { return components.Where(c => c && type.IsInstanceOfType(c)).ToArray(); }
		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
		public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
		public Component GetComponentInChildren(Type type, bool includeInactive) { return GetComponentsInChildren(type, includeInactive).FirstOrDefault(); }
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
		public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			var list = new List<Component>();
			foreach (Transform t in transform.SelfAndDescendants())
				if (includeInactive || t.gameObject.activeInHierarchy || (isAsset && t.gameObject.activeSelf))
					list.AddRange(t.gameObject.GetComponents(type));
			return list.ToArray();
		}
		public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
		public Component GetComponentInParent(Type type) { return GetComponentsInParent(type, false).FirstOrDefault(); }
		public T[] GetComponentsInParent<T>(bool includeInactive = false) { return GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray(); }
		public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
		{
			var list = new List<Component>();
			for (Transform t = transform; t != null; t = t.parent)
				if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents(type));
			return list.ToArray();
		}

		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!Deliver(methodName, value) && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
		public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void BroadcastMessage(string methodName, object parameter) { BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver); }
		public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
		{
			bool any = false;
			foreach (Transform t in transform.SelfAndDescendants().ToArray())
				if (t.gameObject.activeInHierarchy) any |= t.gameObject.Deliver(methodName, parameter);
			if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
		}
		public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			bool any = false;
			for (Transform t = transform; t != null; t = t.parent) any |= t.gameObject.Deliver(methodName, value);
			if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessageUpwards " + methodName + " has no receiver!");
		}
		bool Deliver(string methodName, object value)
		{
			bool any = false;
			foreach (Component c in components.ToArray())
				if (c is MonoBehaviour mb && mb) any |= EngineLoop.CallMessage(mb, methodName, value);
			return any;
		}

		public static GameObject Find(string name)
		{
			string[] path = name.Trim('/').Split('/');
			foreach (GameObject go in All)
			{
				if (!go.activeInHierarchy || go.name != path[path.Length - 1]) continue;
				Transform t = go.transform;
				bool ok = true;
				for (int i = path.Length - 2; i >= 0 && ok; i--) { t = t.parent; ok = t != null && t.name == path[i]; }
				if (ok && (!name.StartsWith("/") || t.parent == null)) return go;
			}
			return null;
		}
		public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }
		public static GameObject FindGameObjectWithTag(string tag) { return FindGameObjectsWithTag(tag).FirstOrDefault(); }
		public static GameObject[] FindGameObjectsWithTag(string tag) { return All.Where(g => g.activeInHierarchy && g.tag == tag).ToArray(); }

		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			var go = new GameObject(type.ToString());
			go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
			go.AddComponent<MeshRenderer>();
			if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
			else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
			return go;
		}

		internal override void DestroyNow()
		{
			if (destroyed) return;
			bool wasActive = activeInHierarchy;
			foreach (Transform child in transform.Children().ToArray()) child.gameObject.DestroyNow();
			foreach (Component c in components.ToArray())
				if (c is MonoBehaviour mb) mb.Teardown(wasActive);
			foreach (Component c in components) c.destroyed = true;
			transform.SetParentInternal(null);
			destroyed = true;
			All.Remove(this);
		}

		internal static GameObject CloneHierarchy(GameObject original)
		{
			var map = new Dictionary<Object, Object>();
			GameObject root = CloneNode(original, map, null);
			root.name = original.name + "(Clone)";
			foreach (var pair in map)
				if (pair.Value is Component c && !(c is Transform)) RemapFields(c, map);
			if (root.activeInHierarchy)
			{
				bool was = false;
				root.activeSelfValue = false;
				root.activeSelfValue = true;
				root.ActivationChanged(was);
			}
			return root;
		}
		static GameObject CloneNode(GameObject src, Dictionary<Object, Object> map, Transform parent)
		{
			var go = new GameObject(src.name, false);
			go.activeSelfValue = false;
			go.tag = src.tag;
			go.layer = src.layer;
			map[src] = go;
			map[src.transform] = go.transform;
			go.transform.CopyLocal(src.transform);
			if (parent != null) go.transform.SetParentInternal(parent);
			foreach (Component c in src.components)
			{
				if (c is Transform || !c) continue;
				Component copy = c.CloneComponent();
				copy.gameObject = go;
				go.components.Add(copy);
				if (copy is MonoBehaviour mb) EngineLoop.Register(mb);
				map[c] = copy;
			}
			foreach (Transform child in src.transform.Children().ToArray()) CloneNode(child.gameObject, map, go.transform);
			go.activeSelfValue = src.activeSelfValue;
			return go;
		}
		static void RemapFields(Component c, Dictionary<Object, Object> map)
		{
			for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					object v = f.GetValue(c);
					if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
					else if (v is Object[] arr && arr.Any(x => x != null && map.ContainsKey(x)))
					{
						var copy = (Object[])arr.Clone();
						for (int i = 0; i < copy.Length; i++) if (copy[i] != null && map.TryGetValue(copy[i], out Object m)) copy[i] = m;
						f.SetValue(c, copy);
					}
				}
		}
	}
}
