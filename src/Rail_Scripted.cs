/*
 * Builds a rail mesh by sweeping a cross-section polygon along the highway's ring nodes, and
 * colors or reshapes its vertices according to a selectable mode. Init calls OnGameplayStart,
 * which runs Build and then Rebuild. Build sizes the vertex, color, UV and triangle arrays,
 * creates two dynamic meshes and starts the RebuildRegularly coroutine. Rebuild fills positions
 * and colors for a window of rings near the playhead. The coroutine repeats Rebuild, copies the
 * shared arrays into whichever mesh is not on screen, and then swaps the two meshes, so the
 * displayed mesh never holds half-written data. A static frame counter spreads the updates of
 * separate rails over different frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class Rail_Scripted : MonoBehaviour
{	
	//the thing that extrudes the shape
	public Vector3[] extrusionPoints = new Vector3[] {new Vector3(-.5f, .5f, 0.0f), new Vector3(.5f, .5f, 0.0f), new Vector3(.5f, -.5f, 0.0f), new Vector3(-.5f, -.5f, 0.0f)};
	/// <summary>
	/// Per-point color multiplier, indexed by cross-section point index; Init replaces it with all
	/// 1.0 values when it is shorter than extrusionPoints.
	/// </summary>
	public float[] extrusionColorScalers = new float[]{ 1.0f, 1.0f, 1.0f, 1.0f };
	/// <summary>
	/// Read only in STATIC mode, where a non-null array supplies one color per point and replaces
	/// staticModeColor, so it needs an entry for every point of the shape in use.
	/// </summary>
	public Color[] extrusionColors;
	/// <summary>
	/// When its length equals extrusionPoints, Build enables manual normals, and STATIC mode
	/// rotates each entry by the ring rotation.
	/// </summary>
	public Vector3[] extrusionNormals;
	public int[] extrusionFFT10_indices;
	/// <summary>
	/// Used by STATIC when extrusionColors is null, and by VERYBESTJUMPARCS for rings with a
	/// positive jump height.
	/// </summary>
	public Color staticModeColor;

	/// <summary>
	/// Selects both how Rebuild colors vertices and, in several modes, where it places them, for
	/// example raised by jump height, laid flat, or with roll removed.
	/// </summary>
	public enum COLORMODE
	{
		NONE = 0, 
		HIGHWAY, 
		HIGHWAYSCALED, 
		HIGHWAYSCALEDFOLLOWMAXJUMPHEIGHTS, 
		HIGHWAYSCALEDINVERTED, 
		AURORA, 
		JUMPDISTANCE, 
		JUMPTIME, 
		JUMPTIMEHIGHWAYMERGED, 
		STATIC, 
		STATICIGNOREHIGHWAYTILT4, 
		GHOSTRIDER, 
		HIGHWAYSCALEDREMOVEROLL,
		CANJUMPBINARYNOTELITE,
		VERYBESTJUMPARCS,
		HIGHWAYFLAT,
		TRACKPOS};

	/// <summary>
	/// When true, Build and AssignToMesh put normals on the meshes, either manual ones or
	/// recalculated from the geometry.
	/// </summary>
	public bool useNormals = false;
	public bool useTangents = false;

    /// <summary>
    /// UVs are computed once in Build per buffer slot and are never touched by Rebuild, so only the
    /// ring-start alignment in Rebuild keeps the texture fixed to the track as the window slides.
    /// </summary>
    public enum UVMODE
    {
		NONE = 0, 
		REPEATEDAROUND,		// u == 0 or 1 at quad strip edge
		REPEATEDAROUNDREV,	// u == 0 or 1 at random quad strip edge
		WRAPPEDAROUND,		// u == 0->1 evenly around quad strip
		WRAPPEDAROUNDREV,	// u == 0->1 evenly around reverse quad strip polygon
		WAPPEDAROUNDCONTINUOUS  // u == 0->1 evenly around quad strip, seamlessly along text length
    };

	public COLORMODE vertexcolormode = COLORMODE.HIGHWAYSCALED;
	public UVMODE uvmode = UVMODE.REPEATEDAROUND;

	/// <summary>
	/// Adds one more quad per ring that joins the last point back to the first.
	/// </summary>
	public bool shouldCloseExtrusionLoop = true;
	public float updateIntervalSeconds = 5.0f;
	/// <summary>
	/// Number of rings held in the mesh; vertex count is extrusionPoints.Length times this.
	/// </summary>
	public int ringSpan = 500;
	/// <summary>
	/// Stride through highway rings; the stretch modes in Rebuild overwrite it on each call.
	/// </summary>
	public int ringSpacing = 1;
	public bool stretchToFinish = false;
	public bool stretchFromStart = false;
	/// <summary>
	/// A negative value starts the window behind the playhead; Rebuild clamps the result at ring 0.
	/// </summary>
	public int startRingOffset = -4;
	/// <summary>
	/// Stride of the triangle-building loop; slots it skips keep index 0 and form zero-area
	/// triangles.
	/// </summary>
	public int ringSkip = 1;
	/// <summary>
	/// Replaces each ring's y with its guardrailHeight in the modes that check it.
	/// </summary>
	public bool useGuardrailHeights = false;
	public bool useCollider = false;
	public bool intensityInVertexColorAlpha = false;
	/// <summary>
	/// When false, the scaled modes that check it reset alpha to 1 after multiplying by
	/// extrusionColorScalers.
	/// </summary>
	public bool extrusionColorScalersScaleAlpha = true;
	/// <summary>
	/// Rings per texture repeat: v grows by 1/textureTrackLength per ring in plain mode, and the
	/// rounded value sets the mirror period.
	/// </summary>
	public float textureTrackLength = 1.0f;
	public bool textureMirroredDownTrack = true;
	/// <summary>
	/// Rounded textureTrackLength, at least 1; Build's mirrored UVs and Rebuild's ring-start
	/// alignment both depend on it.
	/// </summary>
	private int mirrorModeTexTrackLength = 1;
	/// <summary>
	/// Given z = 1 by SetPerTrackNodeScales, and added only after per-ring scaling, so a scaled
	/// point also moves one unit along local z before rotation.
	/// </summary>
	private Vector3 postScalingOffset=Vector2.zero;
	public float textureTrackLengthOffset = 0.0f;
	/// <summary>
	/// When false and CharacterManager enables track node size scalers, the shape is scaled by
	/// rNode.trackScale in the modes that support it.
	/// </summary>
	public bool ignoreTrackScaler = true;

	/// <summary>
	/// Optional per-ring shapes chosen by ringIndex modulo Count in the TRACKPOS, HIGHWAY,
	/// HIGHWAYSCALED, AURORA and STATIC modes; triangles assume extrusionPoints.Length points per
	/// ring, so each shape should match that count.
	/// </summary>
	public List<Vector3[]> shapeList;
	private MeshCollider meshCollider;
	
	private bool useManualNormals;
	/// <summary>
	/// Names the mesh the coroutine fills next; it starts true because Build shows mesh1 first.
	/// </summary>
	private bool useMesh2 = true;
	private Mesh mesh1;
	private Mesh mesh2;
	private Vector3[] vertices;
	private int[] triangles;
	private Color[] colors; //not always used
	private Vector2[] uvs; //also not always used
	private Vector3[] manualNormals; //nor this
	private int numQuads;
	/// <summary>
	/// Fixed four entries, so STATICIGNOREHIGHWAYTILT4 requires exactly four extrusion points.
	/// </summary>
	private Vector3[] rotatedExtrusionPoints4; //work memory

	/// <summary>
	/// Per-ring ghost data read by index in GHOSTRIDER mode, which requires an entry for every ring
	/// in the window.
	/// </summary>
	private GhostRecorder.GHOSTNODE[] gNodes;
	private Color aqua;
	private Color deepBlue;
	private bool useJumpMarkers;
	private float songDurationSeconds;
	private MeshFilter meshFilter;
	/// <summary>
	/// Per-ring scale indexed like Highway.Instance.rings; null disables per-ring scaling in every
	/// mode.
	/// </summary>
	private Vector3[] ringScales = null;

	/// <summary>
	/// Shared by every rail so that only one rail's coroutine starts a rebuild in a given frame.
	/// </summary>
	static int lastRailUpdateFrame = -1000;

	/// <summary>
	/// Hides Component.transform with a cached reference that Awake sets before Start reads it.
	/// </summary>
	private new Transform transform;

	[HideInInspector]
	public bool renderFullTrack;


	//ring scaling for windows edition
	//per-ring scaling for windows edition
	public void SetPerTrackNodeScales(Vector3[] ba, Vector2 offset)
	{
		// Accepts only an array with exactly one scale per highway ring; otherwise it keeps the
		// previous ringScales and broadcasts an error to Lua skins.
		if (ba!=null)
		{
			if (ba.Length == Highway.Instance.rings.Length)
			{
				ringScales = ba;
				postScalingOffset = new Vector3(offset.x, offset.y, 1.0f);
				return;
			}	
		}	
		Messenger<string>.Broadcast("LuaSkinError", "createrail scales failed. bad length?", MessengerMode.DONT_REQUIRE_LISTENER);
	}

	void Awake()
	{
		transform=gameObject.transform;
	}

	// Use this for initialization
	void Start()
	{

		useJumpMarkers = CharacterManager.Instance.useJumpMarkers;
		aqua = new Color(0.0f, 0.6196f, 0.7450f);
		deepBlue = new Color(0.0700f, 0.1176f, 0.7100f);

		rotatedExtrusionPoints4 = new Vector3[4];
		// Bakes this object's transform into the extrusion points and then resets the transform,
		// because Rebuild writes vertices in world space from ring positions and they must not be
		// transformed a second time.
		for (int i=0;i<extrusionPoints.Length;i++)
		{
			extrusionPoints[i]=transform.TransformPoint(extrusionPoints[i]);
		}
		transform.localPosition = new Vector3(0f, 0f, 0f);
		transform.rotation = Quaternion.identity;
		transform.localScale=new Vector3(1.0f, 1.0f, 1.0f);

		//assert that we havent messed up
		if (stretchFromStart && stretchToFinish) //8-16-15 - can be both, that just means we focus on the end
		{
			stretchFromStart = false;
		}

		// Also runs in OnGameplayStart, so a league change before the song starts is still
		// honored.
		RemoveJumpDisplaysIfElite();
	}

	//Player wants pure game?  All jump time distance bipedal shit goes bye-bye.
	void RemoveJumpDisplaysIfElite()
	{
		// Any league other than Casual turns CANJUMPBINARYNOTELITE into HIGHWAYSCALED.
		if ( (Game.Instance.GetLeague() != Game.Leagues.Casual) && (vertexcolormode == COLORMODE.CANJUMPBINARYNOTELITE))
		{
			vertexcolormode = COLORMODE.HIGHWAYSCALED;
		}
	}

	/// <summary>
	/// Reusable position object for interpolated node lookups in TRACKPOS mode; it is created only
	/// in Init.
	/// </summary>
	private SongSync.HighwayPosition mPlayhead = null;

	public void Init()
	{
		mPlayhead = new SongSync.HighwayPosition();

		// Rebuild indexes this array by point index, so it must have at least as many entries as
		// extrusionPoints.
		if ((extrusionColorScalers == null) || (extrusionColorScalers.Length<extrusionPoints.Length))
		{
			extrusionColorScalers = new float[extrusionPoints.Length];
			for (int i=0;i<extrusionColorScalers.Length;i++)
			{
				extrusionColorScalers[i] = 1.0f;	
			}
		}
		OnGameplayStart();
	}

	void OnEnable()
	{
			Messenger.AddListener("UpdatedTrackColors", OnUpdatedTrackColors);
	}

	void OnDisable()
	{
			Messenger.RemoveListener("UpdatedTrackColors", OnUpdatedTrackColors);
			CancelInvoke();
	}


	void OnGameplayStart()
	{
		RemoveJumpDisplaysIfElite();

		//starting a song now sets multisamples to max and aa to max.  avoid ghost recorder causing this since we dont rebuild the railing
		if (vertexcolormode == COLORMODE.GHOSTRIDER)
		{
			// In GHOSTRIDER mode gNodes is cleared and the method returns before Build, so no mesh
			// is created on this path.
			gNodes = null; //they may not exist yet, and this is not the best path to resolve this anyway
			if (gNodes == null)
			{
				return;
			}
		}
		// Build must come first because Rebuild writes into the arrays that Build allocates.
		Build();
		Rebuild();
	}




	void OnUpdatedTrackColors()
	{
		
		// Only refills the shared arrays; they reach a mesh when RebuildRegularly next runs
		// AssignToMesh.
		Rebuild();
	}


	//creates the mesh and all data
	void Build()
	{
		meshFilter=GetComponent<MeshFilter>();
		mesh1 = new Mesh();
		mesh2 = new Mesh();

		//handle qualitysettings for rails

		//make ring span the whole track.  if we need to cut down, it gets cut down below
		int ringSpanOld = ringSpan;
		// At quality level 0 or below, full-track rendering is switched off.
		if (QualitySettings.GetQualityLevel()<=0)  //track renders full highway for favorites, only lower or galatcit
			renderFullTrack = false;
		TrackServer.Node[] rings = Highway.Instance.rings;
		if (renderFullTrack)
			ringSpan=rings.Length/ringSpacing;

		mesh1.MarkDynamic();
		mesh2.MarkDynamic();

		// For example, 4 points over 6000 rings gives 24000 vertices, which is under the cap and
		// keeps the whole track.
		int numVertices = extrusionPoints.Length * ringSpan;

		int maxVertices = 63500;
		// The cap stays below the 65535-vertex limit of 16-bit mesh indices; 4 points over 20000
		// rings would give 80000, so ringSpan falls back to its earlier value, such as 500, which
		// gives 2000 vertices.
		if ((!renderFullTrack) || (numVertices>maxVertices))
		{
			renderFullTrack = false;
			ringSpan = ringSpanOld;
			numVertices = extrusionPoints.Length * ringSpan;
		}
		//run a rail rebuild when we can
		StartCoroutine(RebuildRegularly(!renderFullTrack));


		// For example, ringSpan 500 with 4 closed points gives 499*4 = 1996 quads and 11976
		// triangle indices; an open loop gives 499*3.
		numQuads = (ringSpan - 1) * (extrusionPoints.Length - ((shouldCloseExtrusionLoop) ? 0 : 1));
		int numTriangleElements = numQuads * 6;
		int ii;
		
		vertices = new Vector3[numVertices];
		// Filled with magenta as a placeholder; Rebuild overwrites only the slots of rings it
		// writes.
		if (vertexcolormode != COLORMODE.NONE) 
		{
			colors = new Color[numVertices];
			for (ii=0;ii<numVertices;ii++)
			{
				colors[ii] = new Color(1.0f, 0.0f, 1.0f, 1.0f);
			}
		}
		
		useManualNormals = false;
		// Always allocated so the normals assignments below and the STATIC path have an array even
		// without manual normals.
		manualNormals = new Vector3[numVertices];

		if ((extrusionNormals != null) && (extrusionNormals.Length == extrusionPoints.Length))
		{
			useManualNormals = true;
			manualNormals = new Vector3[numVertices];
			for (int kappa=0;kappa<numVertices;kappa++)
			{
				manualNormals[kappa] = UnityEngine.Vector3.zero;
			}
		}
		triangles = new int[numTriangleElements];


		int triangleIdx = 0;
		int numExtrusionPoints = extrusionPoints.Length;
		// extrusionIndex2 is the last point's offset within a ring, and extrusionIndex3 is the
		// last point of the next ring.
		int extrusionIndex2 = numExtrusionPoints - 1;
		int extrusionIndex3 = numExtrusionPoints + numExtrusionPoints - 1;


		for (int iQuadRing=0; iQuadRing<ringSpan-1;iQuadRing+=ringSkip)
		{
			int r0 = numExtrusionPoints*iQuadRing;

			// Makes n-1 quads between neighboring points of ring r0 and the ring after it.
			for (int r0i0, r0i1, r1i0, r1i1, i=0; i<extrusionIndex2; i++)
			{
				//     Triangle Array Quad Index Map
				//     2---3
				//     | / |
				//     0---1
				r0i0=i+r0; r0i1=r0i0+1; r1i0=r0i0+numExtrusionPoints; r1i1=r1i0+1;
				triangles[triangleIdx++] = r0i0;
				triangles[triangleIdx++] = r1i0;
				triangles[triangleIdx++] = r1i1;
				triangles[triangleIdx++] = r0i0;
				triangles[triangleIdx++] = r1i1;
				triangles[triangleIdx++] = r0i1;
			}

			//optional connect ring, not for capsules obv
			if (shouldCloseExtrusionLoop)
			{
				// The closing quad joins the last and first points; for n = 4 and r0 = 0 it emits
				// triangles (3,7,4) and (3,4,0).
				triangles[triangleIdx++] = r0+extrusionIndex2;
				triangles[triangleIdx++] = r0+extrusionIndex3;
				triangles[triangleIdx++] = r0+numExtrusionPoints;

				triangles[triangleIdx++] = extrusionIndex2+r0;
				triangles[triangleIdx++] = r0+numExtrusionPoints;
				triangles[triangleIdx++] = r0;
			}
		}

		// For example, 2.6 rounds to 3, and 0.2 becomes 1 through the Max.
		mirrorModeTexTrackLength = Mathf.Max(1, Mathf.RoundToInt(textureTrackLength));

		if (uvmode != UVMODE.NONE)
		{
			uvs=new Vector2[numVertices];
			int iVert=0;
			float v=textureTrackLengthOffset * (1.0f / textureTrackLength);
			int mirrorDownTrackCount = 0;
			float dvdm = 1.0f;	// +1 or -1 to indicate whether on top or bottom 

			float u = 1.0f;
			// REPEATEDAROUND toggles u before use, starting from 1, so the points get 0,1,0,1; the
			// REV variant starts from 0 and gets 1,0,1,0.
			if (uvmode == UVMODE.REPEATEDAROUNDREV) u = 0.0f;

			for (int iRing=0; iRing<ringSpan; iRing++)
			{
				for (int iPoint=0; iPoint<extrusionPoints.Length; iPoint++)
				{
					// For 4 points the wrapped u values are 0, 1/3, 2/3 and 1.
					if ( (uvmode == UVMODE.WRAPPEDAROUND) || (uvmode == UVMODE.WAPPEDAROUNDCONTINUOUS) ) 
						u = (float)iPoint / (float)(extrusionPoints.Length - 1);
					else if (uvmode == UVMODE.WRAPPEDAROUNDREV)
						u = 1.0f - (float)iPoint / (float)(extrusionPoints.Length - 1);
					else if ( (uvmode == UVMODE.REPEATEDAROUND) || (uvmode == UVMODE.REPEATEDAROUNDREV) )
						u = (u < 0.5f) ? 1.0f : 0.0f;

					uvs[iVert] = new Vector2(u, v);
					iVert++;
				}

				// v advances 0.05 per ring and resets to 0 once it passes 1.
				if (uvmode == UVMODE.WAPPEDAROUNDCONTINUOUS)
				{
					v = v + 0.05f;
					if (v > 1.0f) 
						v = 0.0f;
				}
				else if (textureMirroredDownTrack)
				{
					// With a period of 1, v alternates between 0 and 1 on each ring.
					if (mirrorModeTexTrackLength==1)
					{
						//special setup, use 1 plane, no copies
						//use 0 or 1
						v=(v<0.5f) ? 1.0f : 0.0f;
					}
					else
					{
						// For L = 3 starting from v = 0, successive rings get 0, 1/3, 2/3, 1, 2/3,
						// 1/3, 0 and so on, which repeats every 2L rings.
						mirrorDownTrackCount += 1;
						if (mirrorDownTrackCount == mirrorModeTexTrackLength)
						{
							//special case: make 1.0f or 0.0f explicitly
							//unmirror v, mirrorback once
							v=(dvdm>0.0f) ? 1.0f : 0.0f;
							dvdm = -dvdm;
							mirrorDownTrackCount = 0;
						}
						else
						{
							//standard ring
							v += dvdm*(1.0f / (float)mirrorModeTexTrackLength);
						}
					}
				}
				else 
				{
					// v grows without bound, by 1/textureTrackLength per ring.
					v = v + 1.0f / textureTrackLength;
				}
			}
		}

		mesh1.Clear();
		mesh2.Clear();
		// Vertices are still all zero here because Rebuild has not yet run, so the first mesh sits
		// at the origin until the coroutine's first pass.
		mesh1.vertices = vertices;
		mesh2.vertices = vertices;
		if (vertexcolormode != COLORMODE.NONE)  
		{
			mesh1.colors = colors;
			mesh2.colors = colors;
		}
		if (uvmode != UVMODE.NONE) 
		{
			mesh1.uv = uvs;
			mesh2.uv = uvs;
		}
		mesh1.triangles = triangles;
		mesh2.triangles = triangles;

		if (useNormals)
		{
			if (useManualNormals)
			{
				mesh1.normals = manualNormals;
				mesh2.normals = manualNormals;
			}
			else
			{
				// Both branches assign manualNormals; the second then overwrites them from the
				// geometry.
				mesh1.normals = manualNormals;
				mesh2.normals = manualNormals;
				mesh1.RecalculateNormals();
				mesh2.RecalculateNormals();
			}
		}

		// mesh1 is shown first, and the coroutine's first pass fills mesh2 because useMesh2 starts
		// true.
		meshFilter.sharedMesh = mesh1;

	}
    bool hasRecalculatedBounds = false;
	/// <summary>
	/// When looping is false (full-track mode) it runs a single pass. The first pass waits two
	/// frames and then zero seconds; later passes wait a random 1 to 2 seconds so that rails drift
	/// apart. The yields spread the work of each pass over several frames.
	/// </summary>
	IEnumerator RebuildRegularly(bool looping)
	{
		bool isFirstUpdate = true; //delay first update to let controller wangle what it needs
		yield return null;
		yield return null;

		while (looping || isFirstUpdate)
		{
			float waitTime = (!isFirstUpdate) ? UnityEngine.Random.Range(1.0f,2.0f): 0.0f;
			isFirstUpdate = false;
			yield return new WaitForSeconds(waitTime);

			// If another rail already updated in this frame, it waits three frames and checks
			// again.
			while (lastRailUpdateFrame == Time.frameCount)  //try to stagger the track updates 
			{
				yield return null;
				yield return null;
				yield return null;
			}
			lastRailUpdateFrame = Time.frameCount;
			// theMesh is always the mesh not currently in meshFilter.
			Mesh theMesh = (!useMesh2) ? mesh1 : mesh2;

			Rebuild(); //uses opposite mesh as built last time around
		
			yield return null;
			
			AssignToMesh(theMesh);
			yield return null;
			theMesh.RecalculateBounds();

			yield return null;
			if (useNormals)
			{
				if (!useManualNormals)
				{
					theMesh.RecalculateNormals();	
				}
			}

			yield return null;
			//swap the meshes
			meshFilter.sharedMesh = theMesh;
			// The next pass writes into the mesh that was just replaced on screen.
			useMesh2 = !useMesh2;
			
		}

	}

	Color InvertColor(Color orig)
	{
		// The three-argument Color constructor sets alpha to 1, so inversion drops any alpha.
		return new Color(1 - orig.r, 1 - orig.g, 1 - orig.b);
	}

	void AssignToMesh(Mesh theMesh)
	{
		// Triangles and UVs are set only by Build; here only vertices, colors and manual normals
		// are copied.
		theMesh.vertices = vertices;
		if (vertexcolormode != COLORMODE.NONE)  
		{
			theMesh.colors = colors;
		}
		if (useNormals)
		{
			if (useManualNormals)
				theMesh.normals = manualNormals;
		}
	}

	/// <summary>
	/// Picks a window of rings from the playhead and the stretch settings, fills vertices and
	/// colors for each ring in that window according to vertexcolormode, and then pads the unused
	/// slots.
	/// </summary>
	void Rebuild()
	{
		TrackServer.Node[] rings = Highway.Instance.rings;
		bool useTrackscaler= (!ignoreTrackScaler &&  CharacterManager.Instance.useTrackNodeSizeScalers);
		Color[] jumpDistanceColors = FlightPlanPrescanner.Instance.ringColorsByJumpDistance;
		Color[] jumpTimeColors = FlightPlanPrescanner.Instance.ringColorsByJumpTime;
		// For example, playhead ring 100 with an offset of -4 gives 96, and ring 2 gives 0.
		int ringStart = Mathf.Max(0, SongSync.Playhead.iCurrentRing + startRingOffset);

		if (renderFullTrack)
		{
			ringStart= 0;
		}
		else if (stretchToFinish) // meaning the particular rail will simply end when the song ends, fixed length len
		{
			// For example, 10000 rings, start 96 and span 500 give a spacing of 19; the start kept
			// is the second assignment, min(last ring, 96 + 100) = 196.
			ringSpacing = (rings.Length - ringStart) / ringSpan;
			if (ringSpacing < 1) ringSpacing = 1;
			int oldRingStart = ringStart;
			ringStart = Mathf.Max(0, rings.Length - ringSpacing*ringSpan);
			ringStart = Mathf.Min(rings.Length-1, oldRingStart + 100);
		}
		else if (stretchFromStart) // meaning the particular rail will simply end when the song ends, fixed length len
		{
			// The window then runs from ring 0 to about the current position; start 2000 with span
			// 500 gives a spacing of 4.
			ringSpacing = (ringStart / ringSpan);
			if (ringSpacing < 1) ringSpacing = 1;
			ringStart = 0;
		}
		
		if (textureMirroredDownTrack)
		{
			// Aligns the start down to a multiple of the mirrored-UV period 2L, so the UV pattern
			// baked in Build stays on the same track rings; L = 3 and start 97 give 96.
			while ((ringStart % (mirrorModeTexTrackLength * 2) != 0) && (ringStart > 0))
			{
				ringStart--;
			}
		}

		// The loop writes at most ringSpan rings, which matches the buffer size Build allocated.
		int ringEnd = Mathf.Min(rings.Length, ringStart + ringSpan * ringSpacing);
		ringEnd = Mathf.Min(ringEnd, rings.Length);

		int vertIndex=0, ringIndex, i;
		Color thisColor = new Color(1f, 0f, 0f, 1f);
		Color halfColor = new Color(1f, 0f, 0f, 1f);
		// invertIt is set only in the HIGHWAYSCALED case, so the inversion checks in the later
		// modes see false.
		bool invertIt = false;

		// Most cases apply the same order: cross-section point, optional trackScale, optional
		// per-ring scale plus offset, ring rotation, then ring position.
		switch (vertexcolormode)
		{
		// colors is null in this mode, so only positions are written.
		case COLORMODE.NONE:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 pos = rings[ringIndex].pos;
				if (useGuardrailHeights) pos.y = rNode.guardrailHeight;
				
				i=0;
				for (; i<extrusionPoints.Length; i++)
				{
					Vector3 thisPoint=((useTrackscaler)?Vector3.Scale(rNode.trackScale, extrusionPoints[i]):extrusionPoints[i]);
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					thisPoint=rNode.rot*thisPoint;
					vertices[vertIndex]=thisPoint+pos;
					vertIndex++;
				}
			}
			break;

		case COLORMODE.TRACKPOS:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;
				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
				// Color encodes the fraction of the track reached, ringIndex / ring count.
				thisColor = SkyscreenSetter.EncodeFloatRGBA(ringIndex / (float)rings.Length);

				Vector3[] vecList = extrusionPoints;
				if (shapeList!=null) 
				{
					int circularInd = ringIndex % (shapeList.Count);
					vecList = shapeList[circularInd];
				}

				i=0;
				for (; i<vecList.Length; i++)
				{
					//this is for weird stretched rotated rails
					if (vecList[i].z!=0)
					{
						float zoops =  vecList[i].z;
						if (mPlayhead == null) Logger.LogError("playhead is null in form-fitting rail setup"); 
						mPlayhead.Init(ringIndex+zoops);
						rNode = Highway.Instance.GetInterpolatedNode(mPlayhead);
						ri0_pos=rNode.pos;
                        if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
                        thisColor = SkyscreenSetter.EncodeFloatRGBA(mPlayhead.ringPos / rings.Length);
                    }
					
					
					Vector3 thisPoint = ((useTrackscaler)?Vector3.Scale(rNode.trackScale, vecList[i]):vecList[i]);
					if (ringScales!=null)
					{
						thisPoint= Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					thisPoint=rNode.rot* thisPoint;
					vertices[vertIndex]= thisPoint + ri0_pos;
					colors[vertIndex] = thisColor;
					vertIndex++;
				}
			}
			break;

		case COLORMODE.HIGHWAY:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;
				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
				// Raw node color with no per-point scalers.
				thisColor = rNode.color;
				if (intensityInVertexColorAlpha) thisColor.a = rNode.intensityNormalized;

				Vector3[] vecList = extrusionPoints;
                if (shapeList!=null) 
				{
					int circularInd = ringIndex % (shapeList.Count);
					vecList = shapeList[circularInd];
				}
					

				i=0;
				for (; i<vecList.Length; i++)
				{
					Vector3 thisPoint=((useTrackscaler)?Vector3.Scale(rNode.trackScale, vecList[i]):vecList[i]);
					if (ringScales!=null)
					{
						thisPoint= Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					thisPoint=rNode.rot* thisPoint;
					vertices[vertIndex]= thisPoint + ri0_pos;
					colors[vertIndex] = thisColor;
					vertIndex++;
				}
			}
			break;

		case COLORMODE.HIGHWAYSCALED:
		case COLORMODE.HIGHWAYSCALEDINVERTED:
			
			invertIt = (vertexcolormode == COLORMODE.HIGHWAYSCALEDINVERTED);
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;
				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
				thisColor = rNode.color;
				if (invertIt){ thisColor=InvertColor(thisColor); }
				if (intensityInVertexColorAlpha) thisColor.a = rNode.intensityNormalized;
				
				Vector3[] vecList = extrusionPoints;
                if (shapeList!=null) 
				{
					int circularInd = ringIndex % (shapeList.Count);
					vecList = shapeList[circularInd];
				}
					

				i=0;
				for (; i<vecList.Length; i++)
				{
					Vector3 thisPoint=((useTrackscaler)?Vector3.Scale(rNode.trackScale, vecList[i]):vecList[i]);
					if (ringScales!=null)
					{
						thisPoint= Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					thisPoint=rNode.rot* thisPoint;
					vertices[vertIndex]= thisPoint + ri0_pos;
					// Per-point scaler indexed by i, so shapes from shapeList cannot be longer
					// than extrusionColorScalers.
					colors[vertIndex] = thisColor*extrusionColorScalers[i];
					if (!extrusionColorScalersScaleAlpha)
					{
						colors[vertIndex].a = 1.0f;
					}
					vertIndex++;
				}
			}
			break;

		case COLORMODE.HIGHWAYSCALEDFOLLOWMAXJUMPHEIGHTS:
		{
			// For example, a minimum jump max height of 5 needs 7; a ring with maxAir 6 drops to
			// -9 below the node.
			float neededAir = CharacterManager.Instance.minimumJump_MaxHeight + 2.0f;
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;
				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
				thisColor = (!invertIt)?rNode.color:InvertColor(rNode.color);

				for (i=0; i<extrusionPoints.Length; i++)
				{
					//this language is horrifying
					Vector3 thisPoint=extrusionPoints[i];
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					thisPoint=rNode.rot* thisPoint;
					Vector3 worldPoint=thisPoint+ri0_pos;


					float maxAir = rNode.maxAir;
					if (maxAir<neededAir)
					{
						maxAir=-9.0f; //HIDE SUCEK
					}
					// The height uses the node y plus maxAir plus the rotated shape y, ignoring
					// guardrail height; x and z still come from ri0_pos.
					worldPoint.y = rNode.pos.y + maxAir + thisPoint.y;

					vertices[vertIndex] = worldPoint;
					colors[vertIndex] = thisColor*extrusionColorScalers[i];
					if (!extrusionColorScalersScaleAlpha)
					{
						colors[vertIndex].a = 1.0f;
					}
					vertIndex++;
				}
			}
		}
			break;
	
		case COLORMODE.HIGHWAYFLAT:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = new Vector3(0.0f, 0.0f, ringIndex* 3.0f);;
				thisColor = (!invertIt)?rNode.color:InvertColor(rNode.color);

				for (i=0; i<extrusionPoints.Length; i++)
				{
					//this language is horrifying
					Vector3 thisPoint=extrusionPoints[i];
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					
					Vector3 worldPoint=thisPoint+ri0_pos;

				
					vertices[vertIndex] = worldPoint;
					colors[vertIndex] = thisColor*extrusionColorScalers[i];
					vertIndex++;
				}
			}
			
			break;

		case COLORMODE.AURORA:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 pos = rings[ringIndex].pos;
				if (useGuardrailHeights) pos.y = rNode.guardrailHeight;
				thisColor = rNode.color;

				Vector3[] vecList = extrusionPoints;
                if (shapeList!=null) 
				{
					int circularInd = ringIndex % (shapeList.Count);
					vecList = shapeList[circularInd];
				}

				i=0;
				for (; i<vecList.Length; i++)
				{
					Vector3 thisPoint=((useTrackscaler)?Vector3.Scale(rNode.trackScale, vecList[i]):vecList[i]);
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					thisPoint=rNode.rot*thisPoint;
					vertices[vertIndex]= thisPoint + pos;
					// Intensity is squared, so 0.5 gives a 0.25 factor.
					colors[vertIndex] = thisColor * (rNode.intensity*rNode.intensity) * extrusionColorScalers[i];
					vertIndex++;
				}
			}
			break;

		case COLORMODE.JUMPDISTANCE:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;
				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
				// The prescanner's color arrays are indexed per ring and must cover every ring in
				// the window.
				thisColor = jumpDistanceColors[ringIndex];

				for (i=0; i<extrusionPoints.Length; i++)
				{
					Vector3 thisPoint=extrusionPoints[i];
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					thisPoint=rNode.rot*thisPoint;
					vertices[vertIndex] = thisPoint + ri0_pos;
					colors[vertIndex] = thisColor;
					vertIndex++;
				}
			}
			break;

		case COLORMODE.JUMPTIME:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;
				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
				thisColor = jumpTimeColors[ringIndex];

				for (i=0; i<extrusionPoints.Length; i++)
				{
					Vector3 thisPoint=extrusionPoints[i];
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}

					thisPoint=rNode.rot*thisPoint;
					vertices[vertIndex] = thisPoint + ri0_pos;
					colors[vertIndex] = thisColor;
					vertIndex++;
				}
			}
			break;

		case COLORMODE.JUMPTIMEHIGHWAYMERGED:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;
				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
				thisColor = rNode.color;
				// Rings with a non-black jump-time color become white markers when jump markers
				// are on.
				if ((useJumpMarkers) && (jumpTimeColors[ringIndex] != Color.black))
				{
					thisColor = Color.white;
				}

				for (i=0; i<extrusionPoints.Length; i++)
				{
					Vector3 thisPoint=extrusionPoints[i];
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					
					thisPoint=rNode.rot*thisPoint;
					vertices[vertIndex] = thisPoint + ri0_pos;
					colors[vertIndex] = thisColor * extrusionColorScalers[i];
					vertIndex++;
				}
			}
			break;

		case COLORMODE.STATIC:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;
				
				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;

				Vector3[] vecList = extrusionPoints;
                if (shapeList!=null) 
				{
					int circularInd = ringIndex % (shapeList.Count);
					vecList = shapeList[circularInd];
				}
				i=0;
				for (; i<vecList.Length; i++)
				{
					Vector3 thisPoint=((useTrackscaler)?Vector3.Scale(rNode.trackScale, vecList[i]):vecList[i]);
                    if (ringScales != null)
                    {
                    	thisPoint = Vector3.Scale(thisPoint, ringScales[ringIndex]);
                        thisPoint += postScalingOffset;
                    }
                    thisPoint=rNode.rot*thisPoint;
                    vertices[vertIndex] = thisPoint + ri0_pos;
					colors[vertIndex] = (extrusionColors!=null) ? extrusionColors[i] : staticModeColor;
					if (useManualNormals)
						manualNormals[vertIndex] = (rings[ringIndex].rot * extrusionNormals[i]);
					vertIndex++;
				}
			}
			break;
		case COLORMODE.VERYBESTJUMPARCS:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				
				Vector3 ri0_pos = rings[ringIndex].pos;
				float vbJumpHeight = rings[ringIndex].veryBestJumps_JumpHeight;
				// Lifts the ring by its jump height; rings with no positive height are black.
				ri0_pos.y += vbJumpHeight;
				thisColor = Color.black;
				if (vbJumpHeight > 0.0f)
				{
					thisColor = staticModeColor;
				}
				for (i=0; i<extrusionPoints.Length; i++)
				{
					Vector3 thisPoint=extrusionPoints[i];
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					thisPoint=rNode.rot*thisPoint;
					vertices[vertIndex] = thisPoint + ri0_pos;
					colors[vertIndex] = thisColor * extrusionColorScalers[i];
					vertIndex++;
				}
			}
			break;
		// After the loop, entries 0 and 3 are the rotated points, and entries 1 and 2 are copies
		// of them raised by the original local y of points 1 and 2, so those edges stay vertical
		// whatever the ring's roll.
		case COLORMODE.STATICIGNOREHIGHWAYTILT4:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;

				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
				thisColor = rNode.color;
				
				for (i=0; i<extrusionPoints.Length; i++)
				{
					rotatedExtrusionPoints4[i] = rNode.rot*extrusionPoints[i];
					rotatedExtrusionPoints4[1] = rotatedExtrusionPoints4[0];
					rotatedExtrusionPoints4[1].y += extrusionPoints[1].y;
					rotatedExtrusionPoints4[2] = rotatedExtrusionPoints4[3];
					rotatedExtrusionPoints4[2].y += extrusionPoints[2].y;
					
				}
				
				for (i=0; i<extrusionPoints.Length; i++)
				{
					Vector3 thisPoint=rotatedExtrusionPoints4[i];
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					

					vertices[vertIndex] = thisPoint + ri0_pos;
					colors[vertIndex] = thisColor*extrusionColorScalers[i];
					vertIndex++;
				}

			}
			break;
		
		case COLORMODE.GHOSTRIDER:
		{
			Vector3 extraVector = new Vector3(0f, 0f, 0f);
			
			Color dfault = new Color(0.1f, 0.1f, 0.1f); //never see

			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;

				// Offsets the whole ring upward by the recorded jump height at this ring.
				extraVector.y = gNodes[ringIndex].jumpHeight;

				switch (gNodes[ringIndex].trickID)
				{
					case 1: // buttslam
						thisColor = Color.green;
					break;
					case 2: // backflip
						thisColor = Color.blue;
					break;
					case 3: // frontlip
						thisColor = Color.yellow;
					break;
					case 4: // bounce
						thisColor = Color.red;
					break;
					default: //none
						thisColor = dfault;
					break;
				}
				for (i=0; i<extrusionPoints.Length; i++)
				{
					Vector3 thisPoint=extrusionPoints[i];
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					thisPoint=rNode.rot*thisPoint;

					vertices[vertIndex] = thisPoint + ri0_pos + extraVector;
					colors[vertIndex] = thisColor;
					vertIndex++;
				}
			}
		}
			break;

		case COLORMODE.HIGHWAYSCALEDREMOVEROLL:
			for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
			{
				TrackServer.Node rNode = rings[ringIndex];
				Vector3 ri0_pos = rings[ringIndex].pos;

				if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
				thisColor = rNode.color;

				// rNode.rot is not used; the shape turns only about world up by rotVector.x
				// degrees.
				Quaternion rollRemoval = Quaternion.AngleAxis(rNode.rotVector.x, Vector3.up);
				for (i=0; i<extrusionPoints.Length; i++)
				{
					Vector3 thisPoint=extrusionPoints[i];
					if (ringScales!=null)
					{
						thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
						thisPoint+= postScalingOffset;
					}
					

					vertices[vertIndex] = rollRemoval * thisPoint + ri0_pos;
					colors[vertIndex] = thisColor * extrusionColorScalers[i];
					vertIndex++;
				}
			}
			break;

		case COLORMODE.CANJUMPBINARYNOTELITE:

		float scaleZ = 1.0f;
		float deltaY = 0.0f;
		
		for (ringIndex=ringStart; ringIndex<ringEnd; ringIndex+=ringSpacing)
		{
			scaleZ=1.0f;
			deltaY=0.0f;
			
			TrackServer.Node rNode = rings[ringIndex];
			Vector3 ri0_pos = rings[ringIndex].pos;

			if (useGuardrailHeights) ri0_pos.y = rNode.guardrailHeight;
			// Optimal-jump rings are 3 times wider in x, and their first two points rise by 25;
			// this happens before per-ring scaling.
			if (rings[ringIndex].isOptimalJump)
			{
				scaleZ=3.0f;
				deltaY=25.0f;
			}
			else
			{
				scaleZ=1.0f;
				deltaY=0.0f;
			}

			// The first two points take the node color, and the rest take half of aqua blended
			// toward deep blue by intensity.
			halfColor = 0.5f * Color.Lerp(aqua, deepBlue, rings[ringIndex].intensity);
			thisColor = rNode.color;

			i=0;
			for (; i<extrusionPoints.Length; i++)
			{
				Vector3 thisPoint=extrusionPoints[i];
				thisPoint.x*= scaleZ;

				if (i<2)
				{
					thisPoint.y += deltaY;
					colors[vertIndex] = thisColor*extrusionColorScalers[i];
				}
				else
				{
					colors[vertIndex] = halfColor*extrusionColorScalers[i];
				}

				if (ringScales!=null)
				{
					thisPoint=Vector3.Scale(thisPoint, ringScales[ringIndex]);
					thisPoint+= postScalingOffset;
				}

				thisPoint=rNode.rot*thisPoint;
				vertices[vertIndex] = thisPoint + ri0_pos;
				
				vertIndex++;
			}
		}
		break;
		default:
			break;

		}
		//wipe to last
		Vector3 lastVertOffset=(vertIndex==0)?Vector3.zero:vertices[vertIndex-1];
		for (;vertIndex<vertices.Length;vertIndex++)
		{
			vertices[vertIndex]=lastVertOffset;
		}
		// The collider is added once, the first time it is needed.
		if (useCollider && meshCollider == null)
		{
			meshCollider=gameObject.AddComponent<MeshCollider>();
		}
	}


}
