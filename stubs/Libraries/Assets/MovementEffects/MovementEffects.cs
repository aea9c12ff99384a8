// Stand-in for the MovementEffects (More Effective Coroutines) asset namespace: SceneManager only imports it.
namespace MovementEffects
{
	internal static partial class NamespaceMarker
	{
	}
}
