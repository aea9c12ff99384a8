// Stand-in for the Unity player's frame loop: runs Start, Update, coroutines, Invoke, LateUpdate, destruction
// and scene loads, frame by frame, headless. The console player and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class EngineLoop
	{
		class Routine
		{
			public MonoBehaviour owner;
			public Stack<IEnumerator> stack = new Stack<IEnumerator>();
			public string methodName;
			public object waitingFor;
			public float waitUntil;
			public bool realtime, endOfFrame, done;
			public int frame;
			public Coroutine handle;
		}
		class Invocation { public MonoBehaviour owner; public string method; public float at, repeat; public bool cancelled; }
		class Timer { public float at; public Action action; }

		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Routine> routines = new List<Routine>();
		static readonly List<Invocation> invokes = new List<Invocation>();
		static readonly List<Timer> timers = new List<Timer>();
		static readonly List<Object> destroyQueue = new List<Object>();
		static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
		public static bool quitRequested;
		public static int frameLimit = -1;
		public static float timeLimit = -1f;

		internal static void Register(MonoBehaviour mb) { behaviours.Add(mb); }

		public static Type FindType(string name)
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type t = a.GetType(name, false);
				if (t != null) return t;
			}
			return null;
		}
		internal static MethodInfo FindMethod(Type type, string name)
		{
			lock (methodCache)
			{
				if (methodCache.TryGetValue((type, name), out MethodInfo m)) return m;
				for (Type t = type; t != null && m == null; t = t.BaseType)
					m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.Where(x => x.Name == name && x.GetParameters().Length <= 1).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
				methodCache[(type, name)] = m;
				return m;
			}
		}
		// Calls a message method by name; returns false when the behaviour has none. Exceptions are logged, as the engine does.
		internal static bool CallMessage(MonoBehaviour mb, string name, object arg)
		{
			MethodInfo m = FindMethod(mb.GetType(), name);
			if (m == null) return false;
			try
			{
				ParameterInfo[] ps = m.GetParameters();
				object result = m.Invoke(mb, ps.Length == 0 ? null : new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
				if (result is IEnumerator e && mb) StartCoroutine(mb, e, name);
			}
			catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
			catch (ArgumentException ex) { Debug.LogException(ex); }
			return true;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			if (routine == null) return null;
			var r = new Routine { owner = owner, methodName = methodName, handle = new Coroutine() };
			r.handle.routine = routine;
			r.stack.Push(routine);
			routines.Add(r);
			Step(r);
			return r.handle;
		}
		internal static void StopCoroutine(MonoBehaviour owner, object routine)
		{
			foreach (Routine r in routines) if (r.owner == (object)owner && (r.handle == routine || r.handle.routine == routine)) Finish(r);
		}
		internal static void StopCoroutines(MonoBehaviour owner, string methodName)
		{
			foreach (Routine r in routines) if (ReferenceEquals(r.owner, owner) && (methodName == null || r.methodName == methodName)) Finish(r);
		}
		static void Finish(Routine r) { r.done = true; r.handle.isDone = true; }

		// Runs the routine until it yields something to wait for.
		static void Step(Routine r)
		{
			while (!r.done)
			{
				if (!r.owner || !r.owner.gameObject.activeInHierarchy) { Finish(r); return; }
				IEnumerator top = r.stack.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception ex) { Debug.LogException(ex); Finish(r); return; }
				if (!more)
				{
					r.stack.Pop();
					if (r.stack.Count == 0) { Finish(r); return; }
					continue;
				}
				object y = top.Current;
				r.frame = Time.frameCount;
				r.waitingFor = null; r.endOfFrame = false; r.waitUntil = 0f; r.realtime = false;
				// A WWW here is done when made; the routine still resumes the next frame, as after a real download.
				if (y is IEnumerator nested && !(y is WWW)) { r.stack.Push(nested); continue; }
				if (y is WaitForSeconds ws) r.waitUntil = Time.time + ws.seconds;
				else if (y is WaitForSecondsRealtime wr) { r.waitUntil = Time.realtimeSinceStartup + wr.waitTime; r.realtime = true; }
				else if (y is WaitForEndOfFrame) r.endOfFrame = true;
				else if (y != null && !(y is WaitForFixedUpdate)) r.waitingFor = y;
				else r.waitingFor = null;
				r.waitUntil = y == null || y is WaitForFixedUpdate ? -1f : r.waitUntil;
				return;
			}
		}
		static bool Ready(Routine r)
		{
			if (r.waitUntil < 0f) return true;
			if (r.waitingFor == null) return r.realtime ? Time.realtimeSinceStartup >= r.waitUntil : Time.time >= r.waitUntil;
			switch (r.waitingFor)
			{
				case Coroutine c: return c.isDone;
				case CustomYieldInstruction cy: return !cy.keepWaiting;
				case AsyncOperation op: return op.isDone;
			}
			PropertyInfo p = r.waitingFor.GetType().GetProperty("isDone");
			return p == null || (bool)p.GetValue(r.waitingFor);
		}
		static void ResumeRoutines(bool endOfFrame)
		{
			foreach (Routine r in routines.ToArray())
				if (!r.done && r.endOfFrame == endOfFrame && (endOfFrame || (r.frame < Time.frameCount && Ready(r)))) { r.waitUntil = -1f; r.endOfFrame = false; Step(r); }
			routines.RemoveAll(r => r.done);
		}

		internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
		{
			invokes.Add(new Invocation { owner = owner, method = method, at = Time.time + time, repeat = repeat });
		}
		internal static void CancelInvokes(MonoBehaviour owner, string method)
		{
			foreach (Invocation i in invokes) if (ReferenceEquals(i.owner, owner) && (method == null || i.method == method)) i.cancelled = true;
		}
		internal static bool IsInvoking(MonoBehaviour owner, string method)
		{
			return invokes.Any(i => !i.cancelled && ReferenceEquals(i.owner, owner) && (method == null || i.method == method));
		}
		public static void Schedule(float seconds, Action action) { timers.Add(new Timer { at = Time.unscaledTime + seconds, action = action }); }
		internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }

		static IEnumerable<MonoBehaviour> Live() { return behaviours.ToArray().Where(b => b && b.isActiveAndEnabled); }

		// Runs one frame. Returns false once Application.Quit was called or a limit ran out.
		public static bool Frame()
		{
			Time.BeginFrame();
			// A timer is the player's click or key; an exception from it is logged and the frame goes on, as the engine does.
			foreach (Timer t in timers.Where(t => Time.unscaledTime >= t.at).ToArray())
			{
				timers.Remove(t);
				try { t.action(); }
				catch (Exception ex) { Debug.LogException(ex); }
			}
			foreach (MonoBehaviour b in Live()) if (!b.started && b.isActiveAndEnabled) { b.started = true; CallMessage(b, "Start", null); }
			foreach (MonoBehaviour b in Live()) if (b.started && b.isActiveAndEnabled) CallMessage(b, "FixedUpdate", null);
			foreach (MonoBehaviour b in Live()) if (b.started && b.isActiveAndEnabled) CallMessage(b, "Update", null);
			AudioSource.FilterPass(Live().Where(b => b.started));
			foreach (Invocation i in invokes.ToArray())
			{
				if (i.cancelled || Time.time < i.at) continue;
				if (!i.owner) { i.cancelled = true; continue; }
				if (i.repeat > 0f) i.at += i.repeat; else i.cancelled = true;
				CallMessage(i.owner, i.method, null);
			}
			invokes.RemoveAll(i => i.cancelled);
			ResumeRoutines(false);
			foreach (MonoBehaviour b in Live()) if (b.started && b.isActiveAndEnabled) CallMessage(b, "LateUpdate", null);
			ResumeRoutines(true);
			GUIPass();
			foreach (Object o in destroyQueue.ToArray()) if (o) o.DestroyNow();
			destroyQueue.Clear();
			behaviours.RemoveAll(b => b.destroyed);
			SceneManagement.SceneManager.ProcessPendingLoad();
			Input.EndFrame();
			// A limit that runs out closes the game as its window's close button would.
			if ((frameLimit >= 0 && Time.frameCount >= frameLimit) || (timeLimit >= 0f && Time.unscaledTime >= timeLimit)) Application.Quit();
			return !quitRequested;
		}

		static readonly KeyCode[] allKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

		// OnGUI, once for each key pressed and each character typed in this frame (KeyDown), then for the Repaint.
		static void GUIPass()
		{
			var events = allKeys.Where(Input.GetKeyDown).Select(k => new Event { type = EventType.KeyDown, keyCode = k })
				.Concat(Input.inputString.Select(c => new Event { type = EventType.KeyDown, character = c }))
				.Append(new Event { type = EventType.Repaint });
			foreach (Event e in events.ToArray())
			{
				Event.current = e;
				foreach (MonoBehaviour b in Live()) if (b.started) CallMessage(b, "OnGUI", null);
			}
			Event.current = new Event { type = EventType.Layout };
		}

		// Runs frames until quit, a limit, or the condition holds. Returns the number of frames run.
		public static int Run(Func<bool> until = null, int maxFrames = int.MaxValue)
		{
			int n = 0;
			while (n < maxFrames)
			{
				n++;
				if (!Frame()) break;
				if (until != null && until()) break;
			}
			return n;
		}

		internal static void BroadcastToAll(string message, object arg)
		{
			foreach (MonoBehaviour b in behaviours.ToArray()) if (b && b.gameObject.activeInHierarchy) CallMessage(b, message, arg);
		}

		// Forgets every object, as if the player had been started anew (for tests).
		public static void Reset()
		{
			foreach (GameObject go in GameObject.All.ToArray()) if (go && go.transform.parent == null) go.DestroyNow();
			behaviours.Clear(); routines.Clear(); invokes.Clear(); timers.Clear(); destroyQueue.Clear();
			quitRequested = false; frameLimit = -1; timeLimit = -1f;
			SceneManagement.SceneManager.ResetState();
		}
	}
}
