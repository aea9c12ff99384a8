/*
 * Builds a flat grid of line segments in the local XZ plane with VectorLine and redraws it each
 * frame relative to this object's transform. Start sets the 3D camera before MakeGrid builds the
 * grid, and Update keeps drawing the same gridLine.
 */
using UnityEngine;

public class SongBrowser_Grid : MonoBehaviour 
{
	public Material lineMaterial;
    public float cellSize = 1;
    public int widthCellCount = 100;
    public int heightCellCount = 100;
    public Camera cam;
	
	private VectorLine gridLine;
	
	
	void Start( ) 
	{
		Vector.SetCamera3D( cam );
		MakeGrid();
	}
	
    void MakeGrid()
    {
		// Removes any earlier grid line before a new one is built.
		Vector.DestroyLine( gridLine );
		// Each column and each row needs two points, one per segment end, so 100 by 100 cells
		// gives 400 points.
		Vector3[] lineArray = new Vector3[ (widthCellCount + heightCellCount) * 2 ];
		gridLine = new VectorLine( "Grid", lineArray, lineMaterial, 1.0f );
		
		int idx = 0;
		float cellPos = 0;
		// Column segments run along Z at x = i * cellSize.
		for( int i = 0; i < widthCellCount; ++i )
		{
			cellPos = i * cellSize;
			lineArray[ idx++ ].Set( cellPos, 0.0f, 0.0f );
			lineArray[ idx++ ].Set( cellPos, 0.0f, heightCellCount * cellSize );
		}
		cellPos = 0.0f;
		for( int i = 0; i < heightCellCount; ++i )
		{
			cellPos = cellSize * i;
			lineArray[ idx++ ].Set( 0.0f, 0.0f, cellPos );
			lineArray[ idx++ ].Set( widthCellCount * cellSize, 0.0f, cellPos );
		}
		
		Vector.DrawLine3D( gridLine, transform );
    }
	
	void Update( )
	{
		// Redrawn every frame so it follows the transform.
		Vector.DrawLine3D( gridLine, transform );
	}
}
