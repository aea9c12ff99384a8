// Stand-in for the SBPScripts asset namespace: Loader_Hotload only imports it.
namespace SBPScripts
{
	internal static partial class NamespaceMarker
	{
	}
}
