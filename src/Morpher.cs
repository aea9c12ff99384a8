/*
 * Blends a mesh's vertices between two stored vertex snapshots, with a weight driven each frame by
 * the highway's current intensity. SetMesh0 and SetMesh1 copy vertices into slots 0 and 1. The
 * first of these calls only creates the two-slot list; any later call sets inited and runs the
 * vertex-count check, which clears inited on a mismatch. Update picks raw or smoothed intensity by
 * morphMode and hands it to SetMorph, which clamps it and rewrites m_Mesh's vertices before
 * assigning it to targetFilter. Because SetMesh0 keeps mesh0 itself as m_Mesh, morphing modifies
 * that Mesh object.
 */
using System.Collections.Generic;
using UnityEngine;

public class Morpher : MonoBehaviour
{
	public enum MorphMode
	{
		intensity,
		intensitysmooth,
		intensitysmoothfall,
		intensitysmoothrise
	}

	public Mesh m_Mesh;

	public MeshFilter targetFilter;

	public MorphMode morphMode;

	public float smoothSpeed = 5f;

	private int m_SrcMesh = -1;

	private int m_DstMesh = -1;

	private float m_Weight = -1f;

	private List<Vector3[]> meshVerts;

	private Vector3[] morphedVerts;

	private bool inited;

	/// <summary>
	/// Running value for the smoothed modes; it starts at 0, so the smoothed modes ease up from 0
	/// on the first frames.
	/// </summary>
	private float smoothIntensity;

	private void InitVertList()
	{
		// Slot 0 holds the base vertices and slot 1 the morph target; both start null until their
		// Set call fills them.
		meshVerts = new List<Vector3[]>();
		meshVerts.Add(null);
		meshVerts.Add(null);
	}

	public void SetMesh0(Mesh mesh0)
	{
		if (meshVerts == null)
		{
			InitVertList();
		}
		else
		{
			inited = true;
		}
		Vector3[] array = new Vector3[mesh0.vertices.Length];
		// morphedVerts is sized only here, from the base mesh, so the blend loop always runs over
		// the base vertex count.
		morphedVerts = new Vector3[array.Length];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = mesh0.vertices[i];
		}
		meshVerts[0] = array;
		m_Mesh = mesh0;
		if (inited)
		{
			MakeSureInitWentWell();
		}
	}

	public void SetMesh1(Mesh mesh1)
	{
		if (meshVerts == null)
		{
			InitVertList();
		}
		else
		{
			inited = true;
		}
		Vector3[] array = new Vector3[mesh1.vertices.Length];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = mesh1.vertices[i];
		}
		meshVerts[1] = array;
		if (inited)
		{
			MakeSureInitWentWell();
		}
	}

	private void MakeSureInitWentWell()
	{
		bool flag = true;
		if (meshVerts[0].Length != meshVerts[1].Length)
		{
			Logger.LogError("MeshMorpher error: vertex counts don't match. base has:" + meshVerts[0].Length.ToString() + " morphTarget has:" + meshVerts[1].Length.ToString());
			inited = false;
			flag = false;
		}
		// m_Mesh is mesh0 itself, so this catches the mesh's vertex count changing after its
		// snapshot was taken.
		if (flag && meshVerts[0].Length != m_Mesh.vertices.Length)
		{
			Logger.LogError("MeshMorpher error: vertex counts match, but they don't match the stored mesh.");
			inited = false;
			flag = false;
		}
		// On failure the unblended mesh is still shown through the filter.
		if (!flag && targetFilter != null)
		{
			targetFilter.sharedMesh = m_Mesh;
		}
	}

	public void SetMorph(float t)
	{
		if (!inited)
		{
			if (m_Mesh != null && targetFilter != null)
			{
				targetFilter.sharedMesh = m_Mesh;
			}
			return;
		}
		t = Mathf.Clamp01(t);
		SetComplexMorph(0, 1, t);
		if (targetFilter != null)
		{
			targetFilter.sharedMesh = m_Mesh;
		}
	}

	private void SetComplexMorph(int srcIndex, int dstIndex, float t)
	{
		if (m_SrcMesh != srcIndex || m_DstMesh != dstIndex || !Mathf.Approximately(m_Weight, t))
		{
			if (m_Mesh == null)
			{
				return;
			}
			Vector3[] array = meshVerts[srcIndex];
			Vector3[] array2 = meshVerts[dstIndex];
			for (int i = 0; i < morphedVerts.Length; i++)
			{
				// t = 0 gives the base and t = 1 the target; e.g. t = 0.25 moves a vertex from
				// (0,0,0) toward (4,0,0) to (1,0,0).
				morphedVerts[i] = Vector3.Lerp(array[i], array2[i], t);
			}
			m_Mesh.vertices = morphedVerts;
			// Bounds are recomputed so that culling matches the moved vertices.
			m_Mesh.RecalculateBounds();
		}
	}

	private void Update()
	{
		if (!inited)
		{
			return;
		}
		float currentIntensity = Highway.Instance.GetCurrentIntensity();
		switch (morphMode)
		{
		default:
			SetMorph(currentIntensity);
			break;
		case MorphMode.intensitysmooth:
			// Exponential approach: with smoothSpeed 5 at 60 fps each frame closes about 5/60,
			// roughly 8%, of the gap to the current intensity.
			smoothIntensity += Time.deltaTime * smoothSpeed * (currentIntensity - smoothIntensity);
			SetMorph(smoothIntensity);
			break;
		case MorphMode.intensitysmoothfall:
			// Max makes rises follow the intensity at once while falls are eased, as long as
			// deltaTime * smoothSpeed stays below 1.
			smoothIntensity = Mathf.Max(currentIntensity, smoothIntensity + Time.deltaTime * smoothSpeed * (currentIntensity - smoothIntensity));
			SetMorph(smoothIntensity);
			break;
		case MorphMode.intensitysmoothrise:
			// Min is the mirror case: falls follow the intensity at once and rises are eased.
			smoothIntensity = Mathf.Min(currentIntensity, smoothIntensity + Time.deltaTime * smoothSpeed * (currentIntensity - smoothIntensity));
			SetMorph(smoothIntensity);
			break;
		}
	}
}
