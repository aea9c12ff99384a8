/*
 * Builds one dynamic mesh of rails from the traffic chains near the playhead, extruding a
 * cross-section along the highway for each chain. At gameplay start it reads settings from
 * CharacterManager and fetches all traffic. If traffic is on, Build allocates fixed-size vertex,
 * colour, UV and index arrays, and LateUpdate then calls Rebuild every frame. Rebuild walks the
 * visible chains, pulls their positions toward the playhead, lets AddOne write rings of vertices
 * and quads, and pads the unused indices. Along the way it tells the surfer and puzzle whether the
 * player is grinding and fires throttled beat flashes for rails under the player.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class Chainspans : MonoBehaviour
{
	public bool useNormals=false;
	/// <summary>
	/// When true, a quad also joins the last cross-section point back to the first, giving a closed
	/// tube; when false that side is left open and fewer indices are reserved.
	/// </summary>
	public bool shouldCloseExtrusionLoop = true;
	/// <summary>
	/// Caps the total rings across all chains in one Rebuild; once the count reaches it, no further
	/// chains are added.
	/// </summary>
	public int maxRings = 1000;
	public float grindHeight=0.1f;
	public TrafficManager trafficManager;
	public Surfer surfer1;
	public BeatFlashes beatflashes;
	public Puzzle puzzle;
	
	/// <summary>
	/// Cross-section in the rail's local space; the lane offset is added and then the ring rotation
	/// applied. The default is a unit square centred on the axis, listed clockwise from top-left.
	/// </summary>
	public Vector3[] extrusionPoints = new Vector3[] {		new Vector3(-0.5f,0.5f,0),
															new Vector3(0.5f, 0.5f,0),
															new Vector3(0.5f, -0.5f,0),
															new Vector3(-0.5f, -0.5f,0)};

	private Mesh mesh;
	private Vector3[] vertices;
	private int[] triangles;
	private Color[] colors;
	private Vector2[] uvs;

	TrafficGenerator.Block[] allTraffic;
	int currentFirstUsedTraffic;   //the first Traffic block that is being used

	//pointers to the current position arrays
	int currentVertex;
	int currentIndex;
	/// <summary>
	/// Scratch position reused for every sampled ring instead of allocating one per ring.
	/// </summary>
	SongSync.HighwayPosition playhead;
	private TrackServer.Node ring;
	/// <summary>
	/// Running ring count for the current Rebuild; AddOne uses it to find where the current chain's
	/// vertices start.
	/// </summary>
	int ringsUsed;
	const float beatflashThreshold = 0.05f; // can't fire more often than this
	float beatflashCounter=0; // count up until you reach beatflashThreshold
	int numVertices;
	int maxIndices;
	float trafficCompression;
	bool shouldUpdate;
	bool isMono = true; //single color mode
	/// <summary>
	/// When set, Rebuild still updates grind state but neither uploads the mesh nor fires beat
	/// flashes.
	/// </summary>
	[HideInInspector]
	public bool hide;

	float waveCompression;
	
	/// <summary>
	/// Maps a powerup name to the block colour id used to draw its rail, filled lazily in Rebuild.
	/// </summary>
	private Dictionary<string, int> cachedPowerupBlockColorids;
	
	void Awake()
	{
		shouldUpdate = false;
		Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
		Messenger.AddListener("GameplayStart", OnGameplayStart);
	}
	
	void Start()
	{
		waveCompression = Game.Instance.GetWavingWaterCompression();
	}
	
	void OnDisable()
	{
		Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
	}

	void OnHighwayBuilt_LateOne(TrackServer.Node[] rings)
	{
	}

	void OnGameplayStart()
	{
		// Read once per ride; later changes in CharacterManager take effect at the next
		// GameplayStart.
		trafficCompression = CharacterManager.Instance.trafficCompression;

		playhead = new SongSync.HighwayPosition();
		// Chains are walked by index from currentFirstUsedTraffic, so that cursor resets along
		// with each new traffic list.
		allTraffic = trafficManager.GetAllTraffic();
		currentFirstUsedTraffic = 0;

		// With traffic off, Build is skipped and LateUpdate never rebuilds during this ride.
		if (CharacterManager.Instance.useTraffic)
		{
			Build();
			shouldUpdate = true;
		}
		else
		{
			shouldUpdate = false;
		}

		// Fewer than two colours selects mono mode, where AddOne takes colour from the track
		// instead of from the block type.
		isMono = CharacterManager.Instance.colorCount < 2;
	}

	void Build()
	{
		if (mesh != null)
			Destroy(mesh);
		mesh = new Mesh();

		//each Y ring has ringres points, so the count will be ringres * numrings
		numVertices = extrusionPoints.Length * maxRings;   //maxValue* 4 vertices each

		int intmaxRings = maxRings - 1; // how many ring sections we have
		int internalpolysperring = extrusionPoints.Length;  // how many quads we have between the rings,
		// unless we don't close the list, in which case do one less

		int extrusionSegs = 0;
		if (shouldCloseExtrusionLoop)
			extrusionSegs = 0;
		else
			extrusionSegs = 1; // we won't build the last one

		// Quads per gap between rings times the number of gaps: closed with four points gives 999
		// × 4 = 3996, open gives 999 × 3 = 2997. Each quad is two triangles, so six indices.
		int numSegs = (intmaxRings * (internalpolysperring - extrusionSegs));

		maxIndices = numSegs * 6;  //4 verts every segment


		vertices = new Vector3[numVertices];
		colors = new Color[numVertices];   //at each ring have ring res points

		// Vertices that are never written stay at the origin in magenta.
		for (int n = 0; n < numVertices; n++)
		{
			vertices[n] = new Vector3(0, 0, 0);
			colors[n] = new Color(1, 0, 1, 1);
		}

		triangles = new int[maxIndices];  //do 6 per segment, where segments are rings*res

		// The mesh is assigned once here; Rebuild later overwrites its arrays in place.
		GetComponent<MeshFilter>().mesh = mesh;

		uvs = new Vector2[numVertices];

		for (int n = 0; n < numVertices; n++)
		{
			uvs[n] = new Vector3(0.0f, 0.0f);
		}

		Rebuild();

	}
	
	void LateUpdate()
	{
		// Rebuilds every frame because the rails are placed relative to the moving playhead.
		if(shouldUpdate)
			Rebuild();
	}

	void FillExtraIndices()
	{
		// Every leftover index points at the last vertex, so the spare triangles have all three
		// corners on one point and cover no area, while the index array keeps its fixed length.
		int lastindex = numVertices - 1;
		for(; currentIndex < maxIndices; )
		{
			triangles[currentIndex++] = lastindex;
		}
	}

	/// <summary>
	/// Samples sectionCount rings evenly along the highway from startRingPos and writes one vertex
	/// per cross-section point per ring at currentVertex. It then appends the quads between
	/// consecutive rings at currentIndex. The caller must add sectionCount to ringsUsed first,
	/// because the index pass finds this chain's first vertex from it.
	/// </summary>
	void AddOne(float startRingPos, int sectionCount, float sectionSpan, Vector3 offset, int blockType)
	{
		// u alternates 0,1 across the points of a ring, starting at 0, and v alternates 0,1 from
		// ring to ring, so the texture repeats every two points and every two rings.
		var v = 0.0f;   //uv counter, spin it every time we go
		var u = 1.0f;   //uv counter, spin it every time we go

		Vector3 tempB = new Vector3();  //start point
		Vector3 tempC = new Vector3();

		for (int i=0; i < sectionCount; i++)
		{
			float ringPos = startRingPos + i * sectionSpan;
			playhead.InitUnsafe(ringPos);
			
			ring = Highway.Instance.GetInterpolatedNode(playhead);

			// In mono mode with the override active, the track-colour block type takes the
			// override colour, the inverted type takes its inverse, and others follow the ring
			// colour. In colour mode the block id picks the colour.
			Color useColor;
			if (isMono)
			{
				if (TrafficManager.useTrackColorOverride)
				{
					bool bIsTrackColorBlock = blockType == CharacterManager.Instance.trackColorBlockType;
					bool bIsTrackInvertBlock = blockType == CharacterManager.Instance.trackColorInverted_BlockType;

					if (bIsTrackColorBlock)
						useColor = TrafficManager.trackColorOverride;
					else if (bIsTrackInvertBlock)
						useColor = TrafficManager.trackColorOverrideInverse;
					else
						useColor = ring.color;
				}
				else
				{
					useColor = ring.color;
				}
			}
			else
			{
				useColor = GlobalColors.GetBlockColorFromColorID(blockType);
			}

			tempB.x = ring.pos.x;
			tempB.y = ring.pos.y;
			// On water the ring height is replaced by the wave height at this position, so rails
			// follow the surface.
			if (Game.Instance.useWater)
			{
				tempB.y = Highway.Instance.GetWavingWaterHeight(playhead.ringPos, waveCompression);
			}
			tempB.z = ring.pos.z;

			for (int j = 0; j < extrusionPoints.Length; j++)
			{
				if (u > 0.5f)
					u = 0;
				else
					u = 1;

				uvs[currentVertex].x = u;
				uvs[currentVertex].y = v;

				colors[currentVertex] = useColor;

				tempC = extrusionPoints[j];
				// The first ring's top two points are dropped to y 0, so with the default square
				// each chain starts as a ramp rising from the track.
				if (i == 0)
				{
					if (j == 0 || j == 1)
					{
						tempC.y = 0;
					}
				}

				tempC += offset; // move it to the right lane

				vertices[currentVertex] = tempB + ring.rot * tempC; //figure out the extrusion point to here, fixed roll for now
				currentVertex++;

			}

			if (v > 0.5f)
				v = 0;
			else
				v = 1;
		}

		// For res 4, oneLong is 7, the last point of the next ring, and juego is 5, the point
		// after j on the next ring.
		int res = extrusionPoints.Length;
		int resMinusOne = res - 1;
		int oneLong = res + res - 1;
		int juego = res + 1;

		//recalculate the last two ends we output during that so we can "close the loop"
		for (int i = 0; i < sectionCount - 1; i++) // this is a ring, so we repeat on the last one
		{
			// if we did 3 rings, we look at 0,1,2
			// if the res is 8, it's index is 16. so with 3 rings we're looking at 16,17,18
			int currentLoopStart = res * (i + ringsUsed - sectionCount);

			// ringsUsed already counts this chain, so subtracting sectionCount gives its first
			// ring. For example, after chains of 6 and 5 rings, ring i of the second chain starts
			// at vertex 4 × (i + 6).
			for (int j = 0; j < resMinusOne; j++) // goes 0..7  = 8 total sections
			{
				// Each step writes the quad between points j and j+1 of this ring and the next as
				// the triangles (j, j+res, j+res+1) and (j, j+res+1, j+1).
				triangles[currentIndex++] = j + currentLoopStart; //0,1,2,3,4,5,6,7
				triangles[currentIndex++] = j + currentLoopStart + res; //8,9,10,11,12,13,14,15
				triangles[currentIndex++] = j + currentLoopStart + juego;
				triangles[currentIndex++] = j + currentLoopStart;
				triangles[currentIndex++] = j + currentLoopStart + juego;
				triangles[currentIndex++] = j + currentLoopStart + 1;
			}
			

			// The closing quad joins the last point to the first on both rings, with the same
			// winding as the quads above.
			if (shouldCloseExtrusionLoop)
			{
				triangles[currentIndex++] = currentLoopStart + resMinusOne;  //last point is at position7
				triangles[currentIndex++] = currentLoopStart + oneLong;         //15
				triangles[currentIndex++] = currentLoopStart + res;        //first point is at position 8
				triangles[currentIndex++] = currentLoopStart + resMinusOne;  //7
				triangles[currentIndex++] = currentLoopStart + res;        //8
				triangles[currentIndex++] = currentLoopStart;        //0
			}
		}
		
	}

	void Rebuild()
	{
		// Grind state is cleared first and set again only if a rail under the player is found
		// below, so leaving a rail takes effect the same frame.
		surfer1.SetGrindHeight(0);
		puzzle.SetIsOnRail(false);
		
		currentVertex = 0;
		currentIndex = 0;
		float ringPos = SongSync.Playhead.ringPos;
		// Chains whose end is more than 5 rings behind the playhead are skipped.
		float visibleTraffic = ringPos - 5;

		bool fireBeatFlash = false;
		// deltaTime accumulates until it reaches 0.05 s; then only that frame may flash and the
		// count restarts at 0, so at 60 fps flashes come about every third frame.
		beatflashCounter += Time.deltaTime;
		if (beatflashCounter >= beatflashThreshold)
		{
			beatflashCounter = 0;
			fireBeatFlash = true;
		}

		bool foundFirstUsed = false;
		ringsUsed = 0; // need to count them as we go


		// Only x is replaced, per chain, by the chain's strafe; y and z stay 0.
		Vector3 offset = new Vector3(7f, 0.0f, 0.0f);

		for (int i = currentFirstUsedTraffic; i < allTraffic.Length; i++)
		{
			// Chains spanning 2 rings or less in raw positions are never drawn.
			if((allTraffic[i].chainEnd >= visibleTraffic) && ((allTraffic[i].chainEnd - allTraffic[i].chainStart) > 2) )
			{
				// The cursor only moves forward, so chains before it are not examined again during
				// this ride.
				if (!foundFirstUsed)
				{
					currentFirstUsedTraffic = i; // its more efficient to go in segments
					foundFirstUsed = true;
				}

				// Positions are pulled toward the playhead by the compression fraction: with 0.65
				// and playhead 10, a chain from 20 to 30 is drawn from 13.5 to 17.
				float chainStartRingPos = allTraffic[i].chainStart;
				chainStartRingPos -= trafficCompression * (chainStartRingPos - ringPos);
				float chainEndRingPos = allTraffic[i].chainEnd;
				chainEndRingPos -= trafficCompression * (chainEndRingPos - ringPos);

				// Whole-ring span plus two: for 13.5 to 17 this is 17 - 13 + 2 = 6 rings, spaced
				// (17 - 13.5) / 6 ≈ 0.58 apart.
				int numberOfSections = (int)chainEndRingPos - (int)chainStartRingPos + 2;

				ringsUsed += numberOfSections; // keep track of this as we go
				// The check comes after adding, so the chain that would reach the limit is dropped
				// whole, along with all later ones.
				if (ringsUsed >= maxRings)
				{
					break;   //we're out of points, can't extrude any more of the highway path
				}

				offset.x = allTraffic[i].strafe;

				// The player grinds when not jumping, the compressed chain covers the playhead,
				// and the surfer's strafe is within 0.25 of the rail's.
				if (!surfer1.isJumping && chainStartRingPos <= ringPos && chainEndRingPos >= ringPos)
				{
					if (surfer1.strafe < offset.x + 0.25f && surfer1.strafe > offset.x - 0.25f)
					{
						surfer1.SetGrindHeight(grindHeight);
						puzzle.SetIsOnRail(true);
					}
				}

				// Ids of 100 and up are powerups. Their colour id comes from the powerup
				// definition when it sets useColorid; otherwise the raw id is kept. Either way the
				// result is cached by name, so GetPowerup runs once per powerup name.
				int useColorBlockId = allTraffic[i].iType;

				//this is in case we have a powerup that is colour based. We need to cache this so that we don't keep calling GetPowerup on it
				if (allTraffic[i].iType >= 100)
				{
					if(cachedPowerupBlockColorids == null)
						cachedPowerupBlockColorids = new Dictionary<string, int>();

					//use the cache if it exists
					if(cachedPowerupBlockColorids.ContainsKey(allTraffic[i].powerupName))
					{
						useColorBlockId = cachedPowerupBlockColorids[allTraffic[i].powerupName];
					}
					else
					{
						//get it the first time, then add it to the cache
						TrafficManager.Powerup? powerup = trafficManager.GetPowerup(allTraffic[i].powerupName);
						if (powerup.HasValue)
						{
							if (powerup.Value.useColorid)
							{
								cachedPowerupBlockColorids[allTraffic[i].powerupName] = powerup.Value.colorid;
								useColorBlockId = powerup.Value.colorid;
							}
						}

						// Also caches names whose powerup is missing or not colour-based, so the
						// lookup is not repeated each frame.
						if(!cachedPowerupBlockColorids.ContainsKey(allTraffic[i].powerupName))
						{
							//if we got here, then add a 0 color powerup to sweep the assert under the rug
							cachedPowerupBlockColorids[allTraffic[i].powerupName] = useColorBlockId;
						}
					}
				}

				// Each section is the compressed chain length divided by the ring count.
				AddOne(chainStartRingPos, numberOfSections, (chainEndRingPos - chainStartRingPos) / numberOfSections, offset, useColorBlockId);

				if (!hide)
				{
					// Flashes only for rails covering the playhead, in the rail's lane. Override
					// block types flash in the override colours and skip the block-id colour.
					if (fireBeatFlash && chainStartRingPos <= ringPos && chainEndRingPos >= ringPos)
					{
						int iType = allTraffic[i].iType;

						if (TrafficManager.useTrackColorOverride)
						{
							bool bIsTrackColorBlock = iType == CharacterManager.Instance.trackColorBlockType;
							bool bIsTrackInvertBlock = iType == CharacterManager.Instance.trackColorInverted_BlockType;

							if (bIsTrackColorBlock || bIsTrackInvertBlock)
							{
								if (bIsTrackColorBlock)
									beatflashes.FireSmallFlash(offset.x, TrafficManager.trackColorOverride);
								else
									beatflashes.FireSmallFlash(offset.x, TrafficManager.trackColorOverrideInverse);

								continue;
							}
						}

						beatflashes.FireSmallFlash(offset.x, GlobalColors.GetBlockColorFromColorID(allTraffic[i].iType));
					}
				}

			}   //only render chains that are visible

		}

		FillExtraIndices();  // make all extra indices point to the last good vertice being used

		if (!hide)
		{
			mesh.vertices = vertices;
			mesh.colors = colors;
			mesh.triangles = triangles;
			mesh.uv = uvs;
			// Normals are recomputed only on request. Bounds are recomputed every time because the
			// rails move with the playhead, and a stale box could cull the mesh.
			if (useNormals)
			{
				mesh.RecalculateNormals();
			}
			mesh.RecalculateBounds();
		}
	}

}
