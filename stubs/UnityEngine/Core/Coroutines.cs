// Stand-in for the Unity engine's yield instructions and asynchronous operations.
using System;
using System.Collections;

namespace UnityEngine
{
	public partial class YieldInstruction { }
	public sealed partial class Coroutine : YieldInstruction { internal IEnumerator routine; internal bool isDone; }
	public sealed partial class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
	public sealed partial class WaitForEndOfFrame : YieldInstruction { }
	public sealed partial class WaitForFixedUpdate : YieldInstruction { }
	public abstract partial class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public void Reset() { }
	}
	public partial class WaitForSecondsRealtime : CustomYieldInstruction
	{
		public float waitTime;
		readonly float until;
		public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
		public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
	}
	public sealed partial class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting { get { return !predicate(); } }
	}
	public sealed partial class WaitWhile : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting { get { return predicate(); } }
	}
	public partial class AsyncOperation : YieldInstruction
	{
		bool done;
		public bool isDone { get { return done; } internal set { done = value; if (value) completed?.Invoke(this); } }
		public float progress { get { return done ? 1f : 0f; } }
		public bool allowSceneActivation = true;
		public int priority;
		public event Action<AsyncOperation> completed;
	}
}
