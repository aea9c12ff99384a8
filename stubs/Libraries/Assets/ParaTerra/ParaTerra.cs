// Stand-in for the ParaTerra asset namespace: TerrainCommanderVoxel only imports it.
namespace ParaTerra
{
	internal static partial class NamespaceMarker
	{
	}
}
