/*
 * Drives a runtime copy of a base mesh through several morph targets, writing blended vertex
 * positions and colours each LateUpdate while the game runs. Init clones the first target's mesh
 * as the base and turns each later target into a list of the vertices that differ from the base
 * (every vertex in sequential mode), with an optional colour per target. In blend mode the targets
 * are lerped onto the base in order, weighted by the clamped highway intensity unless a scripted
 * weight was set. In sequential mode a factor picks two neighbouring targets and lerps between
 * them. Start calls Init for meshes set in the editor, and ReInit_HotLoadedAsset repeats it with
 * the last inputs.
 */
using System.Collections.Generic;
using UnityEngine;

public class MorpherMulti : MonoBehaviour
{
	public enum SequentialMorphTypes
	{
		sequential,
		sequentialintensity,
		sequentialcrowdwave,
		none,
		intensitymatch
	}

	public struct MorphTarget
	{
		public Loader.MeshPointer mp;

		public MorphTarget(Loader.MeshPointer meshPointer, Color? cq)
		{
			mp = meshPointer;
		}
	}

	/// <summary>
	/// mobileVertexIndices[n] names the mesh vertex that moves to mobileVertexPositions[n]; once
	/// useScriptedWeight is set, scriptedWeight replaces intensity as the blend weight.
	/// </summary>
	private struct OptimizedMorphTarget
	{
		public int[] mobileVertexIndices;

		public Vector3[] mobileVertexPositions;

		public bool useColor;

		public Color color;

		public bool useScriptedWeight;

		public float scriptedWeight;
	}

	public Mesh m_Mesh;

	public MeshFilter targetFilter;

	public float[] weightScalers;

	public bool recalculateNormalsEveryFrame;

	public bool isSequential;

	public float sequentialMorphSpeed;

	public SequentialMorphTypes sequentialMorphType = SequentialMorphTypes.none;

	public Mesh[] morphTargretsFromEditor;

	private Vector3[] baseVerts;

	private Vector3[] morphedVerts;

	private Color baseColor;

	private Color[] morphedColors;

	private OptimizedMorphTarget[] morphTargets;

	private List<MorphTarget> startingMorphTargets;

	private Color[] startingMeshColors;

	private bool inited;

	private float seqMorphFactor;

	private float smoothIntensity;

	private void Start()
	{
		// Two or more meshes are needed: the first becomes the base and the rest become targets.
		if (morphTargretsFromEditor != null && morphTargretsFromEditor.Length > 1)
		{
			List<MorphTarget> list = new List<MorphTarget>();
			Mesh[] array = morphTargretsFromEditor;
			foreach (Mesh mesh in array)
			{
				list.Add(new MorphTarget(new Loader.MeshPointer(mesh, null), null));
			}
			Init(list, null, isSequential, sequentialMorphSpeed, sequentialMorphType);
		}
	}

	public void ReInit_HotLoadedAsset()
	{
		Init(startingMorphTargets, startingMeshColors, isSequential, sequentialMorphSpeed, sequentialMorphType);
	}

	public void Init(List<MorphTarget> ts, Color[] meshColors = null, bool isSequentialMorph = false, float sequentialSpeed = 0f, SequentialMorphTypes smt = SequentialMorphTypes.none)
	{
		isSequential = isSequentialMorph;
		sequentialMorphSpeed = sequentialSpeed;
		sequentialMorphType = smt;
		startingMorphTargets = ts;
		startingMeshColors = meshColors;
		Mesh mesh = ts[0].mp.mesh;
		Mesh mesh2 = new Mesh();
		// The base is built from cloned arrays in a new Mesh, so per-frame vertex writes never
		// touch the source mesh.
		mesh2.vertices = (Vector3[])mesh.vertices.Clone();
		mesh2.normals = (Vector3[])mesh.normals.Clone();
		if (recalculateNormalsEveryFrame)
		{
			// With per-frame recalculation the cloned normals are replaced by zeros, since
			// RecalculateNormals overwrites them in LateUpdate.
			mesh2.normals = new Vector3[mesh2.vertices.Length];
		}
		mesh2.tangents = (Vector4[])mesh.tangents.Clone();
		mesh2.triangles = (int[])mesh.triangles.Clone();
		mesh2.uv = (Vector2[])mesh.uv.Clone();
		// On re-init the previous runtime mesh is destroyed before being replaced.
		if (inited && m_Mesh != null)
		{
			Destroy(m_Mesh);
		}
		m_Mesh = mesh2;
		m_Mesh.MarkDynamic();
		// Colours must number exactly one per entry of ts, the base included; otherwise the error
		// is broadcast and colouring is dropped for all targets.
		if (meshColors != null && meshColors.Length != ts.Count)
		{
			Messenger<string>.Broadcast("LuaSkinError", "morph colors error. " + meshColors.Length.ToString() + " colors. expected " + ts.Count.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
			meshColors = null;
		}
		if (meshColors != null)
		{
			// Entry 0 is the colour blend mode starts every vertex from; without colours baseColor
			// keeps its current value.
			baseColor = meshColors[0];
		}
		baseVerts = new Vector3[mesh2.vertices.Length];
		for (int i = 0; i < mesh2.vertices.Length; i++)
		{
			baseVerts[i] = mesh2.vertices[i];
		}
		List<OptimizedMorphTarget> list = new List<OptimizedMorphTarget>();
		if (isSequential)
		{
			// In sequential mode the base itself becomes target 0, holding the full vertex list,
			// so the factor can blend away from and back to it.
			OptimizedMorphTarget item = default(OptimizedMorphTarget);
			item.mobileVertexIndices = mesh2.GetIndices(0);
			item.mobileVertexPositions = mesh2.vertices;
			if (meshColors != null)
			{
				item.color = meshColors[0];
				item.useColor = true;
			}
			else
			{
				item.useColor = false;
			}
			item.useScriptedWeight = false;
			list.Add(item);
		}
		for (int j = 1; j < ts.Count; j++)
		{
			MorphTarget morphTarget = ts[j];
			List<int> list2 = new List<int>();
			List<Vector3> list3 = new List<Vector3>();
			Vector3[] vertices = morphTarget.mp.mesh.vertices;
			if (vertices.Length == baseVerts.Length)
			{
				for (int k = 0; k < vertices.Length; k++)
				{
					// Sequential mode keeps every vertex so positions line up by index between
					// neighbours; blend mode keeps only vertices that differ from the base on some
					// axis beyond Mathf.Approximately.
					if (isSequential || !Mathf.Approximately(vertices[k].x, baseVerts[k].x) || !Mathf.Approximately(vertices[k].y, baseVerts[k].y) || !Mathf.Approximately(vertices[k].z, baseVerts[k].z))
					{
						list2.Add(k);
						list3.Add(vertices[k]);
					}
				}
				OptimizedMorphTarget item2 = default(OptimizedMorphTarget);
				item2.mobileVertexIndices = list2.ToArray();
				item2.mobileVertexPositions = list3.ToArray();
				if (meshColors != null)
				{
					item2.color = meshColors[j];
					item2.useColor = true;
				}
				else
				{
					item2.useColor = false;
				}
				item2.useScriptedWeight = false;
				list.Add(item2);
				continue;
			}
			// A target whose vertex count differs is reported and skipped, so every later target
			// moves down one slot in morphTargets.
			string text = "Error. morph target vertex count differs from baseline mesh " + baseVerts.Length.ToString() + " vs " + vertices.Length.ToString();
			Logger.LogError(text);
			Messenger<string>.Broadcast("LuaSkinError", text, MessengerMode.DONT_REQUIRE_LISTENER);
		}
		morphTargets = list.ToArray();
		morphedVerts = new Vector3[baseVerts.Length];
		morphedColors = new Color[baseVerts.Length];
		inited = true;
		// One scaler per kept target, reset to 1 on every Init, so any values set before this call
		// are overwritten.
		weightScalers = new float[morphTargets.Length];
		for (int l = 0; l < weightScalers.Length; l++)
		{
			weightScalers[l] = 1f;
		}
	}

	public void SetMorphWeight(int morphIndex, float morphWeight)
	{
		// Indices at or past the target count are ignored.
		if (morphIndex < morphTargets.Length)
		{
			morphTargets[morphIndex].scriptedWeight = morphWeight;
			morphTargets[morphIndex].useScriptedWeight = true;
		}
	}

	public void SetMorphWeights(float[] morphWeights)
	{
		if (isSequential)
		{
			// Sequential mode reads only the first weight and uses it as the sequence factor.
			SetSequentialMorphFactor(morphWeights[0]);
		}
		else if (morphWeights.Length <= morphTargets.Length)
		{
			for (int i = 0; i < morphWeights.Length; i++)
			{
				morphTargets[i].scriptedWeight = morphWeights[i] * weightScalers[i];
				morphTargets[i].useScriptedWeight = true;
			}
		}
	}

	public void SetSequentialMorphFactor(float morphFactor)
	{
		seqMorphFactor = morphFactor;
		// Values above 1 wrap to their fraction: 2.3 becomes 0.3 and 2.0 becomes 0, while exactly
		// 1 stays 1 and lower values are kept as given.
		if (seqMorphFactor > 1f)
		{
			seqMorphFactor -= Mathf.Floor(seqMorphFactor);
		}
	}

	/// <summary>
	/// Linear map of x from the range x1..x2 to y1..y2; e.g. Rescale(0.35, 0, 0.7, 0, 1) returns
	/// 0.5.
	/// </summary>
	private float Rescale(float x, float x1, float x2, float y1, float y2)
	{
		return (y2 - y1) / (x2 - x1) * (x - x1) + y1;
	}

	private void LateUpdate()
	{
		if (!inited || !Game.Instance.gameIsRunning || m_Mesh == null)
		{
			return;
		}
		float num = Mathf.Clamp01(Highway.Instance.GetCurrentIntensity());
		if (isSequential)
		{
			// Sequential modes read the normalized intensity of the ring under the playhead rather
			// than the clamped highway intensity.
			float num2 = Highway.Instance.rings[SongSync.Playhead.iCurrentRing].intensityNormalized;
			// With zero speed or type none the factor changes only through
			// SetSequentialMorphFactor or SetMorphWeights; this gate applies to intensitymatch
			// too.
			if (sequentialMorphSpeed != 0f && sequentialMorphType != SequentialMorphTypes.none)
			{
				switch (sequentialMorphType)
				{
				case SequentialMorphTypes.sequential:
					seqMorphFactor += Time.deltaTime * sequentialMorphSpeed;
					if (seqMorphFactor > 1f)
					{
						// Wrapping resets to 0 instead of subtracting 1, so any overshoot past 1
						// is dropped.
						seqMorphFactor = 0f;
					}
					break;
				case SequentialMorphTypes.sequentialintensity:
					seqMorphFactor += Time.deltaTime * sequentialMorphSpeed * num2;
					if (seqMorphFactor > 1f)
					{
						seqMorphFactor = 0f;
					}
					break;
				case SequentialMorphTypes.sequentialcrowdwave:
				{
					// Ring intensity below 0.3 gives no motion and 0.3..1 maps to a 0..1 speed
					// factor; e.g. 0.65 becomes 0.35, then 0.5.
					float num3 = Mathf.Clamp(num2, 0.3f, 1f) - 0.3f;
					float num4 = Rescale(num3, 0f, 0.7f, 0f, 1f);
					seqMorphFactor += Time.deltaTime * sequentialMorphSpeed * num4;
					if (seqMorphFactor > 1f)
					{
						seqMorphFactor = 0f;
					}
					break;
				}
				case SequentialMorphTypes.intensitymatch:
					seqMorphFactor = num2;
					break;
				}
			}
			// With 4 targets a factor of 0.5 gives 1.5, so targets 1 and 2 blend at weight 0.5; a
			// factor of 1 gives 3, so target 3 is lerped with itself.
			float num5 = seqMorphFactor * (float)(morphTargets.Length - 1);
			int num6 = (int)num5;
			int num7 = Mathf.Min(num6 + 1, morphTargets.Length - 1);
			float num8 = num5 - (float)num6;
			OptimizedMorphTarget optimizedMorphTarget = morphTargets[num6];
			OptimizedMorphTarget optimizedMorphTarget2 = morphTargets[num7];
			// Every target holds the full vertex list in sequential mode, so i is the mesh vertex
			// index; colours blend even when useColor is false.
			for (int i = 0; i < optimizedMorphTarget.mobileVertexPositions.Length; i++)
			{
				morphedVerts[i] = Vector3.Lerp(optimizedMorphTarget.mobileVertexPositions[i], optimizedMorphTarget2.mobileVertexPositions[i], num8);
				morphedColors[i] = Color.Lerp(optimizedMorphTarget.color, optimizedMorphTarget2.color, num8);
			}
		}
		else
		{
			// Blend mode restarts each frame from the base positions and base colour, then applies
			// the targets in order, each lerping from the result so far.
			for (int j = 0; j < baseVerts.Length; j++)
			{
				morphedVerts[j] = baseVerts[j];
				morphedColors[j] = baseColor;
			}
			for (int k = 0; k < morphTargets.Length; k++)
			{
				OptimizedMorphTarget optimizedMorphTarget3 = morphTargets[k];
				for (int l = 0; l < optimizedMorphTarget3.mobileVertexIndices.Length; l++)
				{
					int num9 = optimizedMorphTarget3.mobileVertexIndices[l];
					// Weight 0 leaves the vertex as it is and 1 moves it onto the target, so where
					// targets share a vertex a later target at full weight overrides earlier ones.
					morphedVerts[num9] = Vector3.Lerp(morphedVerts[num9], optimizedMorphTarget3.mobileVertexPositions[l], (!optimizedMorphTarget3.useScriptedWeight) ? num : optimizedMorphTarget3.scriptedWeight);
					if (optimizedMorphTarget3.useColor)
					{
						morphedColors[num9] = Color.Lerp(morphedColors[num9], optimizedMorphTarget3.color, (!optimizedMorphTarget3.useScriptedWeight) ? num : optimizedMorphTarget3.scriptedWeight);
					}
				}
			}
		}
		m_Mesh.vertices = morphedVerts;
		m_Mesh.colors = morphedColors;
		// Normals are recomputed only when enabled, since Init left them zeroed for that case.
		if (recalculateNormalsEveryFrame)
		{
			m_Mesh.RecalculateNormals();
		}
		m_Mesh.RecalculateBounds();
		// The filter is reassigned each frame, so a filter swapped at runtime still shows the
		// morphed mesh.
		if (targetFilter != null)
		{
			targetFilter.sharedMesh = m_Mesh;
		}
	}
}
