// Stand-in for the RechargeTween asset namespace: PauseScreenManager only imports it.
namespace RechargeTween
{
	internal static partial class NamespaceMarker
	{
	}
}
