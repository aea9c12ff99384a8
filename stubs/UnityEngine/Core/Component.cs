// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour: life cycle, coroutines, Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public partial class Component : Object
	{
		internal GameObject owner;
		public GameObject gameObject { get { return owner; } internal set { owner = value; } }
		public Transform transform { get { return owner == null ? null : owner.transform; } }
		public override string name { get { return owner == null ? base.name : owner.name; } set { if (owner != null) owner.name = value; else base.name = value; } }
		public string tag { get { return owner.tag; } set { owner.tag = value; } }
		public bool CompareTag(string t) { return owner.tag == t; }

		internal virtual Component CloneComponent()
		{
			var copy = (Component)CloneAsset();
			copy.destroyed = false;
			return copy;
		}
		internal override void DestroyNow()
		{
			if (destroyed) return;
			if (this is Transform) { owner.DestroyNow(); return; }
			if (this is MonoBehaviour mb) mb.Teardown(owner.activeInHierarchy);
			destroyed = true;
			owner.components.Remove(this);
		}

		public T GetComponent<T>() { return owner.GetComponent<T>(); }
		public Component GetComponent(Type type) { return owner.GetComponent(type); }
		public Component GetComponent(string type) { return owner.GetComponent(type); }
		public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
		public Component[] GetComponents(Type type) { return owner.GetComponents(type); }
		public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
		public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
		public Component GetComponentInChildren(Type type) { return owner.GetComponentInChildren(type); }
		public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { owner.GetComponentsInChildren(includeInactive, result); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return owner.GetComponentsInChildren(type, includeInactive); }
		public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
		public T[] GetComponentsInParent<T>(bool includeInactive = false) { return owner.GetComponentsInParent<T>(includeInactive); }
		public void SendMessage(string methodName) { owner.SendMessage(methodName); }
		public void SendMessage(string methodName, object value) { owner.SendMessage(methodName, value); }
		public void SendMessage(string methodName, SendMessageOptions options) { owner.SendMessage(methodName, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options) { owner.SendMessage(methodName, value, options); }
		public void BroadcastMessage(string methodName) { owner.BroadcastMessage(methodName); }
		public void BroadcastMessage(string methodName, object parameter) { owner.BroadcastMessage(methodName, parameter); }
		public void BroadcastMessage(string methodName, SendMessageOptions options) { owner.BroadcastMessage(methodName, options); }
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) { owner.BroadcastMessage(methodName, parameter, options); }
		public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { owner.SendMessageUpwards(methodName, value, options); }
	}

	public partial class Behaviour : Component
	{
		bool enabledValue = true;
		public bool enabled
		{
			get { return enabledValue; }
			set
			{
				if (value == enabledValue) return;
				enabledValue = value;
				if (this is MonoBehaviour mb && owner != null && owner.activeInHierarchy)
				{
					if (value) mb.Activate();
					else mb.Deactivate();
				}
			}
		}
		public bool isActiveAndEnabled { get { return enabledValue && owner != null && owner.activeInHierarchy; } }
	}

	public partial class MonoBehaviour : Behaviour
	{
		internal bool awoken, onEnableCalled, started;
		public bool useGUILayout = true;
		public bool runInEditMode;

		internal override Component CloneComponent()
		{
			var copy = (MonoBehaviour)base.CloneComponent();
			copy.awoken = copy.onEnableCalled = copy.started = false;
			return copy;
		}
		// Called when the behaviour becomes active and enabled: Awake once, then OnEnable.
		internal void Activate()
		{
			if (!awoken)
			{
				awoken = true;
				EngineLoop.CallMessage(this, "Awake", null);
				if (destroyed || owner == null || !owner.activeInHierarchy) return;
			}
			if (enabled && !onEnableCalled)
			{
				onEnableCalled = true;
				EngineLoop.CallMessage(this, "OnEnable", null);
			}
		}
		internal void Deactivate()
		{
			if (onEnableCalled)
			{
				onEnableCalled = false;
				EngineLoop.CallMessage(this, "OnDisable", null);
			}
			if (owner == null || !owner.activeInHierarchy) EngineLoop.StopCoroutines(this, null);
		}
		internal void Teardown(bool wasActive)
		{
			if (destroyed) return;
			if (wasActive) Deactivate();
			EngineLoop.StopCoroutines(this, null);
			EngineLoop.CancelInvokes(this, null);
			if (awoken) EngineLoop.CallMessage(this, "OnDestroy", null);
			destroyed = true;
		}

		public static void print(object message) { Debug.Log(message); }

		public Coroutine StartCoroutine(IEnumerator routine) { return EngineLoop.StartCoroutine(this, routine, null); }
		public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
		public Coroutine StartCoroutine(string methodName, object value)
		{
			var m = EngineLoop.FindMethod(GetType(), methodName);
			if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
			var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 1 ? new[] { value } : null);
			return EngineLoop.StartCoroutine(this, routine, methodName);
		}
		public Coroutine StartCoroutine_Auto(IEnumerator routine) { return StartCoroutine(routine); }
		public void StopCoroutine(IEnumerator routine) { EngineLoop.StopCoroutine(this, routine); }
		public void StopCoroutine(Coroutine routine) { EngineLoop.StopCoroutine(this, routine); }
		public void StopCoroutine(string methodName) { EngineLoop.StopCoroutines(this, methodName); }
		public void StopAllCoroutines() { EngineLoop.StopCoroutines(this, null); }

		public void Invoke(string methodName, float time) { EngineLoop.AddInvoke(this, methodName, time, -1f); }
		public void InvokeRepeating(string methodName, float time, float repeatRate) { EngineLoop.AddInvoke(this, methodName, time, repeatRate); }
		public void CancelInvoke() { EngineLoop.CancelInvokes(this, null); }
		public void CancelInvoke(string methodName) { EngineLoop.CancelInvokes(this, methodName); }
		public bool IsInvoking() { return EngineLoop.IsInvoking(this, null); }
		public bool IsInvoking(string methodName) { return EngineLoop.IsInvoking(this, methodName); }
	}
}
