// Stand-in for the Post Processing Stack namespace: LuaTest64 only imports UnityEngine.Rendering.PostProcessing.
namespace UnityEngine.Rendering.PostProcessing
{
	internal static partial class NamespaceMarker
	{
	}
}
