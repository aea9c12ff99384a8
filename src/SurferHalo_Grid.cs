/*
 * Builds a flat grid of lines in the local XZ plane with a vector-line library, once in Start
 * after the camera is set, and redraws it every LateUpdate relative to this transform.
 */
using UnityEngine;

public class SurferHalo_Grid : MonoBehaviour {
	
    public float cellSize = 1f;
	public int widthCellCount = 100;
	public int heightCellCount = 100;
	public Material lineMaterial;
	public Camera cam;

    VectorLine gridLine;

    void Start()
    {
        Vector.SetCamera3D(cam);
        MakeGrid();
    }

    void MakeGrid()
    {
        // Two endpoints per line, one line per width step and one per height step.
        int numberOfPoints = (widthCellCount + heightCellCount) * 2;

        Vector.DestroyLine(gridLine);
        Vector3[] verts = new Vector3[numberOfPoints];
        gridLine = new VectorLine("Grid", verts, lineMaterial, 1.0f);
        int count = 0;
        float x= 0;
        // E.g. 100 cells of size 1 give lines at x = 0..99, each running from z = 0 to z = 100.
        for (int i = 0; i < widthCellCount; i++) {
            x = i  * cellSize;
            verts[count++] = new Vector3(x, 0, 0);
            verts[count++] = new Vector3(x, 0, heightCellCount  * cellSize);
        }
        float y = 0;
        for (int i = 0; i < heightCellCount; i++) {
            y = cellSize * i;
            verts[count++] = new Vector3(0, 0, y);
            verts[count++] = new Vector3(widthCellCount * cellSize, 0, y);
        }

        Vector.DrawLine3D(gridLine, this.transform);   
    }

    void LateUpdate()
    {
        // LateUpdate runs after all Update calls, so the grid follows this transform's pose for
        // the current frame.
        Vector.DrawLine3D(gridLine, this.transform);   
    }
}
