// Stand-in for the TerraVol voxel-terrain asset pieces that src names (TerraVol/Pathfinding.cs, ITerraVolEnhance.cs, MyMouseLook.cs): plain data, no terrain is built.
using UnityEngine;

namespace TerraVol
{
	public partial struct Vector3i
	{
		public int x, y, z;
	}

	public partial class Block
	{
		public Vector3i Position;
		public bool IsPathBlocked;
	}

	public partial class ChunkData
	{
		public Vector3i Position;

		public Block GetBlock(int x, int y, int z) { return null; }
	}

	public partial class SearchNode
	{
		public float cost;
		public SearchNode next, nextListElem;
	}
}

public partial class Chunk : MonoBehaviour
{
	public const float SIZE_X_BLOCK = 1f, SIZE_Y_BLOCK = 1f, SIZE_Z_BLOCK = 1f;
}

// TerraVol's demo builder; MyMouseLook asks it whether the cursor is locked.
public partial class Builder : MonoBehaviour
{
	public bool LockCursor;
}
