// Stand-in for the Steamworks.NET library: Callback<T> and CallResult<T>, delivered by SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public sealed class Callback<T>
	{
		public delegate void DispatchDelegate(T param);

		private DispatchDelegate func;

		public static Callback<T> Create(DispatchDelegate func)
		{
			Callback<T> c = new Callback<T> { func = func };
			Dispatcher.Listen(typeof(T), r => c.func?.Invoke((T)r));
			return c;
		}
	}

	public sealed class CallResult<T>
	{
		public delegate void APIDispatchDelegate(T param, bool bIOFailure);

		private APIDispatchDelegate func;
		private ulong call;

		public static CallResult<T> Create(APIDispatchDelegate func)
		{
			return new CallResult<T> { func = func };
		}

		public void Set(SteamAPICall_t hAPICall)
		{
			Dispatcher.Forget(call);
			call = hAPICall.m_SteamAPICall;
			Dispatcher.Await(call, r =>
			{
				call = 0;
				if (r is T t)
				{
					func?.Invoke(t, false);
				}
				else
				{
					func?.Invoke(default(T), true);
				}
			});
		}
	}

	internal static class Dispatcher
	{
		private static readonly Dictionary<Type, List<Action<object>>> listeners = new Dictionary<Type, List<Action<object>>>();
		private static readonly Dictionary<ulong, Action<object>> waiting = new Dictionary<ulong, Action<object>>();
		private static List<object> posted = new List<object>();
		private static Dictionary<ulong, object> done = new Dictionary<ulong, object>();
		private static ulong lastCall;

		internal static void Listen(Type t, Action<object> a)
		{
			if (!listeners.TryGetValue(t, out List<Action<object>> l))
			{
				listeners[t] = l = new List<Action<object>>();
			}
			l.Add(a);
		}

		internal static void Post(object callback)
		{
			posted.Add(callback);
		}

		internal static SteamAPICall_t Complete(object result)
		{
			lastCall++;
			if (result != null)
			{
				done[lastCall] = result;
			}
			return new SteamAPICall_t(lastCall);
		}

		internal static void Await(ulong call, Action<object> a)
		{
			waiting[call] = a;
		}

		internal static void Forget(ulong call)
		{
			waiting.Remove(call);
		}

		internal static void Run()
		{
			List<object> p = posted;
			posted = new List<object>();
			foreach (object c in p)
			{
				if (listeners.TryGetValue(c.GetType(), out List<Action<object>> l))
				{
					foreach (Action<object> a in l.ToArray())
					{
						a(c);
					}
				}
			}
			Dictionary<ulong, object> d = done;
			done = new Dictionary<ulong, object>();
			foreach (KeyValuePair<ulong, object> kv in d)
			{
				if (waiting.Remove(kv.Key, out Action<object> a))
				{
					a(kv.Value);
				}
			}
		}
	}
}
