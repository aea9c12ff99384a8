/*
 * Builds one procedural mesh holding a grid of flat boxes, one per cell, with no imported assets.
 * Start fills eight corner offsets and lays out the grid through AddCube, which writes vertices,
 * uvs and uv2 in cube order. It then stitches six quads per cube with AddQuadIndices and hands the
 * result to the MeshFilter. Both passes place a cube's vertex block at cube number times 8, so the
 * two orders must stay in step.
 */
using UnityEngine;

public class FieldOfCubes : MonoBehaviour
{
	// creates a field of cubes soley from code (no visible assets)
	
	public Vector2 cellSize;
	public Vector2 cellSpacing;
	public Vector2 gridSize;
	int numCubes;
	public Vector3 offset;

	Mesh mymesh;
	
	int numVertices;
	Vector3[] vertices;

	int numIndices;
	int[] triangles;
	Vector2[] uvs;
	Vector2[] uv2s;

	Color[] colors;			// the vertex colors
	Vector3[] normals;		// the normals
	
	Vector3[] cubeVerts;
	
	int numCubesAdded;
	
	// 3  7
	// 2  6
	//
	// 1  5
	// 0  4
	
	void AddQuadIndices( int index0, int index1, int index2, int index3, int offset ){
		//(0,1,2)  (1,3,2)
		this.triangles[ offset + 0] = index0;
		// The second triangle reuses index1 and index2 with index3, so each call fills six entries
		// starting at offset.
		this.triangles[ offset + 1] = index1;
		this.triangles[ offset + 2] = index2;
		this.triangles[ offset + 3] = index1;
		this.triangles[ offset + 4] = index3;
		this.triangles[ offset + 5] = index2;
	}
	
	void AddCube(Vector3 pos, int row, int col)
	{
		//add indices for the verts.  I just have top and bottom indices.
		for (int i = 0; i < 8; i ++) {
			// The third cube added, for example, fills vertices 16 to 23.
			int index = numCubesAdded * 8 + i;
			
			Vector3 offset = cubeVerts[i];
			vertices[index] = new Vector3(pos.x + offset.x, pos.y + offset.y, pos.z + offset.z);
			
			
			// Corners 0-3 form the top face and carry the cell's row and column in uv2; corners
			// 4-7 get uv (0,1) and uv2 (-1,-1), so a shader can tell top from bottom and identify
			// the cell.
			if(i < 4){  // this should be the top, but it doesn't matter, I'll just rotate.  note my cube isn't centered, I save some logic that way
				uvs[index] = new Vector2(0,0);
				//store my identifiers
				uv2s[index] = new Vector2(row, col);

			}else{
				uvs[index] = new Vector2(0,1);
				//store my identifiers
				uv2s[index] = new Vector2(-1, -1);
		
			}
		}
		
		numCubesAdded ++;
	}

	// Use this for initialization
	void Start ()
	{
		mymesh = new Mesh();
		
		//create my cube verts
		cubeVerts = new Vector3[8];
		Vector2 halvedSize = cellSize * .5f;
		
		float cubeHeight = .2f;
		
		// Top corners are centred on the cell in x and z at height 0; the bottom four repeat them
		// 0.2 lower, so each box hangs below its position.
		cubeVerts[0] = new Vector3(-halvedSize.x, 0 , halvedSize.y);
		cubeVerts[1] = new Vector3(halvedSize.x, 0 , halvedSize.y);
		cubeVerts[2] = new Vector3(-halvedSize.x, 0 , -halvedSize.y);
		cubeVerts[3] = new Vector3(halvedSize.x, 0 , -halvedSize.y);
		
		cubeVerts[4] = new Vector3(-halvedSize.x, -cubeHeight , halvedSize.y);
		cubeVerts[5] = new Vector3(halvedSize.x, -cubeHeight , halvedSize.y);
		cubeVerts[6] = new Vector3(-halvedSize.x, -cubeHeight , -halvedSize.y);
		cubeVerts[7] = new Vector3(halvedSize.x, -cubeHeight , -halvedSize.y);
		
		// Grid dimensions are truncated to integers; a 10 by 20 grid gives 200 cubes, 1600
		// vertices and 7200 triangle indices.
		this.numCubes = (int)gridSize.x * (int)gridSize.y;
		this.numVertices = numCubes * 8;
		
		this.vertices = new Vector3[ numVertices ];
		
		bool useColors = true;
		bool useNormals = true;
		
		// colors
		if( useColors ){
			this.colors = new Color[ numVertices ];
			for( int i=0; i<numVertices; i++ ){
				this.colors[ i ] = Color.white;
			}
		}
		
		// normals
		if( useNormals ){
			this.normals = new Vector3[ numVertices ];
		}
		
		
		this.uvs = new Vector2[ numVertices ];
		this.uv2s = new Vector2[ numVertices ];	
		
		
		// verts
		Vector3 pos = Vector3.zero;
		for( int row = 0; row < (int)gridSize.x; row ++ ) {
			for( int col = 0; col < (int)gridSize.y; col ++ ) {
				// Rows step along x by cellSpacing.x and columns along z by cellSpacing.y.
				pos = new Vector3((offset.x + row * cellSpacing.x), offset.y, (offset.z + col * cellSpacing.y));
				AddCube(pos, row, col );					
			}
		}
		
		// indices
		this.numIndices = numCubes * 36;
		this.triangles = new int[ numIndices ];
		for( int i=0; i<numCubes; i++ ){
			int index = i * 36;
			int vertIndex = i * 8;
			
			// Each cube takes 36 indices: the top quad, four sides, then the bottom.
			this.AddQuadIndices(vertIndex, vertIndex+1, vertIndex+2, vertIndex+3, index     );
			this.AddQuadIndices(vertIndex+1, vertIndex+0, vertIndex+5, vertIndex+4, index+ 6);
			this.AddQuadIndices(vertIndex+3, vertIndex+1, vertIndex+7, vertIndex+5, index+12);
			this.AddQuadIndices(vertIndex+2, vertIndex+3, vertIndex+6, vertIndex+7, index+18);
			this.AddQuadIndices(vertIndex, vertIndex+2, vertIndex+4, vertIndex+6, index+24);
			this.AddQuadIndices(vertIndex+5, vertIndex+4, vertIndex+7, vertIndex+6, index+30);
		}
		
		// pass to mesh
		mymesh.vertices = this.vertices;
		mymesh.colors = this.colors; // optional
		mymesh.uv = this.uvs;
		mymesh.uv2 = this.uv2s;
		mymesh.triangles = this.triangles;
		// A cube's faces share its eight vertices, so the recalculated normals are averaged across
		// neighbouring faces rather than flat.
		mymesh.RecalculateNormals();
		mymesh.RecalculateBounds();
		
		this.gameObject.GetComponent<MeshFilter>().mesh = mymesh;
	}
}
