// Stand-in for the Unity engine's navigation, profiling, assertion and editor modules: only what the scripts name; no nav mesh.
namespace UnityEngine.AI
{
	public partial struct NavMeshHit
	{
		public Vector3 position { get; set; }
	}

	public static partial class NavMesh
	{
		public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
		{
			hit = default(NavMeshHit);
			return false;
		}
	}

	public sealed partial class NavMeshAgent : Behaviour
	{
		public Vector3 destination { get; set; }
	}
}

namespace UnityEngine.Profiling
{
	public static partial class Profiler { }
}

namespace UnityEngine.Assertions
{
	public static partial class Assert { }
}

namespace UnityEditor
{
	public static partial class EditorApplication { }
}
