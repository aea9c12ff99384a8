// Stand-in for the "Sun" asset namespace: the scripts (Logger, Loader_Hotload) only import it.
namespace Sun
{
	internal static partial class NamespaceMarker
	{
	}
}
