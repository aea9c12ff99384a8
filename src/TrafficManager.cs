/*
 * Turns a generated list of track blocks into a moving, drawable, collidable set of blocks along
 * the highway. When "TrafficBuilt" arrives, OnTrafficBuilt stores the list in allTraffic and may
 * rewrite it: it can randomise strafes, remove blocks near optimal jumps or insert trails toward
 * them. It then fills a fixed pool, activeTraffic, in order through Respawn, which advances the
 * nextTrafficID cursor. Each Update places every pool slot relative to the playhead and tests it
 * once for collision as it reaches the playhead, broadcasting collected or missed messages. It
 * draws the block with Graphics.DrawMesh and refills the slot once the block is collected or left
 * behind. OnTrafficBuilt must run before Update is enabled by OnGameplayStart, because Update
 * reads materialProperties and activeTraffic.
 */
using UnityEngine;
using System.Collections.Generic;


public class TrafficManager : MonoBehaviour
{	//pickups and colored blocks
	/// <summary>
	/// Size of the active pool. OnTrafficBuilt can only raise it, to 350 with caterpillars or to
	/// the count a mod requests.
	/// </summary>
	public int numBlocks = 30;
	public Surfer player;

	public bool useLanePositions = true;

	public Loader.MeshPointer mesh;
	public Material material;
	public Loader.MeshPointer meshSpike;
	public Material materialSpike;
	public PuzzleTransitionBlocks transitionBlocks;

	/// <summary>
	/// Half-width of the strafe hit window. Update uses the puzzle width when not tricky; in tricky
	/// mode it uses the grey width for types up to 5 and the color width otherwise.
	/// </summary>
	public float validCollisionOffsetPuzzle = 0.55f;
	public float validCollisionOffsetMonoColor = 0.55f;
	public float validCollisionOffsetMonoGrey = 0.1f;

	public Thruster thruster;
	public Material thrusterMaterial;
	public Vector3 thrusterOffset;
	public float heightOffset;
	/// <summary>
	/// Blocks whose displayed ring is within this many rings ahead of the playhead are drawn on
	/// renderLayerClose instead of renderLayer.
	/// </summary>
	public float ringDistForCloseRenderLayer = 11f;

	public Rail_WavingWater railWaterSurface;

	public int renderLayer;
	public int renderLayerClose;
	[HideInInspector]
	public TrafficManager.ActiveBlock[] activeTraffic;
	/// <summary>
	/// Full block list after the edits in OnTrafficBuilt; trafficID values index into it. The range
	/// searches there treat it as sorted by impactNode.
	/// </summary>
	TrafficGenerator.Block[] allTraffic;

	public RailJump railJump;

	public float airRoadDelayForFirstImpact = 0.5f;

	/// <summary>
	/// Scratch highway position reused for every block in Update; it is created in OnGameplayStart.
	/// </summary>
	private SongSync.HighwayPosition mPlayHead;
	/// <summary>
	/// Index of the next allTraffic entry that Respawn will hand out; once it passes the end,
	/// refilled slots become invisible.
	/// </summary>
	private int nextTrafficID;

	[HideInInspector]
	public MaterialPropertyBlock[] materialProperties;
	int emissionID;

	bool shouldUpdate = true;
	bool usePuzzle = true;
	/// <summary>
	/// True in Endless or Visualizer mode, except in the Elite league outside Visualizer; selects
	/// the full rendering path and the per-type collision widths.
	/// </summary>
	bool bTricky = false;

	/// <summary>
	/// Inclusive ring range in which Respawn turns grey blocks into the track color type; both
	/// bounds stay 0 until TurnGreysToColors is called.
	/// </summary>
	int noGreyZoneStart;
	int noGreyZoneEnd;

	public Vector3 colorBlockScale;

	public Mesh casualSpikeMesh;
	public Material casualSpikeMaterial;

	public bool allowWaterFloating = true;

	/// <summary>
	/// Static, so the override is shared by all instances; SetTrackColorOverride sets it and Awake
	/// clears it.
	/// </summary>
	public static bool useTrackColorOverride = false;
	public static Color trackColorOverride;
	public static Color trackColorOverrideInverse;
	/// <summary>
	/// Per-run factor that pulls a block's displayed position toward the playhead; see the ring
	/// calculation in Update.
	/// </summary>
	private float trafficCompression;
	[HideInInspector]
	public bool ignoreCollisions = false;

	bool isCasual = false;

	[HideInInspector]
	public bool hideBlocks = false;

	public Flyups flyups;

	public Puzzle puzzle;

	[HideInInspector]
	public Dictionary<string, Powerup> powerups;

	public bool reflectSpikes = false;
	public bool reflectBlocks = false;
	public Material[] powerupMaterials;
	public string[] powerupNames;
	public bool[] powerupUseColorid;
	public TrafficBlockPrefab colorBlockPrefab;
	public TrafficBlockPrefab spikeBlockPrefab;

	public MeshRenderer colorBlockPrefabRenderer;
	//mods
	public Mesh defaultColorMesh;
	public Mesh defaultSpikeMesh;

	/// <summary>
	/// Clears the static override left by any earlier instance and keeps Update idle until
	/// OnGameplayStart decides whether traffic runs.
	/// </summary>
	void Awake() 	{
		TrafficManager.useTrackColorOverride = false;
		shouldUpdate = false;
	}

	void OnEnable()
	{
		// Each subscription here is removed in OnDisable with the same name and handler. Delegates
		// to the same target and method compare equal, so the new Callback instances there still
		// match.
		Messenger.AddListener("GameplayStart", new Callback(OnGameplayStart));
		Messenger.AddListener("GameplayEnd", new Callback(OnGameplayEnd));
		Messenger<TrafficGenerator.SpecialBlockType>.AddListener("LaunchPowerup", OnLaunchPowerup);
		Messenger<TrafficGenerator.Block[]>.AddListener("TrafficBuilt", OnTrafficBuilt);
		Messenger<Shader>.AddListener("UpdateTrafficShader", OnUpdateTrafficShader);
		Messenger<int[]>.AddListener("HideBlocks", OnHideBlocks);
		Messenger<List<BlockModifier>>.AddListener("ChangeBlocks", OnChangeBlocks);

	}

	void Start()
	{
	}

	void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart", new Callback(OnGameplayStart));
		Messenger.RemoveListener("GameplayEnd", new Callback(OnGameplayEnd));
		Messenger<TrafficGenerator.SpecialBlockType>.RemoveListener("LaunchPowerup", OnLaunchPowerup);
		Messenger<TrafficGenerator.Block[]>.RemoveListener("TrafficBuilt", OnTrafficBuilt);
		Messenger<Shader>.RemoveListener("UpdateTrafficShader", OnUpdateTrafficShader);
		Messenger<int[]>.RemoveListener("HideBlocks", OnHideBlocks);
		Messenger<List<BlockModifier>>.RemoveListener("ChangeBlocks", OnChangeBlocks);
	}
	/// <summary>
	/// The inverse is computed per channel, and the three-argument Color constructor leaves alpha
	/// at 1. For example, (0.2, 0.6, 1) gives (0.8, 0.4, 0).
	/// </summary>
	public void SetTrackColorOverride(Color c) {
		useTrackColorOverride = true;
		trackColorOverride = c;
		trackColorOverrideInverse = new Color(1-c.r, 1-c.g, 1-c.b);
	}
	void OnUpdateTrafficShader(Shader shader)
	{
		material.shader = shader;
	}
	/// <summary>
	/// Merges newUps into the dictionary, with incoming keys overwriting existing ones. It then
	/// rebuilds the three parallel arrays in dictionary enumeration order, so index i in each array
	/// refers to the same powerup.
	/// </summary>
	public void UpdatePowerups(Dictionary<string, Powerup> newUps)
	{
		if (powerups == null)
		{
			powerups = new Dictionary<string, Powerup>();
		}
		foreach (var kvp in newUps)
		{
			powerups[kvp.Key] = kvp.Value;
		}
		powerupNames = new string[powerups.Count];
		powerupMaterials = new Material[powerups.Count];
		powerupUseColorid = new bool[powerups.Count];
		int i = 0;
		foreach (var kvp in powerups)
		{
			powerupNames[i] = kvp.Key;
			powerupMaterials[i] = kvp.Value.material;
			powerupUseColorid[i] = kvp.Value.useColorid;
			i++;
		}
	}

	/// <summary>
	/// A prefab's first renderer takes precedence over the plain material field.
	/// </summary>
	public Material GetBlockMaterial()
	{
		if (colorBlockPrefab != null && colorBlockPrefab.meshRenderers != null)
		{
			return colorBlockPrefab.meshRenderers[0].sharedMaterial;
		}
		return material;
	}
	public Material GetSpikeMaterial()
	{
		if (spikeBlockPrefab != null && spikeBlockPrefab.meshRenderers != null)
		{
			return spikeBlockPrefab.meshRenderers[0].sharedMaterial;
		}
		return materialSpike;
	}
	/// <summary>
	/// Precedence is the prefab's first mesh filter, then the loaded mesh pointer, then the
	/// built-in default mesh.
	/// </summary>
	public Mesh GetBlockMesh()
	{
		if (colorBlockPrefab != null && colorBlockPrefab.meshFilters != null)
		{
			return colorBlockPrefab.meshFilters[0].sharedMesh;
		}
		else if (mesh != null && mesh.mesh != null) {
			return mesh.mesh;
		}
		return defaultColorMesh;
	}
	public Mesh GetSpikeMesh()
	{
		if (spikeBlockPrefab != null && spikeBlockPrefab.meshFilters != null)
		{
			return spikeBlockPrefab.meshFilters[0].sharedMesh;
		}
		else if (meshSpike != null && meshSpike.mesh != null)
		{
			return meshSpike.mesh;
		}
		return defaultSpikeMesh;
	}
	/// <summary>
	/// Returns null for unknown names. UpdatePowerups must have run first, because powerups stays
	/// null until then.
	/// </summary>
	public Powerup? GetPowerup(string powerupName)
	{
		if (powerups.ContainsKey(powerupName))
		{
			return powerups[powerupName];
		}
		return null;
	}

	/// <summary>
	/// Reads the per-run settings. Without traffic, blocks are hidden, collisions are ignored and
	/// Update stays off. Visualizer mode ignores collisions but still updates and draws.
	/// </summary>
	void OnGameplayStart()
	{
		if (CharacterManager.Instance.useTraffic == false)
		{
			hideBlocks = true;
		}
		if (CharacterManager.Instance.useTraffic == false || Game.Instance.mode == Game.Modes.Visualizer)
		{
			ignoreCollisions = true;
		}
		trafficCompression = CharacterManager.Instance.trafficCompression;
		mPlayHead = new SongSync.HighwayPosition();

		bTricky = (Game.Instance.mode == Game.Modes.Endless || Game.Instance.mode == Game.Modes.Visualizer);
		if (Game.Instance.GetLeague() == Game.Leagues.Elite && Game.Instance.mode != Game.Modes.Visualizer)
		{
			bTricky = false;
		}
		isCasual = (Game.Instance.GetLeague() == Game.Leagues.Casual);
		usePuzzle = CharacterManager.Instance.usePuzzleGrid;
		if (CharacterManager.Instance.useTraffic)
		{
			shouldUpdate = true;
		}
		else
		{
			shouldUpdate = false;
		}
	}

	void OnGameplayEnd()
	{
		shouldUpdate = false;
	}

	public ActiveBlock[] GetActiveTraffic()
	{
		return activeTraffic;
	}

	/// <summary>
	/// Hides only blocks that currently occupy a pool slot; Respawn sets bVisible back to true, so
	/// IDs not yet spawned are not remembered. The broadcasts fire once and carry the type and
	/// strafe of the last match found.
	/// </summary>
	public void OnHideBlocks(int[] trafficIDsToHide)
	{
		int firstType = -1;
		float firstStrafe = 0f;
		foreach (var id in trafficIDsToHide)
		{
			for (int i = 0; i < activeTraffic.Length; i++)
			{
				if (activeTraffic[i].trafficID == id)
				{
					firstType = activeTraffic[i].type;
					firstStrafe = activeTraffic[i].strafe;
					activeTraffic[i].bVisible = false;
				}
			}
		}
		if (firstType >= 0)
		{
			Messenger<int, float>.Broadcast("TrafficHiddenFromModScript", firstType, firstStrafe, MessengerMode.DONT_REQUIRE_LISTENER);
			Messenger<int, float, float>.Broadcast("AutoFlashAirDebris", firstType, 5f, 0.15f, MessengerMode.DONT_REQUIRE_LISTENER);
		}
	}

	/// <summary>
	/// Each change edits allTraffic at its index and mirrors the result into any pool slot whose
	/// trafficID equals that index. Null fields keep the stored values. Setting a powerup name
	/// raises a type below 100 to 100, the threshold Update uses for powerup rendering: type 3
	/// becomes 100, while 104 stays 104.
	/// </summary>
	public void OnChangeBlocks(List<BlockModifier> changes)
	{
		for (int i = 0; i < changes.Count; i++)
		{
			var blockIndex = changes[i].index;
			int t = allTraffic[blockIndex].iType;
			string p = allTraffic[blockIndex].powerupName;

			if (changes[i].type != null)
			{
				t = (int)changes[i].type;
			}
			if (changes[i].powerupName != null)
			{
				p = changes[i].powerupName;
				if (p != null && t < 100)
				{
					t = 100;
				}
			}
			// The offset's x becomes the slot's strafe when the change is mirrored below,
			// replacing the generated strafe.
			if (changes[i].vOffset != null)
			{
				allTraffic[blockIndex].offsetVector = (Vector3)changes[i].vOffset;
				allTraffic[blockIndex].useOffsetVector = true;
			}
			allTraffic[blockIndex].iType = t;
			allTraffic[blockIndex].powerupName = p;

			//update the currently active item in allTraffic as well
			for (int a = 0; a < activeTraffic.Length; a++)
			{
				if (activeTraffic[a].trafficID == blockIndex)
				{
					activeTraffic[a].type = allTraffic[blockIndex].iType;
					activeTraffic[a].powerupName = allTraffic[blockIndex].powerupName;
					if (allTraffic[blockIndex].useOffsetVector)
					{
						activeTraffic[a].useOffset = true;
						activeTraffic[a].strafe = allTraffic[blockIndex].offsetVector.x;
						activeTraffic[a].v3offset = allTraffic[blockIndex].offsetVector;
					}
					else
					{
						activeTraffic[a].useOffset = false;
						activeTraffic[a].strafe = allTraffic[blockIndex].strafe;
						activeTraffic[a].v3offset = new Vector3(allTraffic[blockIndex].strafe, 0f, 0f);
					}
				}
			}

		}	
	}

	/// <summary>
	/// Finalises the block list, builds the pool and the color property blocks, and hands the same
	/// visuals to transitionBlocks.
	/// </summary>
	void OnTrafficBuilt(TrafficGenerator.Block[] blocks)
	{
		if (CharacterManager.Instance.caterpillars == true)
		{
			numBlocks = Mathf.Max(numBlocks, 350);
		}
		numBlocks = Mathf.Max(SkinManager.numVisibleBlocksRequestedByMod, numBlocks);
		TrackServer.Node[] nodes = Highway.Instance.rings;
		allTraffic = blocks;
		int simpleType = 0;
		float prevStrafe = 0;
		float prevSeconds = 0;
		{
			for (int i = 0; i < allTraffic.Length; i++)
			{
				simpleType = allTraffic[i].iType;
				// Free-strafe mode picks a random strafe in [-3, 3], limited to 10 units of change
				// per second since the previous block. For example, with a previous strafe of 1, a
				// candidate of -2.5 and 0.2 s between blocks, the limit is 2, so the strafe
				// becomes 1 - 2 = -1.
				if (!CharacterManager.Instance.blocksInLanes)
				{
					float possibleStrafe = UnityEngine.Random.Range(-1f, 1f) * 3f;
					float seconds = nodes[allTraffic[i].impactNode].seconds;
					float secondsDiff = (seconds - prevSeconds) * 10;//*10 because strafe diff will be -3, 3 
					if (Mathf.Abs(possibleStrafe - prevStrafe) > secondsDiff)
					{
						possibleStrafe = (possibleStrafe > prevStrafe) ? prevStrafe + secondsDiff : prevStrafe - secondsDiff;
					}
					allTraffic[i].strafe = possibleStrafe;
					prevSeconds = seconds;
					prevStrafe = possibleStrafe;
				}
				// Blocks on nodes that have a jump height are centred, and their chain is
				// collapsed onto the impact node.
				if (CharacterManager.Instance.useAirBlocks && nodes[allTraffic[i].impactNode].veryBestJumps_JumpHeight > 0f)
				{
					allTraffic[i].chainEnd = allTraffic[i].impactNode;
					allTraffic[i].chainStart = allTraffic[i].impactNode;
					allTraffic[i].strafe = 0f;
				}
			}

		}
		// For each optimal jump at node n, removes the blocks whose impactNode lies in [n - k,
		// landing ring + 15), where k is the setting and the end is clamped to the last node. For
		// example, with k = 10, n = 200 and landing ring 230, blocks impacting 190 through 244 are
		// removed.
		if (CharacterManager.Instance.removeBlocksNearOptimalJumps > 0)
		{
			List<TrafficGenerator.Block> removed = new List<TrafficGenerator.Block>(allTraffic);
			for (int n=0;n<nodes.Length; n++)
			{
				if (nodes[n].isOptimalJump)
				{
					int removeStart = n - CharacterManager.Instance.removeBlocksNearOptimalJumps;
					int removeEnd = Highway.Instance.GetRingFromElapsedTime(nodes[n].seconds + nodes[n].jumpSeconds);
					removeEnd = Mathf.Min(nodes.Length - 1, removeEnd + 15);

					int indexStart = -1;
					int indexEnd = -1;
					for (int r=0;r<removed.Count; r++)
					{
						if (indexStart < 0)
						{
							if (removed[r].impactNode >= removeStart)
							{
								indexStart = r;
							}
						}
						if (indexEnd < 0)
						{
							if (removed[r].impactNode >= removeEnd)
							{
								indexEnd = r;
								break;
							}
						}							

					}
					// When no block reaches the end ring, the removal runs to the end of the list;
					// when no block reaches the start ring, nothing is removed.
					if (indexEnd < 0)
					{
						indexEnd = removed.Count;
					}
					if (indexStart >= 0)
					{
						removed.RemoveRange(indexStart, indexEnd - indexStart);
					}

				}
			}
			allTraffic = removed.ToArray();
		}

		// For each optimal jump at node n, builds a trail on every node divisible by 3, from n -
		// 40 (at least 0) up to but not including n + 5 (clamped). simpleType holds the type of
		// the last block from the first loop, or 0 if the list was empty.
		if (CharacterManager.Instance.useBlockTrailToOptimalJumps)
		{
			List<TrafficGenerator.Block> list = new List<TrafficGenerator.Block>(allTraffic);
			int trailStart = 40;
			int trailEnd = 5;
			for (int n=0;n<nodes.Length; n++)
			{
				if (nodes[n].isOptimalJump)
				{
					int tstart = Mathf.Max(0, n - trailStart);
					int tend = Mathf.Min(nodes.Length - 1, n + trailEnd);

					List<TrafficGenerator.Block> trail = new List<TrafficGenerator.Block>();
					int counter = 0;
					for (int t=tstart;t<tend; t++)
					{
						if (t % 3 == 0)
						{
							TrafficGenerator.Block block = new TrafficGenerator.Block();
							block.impactNode = t;
							block.chainEnd = t;
							block.chainStart = t;
							block.iType = simpleType;
							block.iLane = UnityEngine.Random.Range(-1, 2);
							// counter advances on every node, not only on placed ones, so strafe
							// climbs 1.2 per placed block. With n = 100, the trail starts at node
							// 60 with strafe -8, and node 102 gives -8 + 16.8 = 8.8, which is
							// capped to 8.5.
							block.strafe = -8 + (float)counter * 0.4f;
							if (block.strafe > 8.5)
							{
								block.strafe = 8.5f;
							}
							trail.Add(block);
						}
						counter++;
					}

					//overwrite this area
					for (int i=0;i<list.Count; i++)
					{
						if (list[i].impactNode > tstart)
						{
							int removeEnd = i;
							while (removeEnd < list.Count && list[removeEnd].impactNode <= tend + 2)
							{
								removeEnd++;
							}
							list.RemoveRange(i, removeEnd - i);
							list.InsertRange(i, trail);
							break;
						}
					}
					// Blocks in the 100 nodes after the jump slide back from strafe 8 toward 0 at
					// 0.08 per node; for example, n + 50 gives 4. The loop stops at the first
					// block past that window, which relies on the sorted order.
					int slopeInto = 100;
					int slopeOutOf = n + slopeInto;
					for (int i=0;i<list.Count && list[i].impactNode <= slopeOutOf; i++)
					{
						if (list[i].impactNode > n && list[i].impactNode <= slopeOutOf)
						{
							TrafficGenerator.Block block = list[i];
							block.strafe = 8 - ((list[i].impactNode - n) * (8f/slopeInto));

							list[i] = block;
						}
					}
				}
			}
			allTraffic = list.ToArray();
		}

		// Respawn starts from the current slot value, so the new array's default structs are the
		// starting state. If allTraffic holds fewer entries than numBlocks, the extra slots come
		// back invisible and already collision-tested.
		activeTraffic = new ActiveBlock[numBlocks];
		nextTrafficID = 0;
		for (int i = 0; i < numBlocks; i++)
		{
			activeTraffic[i] = Respawn(i);
		}

		//assign the material properties
		int maxType = Mathf.Max(Mathf.Max(Mathf.Max(CharacterManager.Instance.colorCount, CharacterManager.Instance.trackColorBlockType), CharacterManager.Instance.trackColorInverted_BlockType), CharacterManager.Instance.greyBlockType);
		materialProperties = new MaterialPropertyBlock[maxType + 1];
		emissionID = Shader.PropertyToID("_Color");
		for (int i = 0; i < materialProperties.Length; i++)
		{
			materialProperties[i] = new MaterialPropertyBlock();
			materialProperties[i].SetColor(emissionID, GlobalColors.GetBlockColorFromColorID(i));
		}
		if (transitionBlocks != null)
		{
			transitionBlocks.SetMesh(mesh);
			transitionBlocks.SetMaterial(material);
			transitionBlocks.SetMaterialPropertyBlockArray(materialProperties);
			transitionBlocks.SetSpikeMaterial(materialSpike);
			transitionBlocks.SetSpikeMesh(meshSpike);
		}
	}

	/// <summary>
	/// Records the inclusive zone so that later respawns turn greys into the track color type.
	/// Greys already in the pool within the zone instead get a random non-stone color.
	/// </summary>
	public void TurnGreysToColors(int ringStart, int ringEnd)
	{
		noGreyZoneStart = ringStart;
		noGreyZoneEnd = ringEnd;
		for (int i = 0; i < activeTraffic.Length; i++)
		{
			if (activeTraffic[i].impactRing >= ringStart && activeTraffic[i].impactRing <= ringEnd)
			{
				if (activeTraffic[i].type == CharacterManager.Instance.greyBlockType)
				{
					activeTraffic[i].type = TrafficGenerator.GetRandomNonStoneColor(bTricky);
				}
			}
		}
	}
	/// <summary>
	/// Returns a modified copy of slot blockID loaded from allTraffic[nextTrafficID]; the caller
	/// must store it back. Fields not set here, such as pos, rot and ringPos, keep the previous
	/// occupant's values until Update recomputes them.
	/// </summary>
	ActiveBlock Respawn(int blockID)
	{
		ActiveBlock returnBlock = activeTraffic[blockID];
		//assign whichever traffic block to ActiveTrafficBlock
		if (nextTrafficID < allTraffic.Length)
		{
			TrafficGenerator.Block trafficSetting = allTraffic[nextTrafficID];
			returnBlock.bCollisionTested = false;
			returnBlock.bDoneCollisionTesting = false;
			returnBlock.bVisible = true;
			returnBlock.trafficID = nextTrafficID;
			returnBlock.impactRing = trafficSetting.impactNode;
			returnBlock.strength = trafficSetting.fStrength;
			returnBlock.useIndividualCompression = trafficSetting.useIndividualCompression;
			returnBlock.compression = trafficSetting.compression;
			returnBlock.ttis = trafficSetting.ttis;
			returnBlock.useOffset = trafficSetting.useOffsetVector;
			if (trafficSetting.useOffsetVector)
			{
				returnBlock.strafe = trafficSetting.offsetVector.x;
				returnBlock.v3offset = trafficSetting.offsetVector;
			}
			else {
				returnBlock.strafe = trafficSetting.strafe; //if we redo this its because we've calculated a finalized strafe value
				returnBlock.v3offset = new Vector3(trafficSetting.strafe, 0f, 0f);
			}
			returnBlock.lane = trafficSetting.iLane;
			returnBlock.lane = trafficSetting.iLane;
			returnBlock.type = trafficSetting.iType;
			returnBlock.powerupName = trafficSetting.powerupName;
			returnBlock.special = trafficSetting.special;
			returnBlock.trackedScales = trafficSetting.trackedScales;

			// Only non-grey blocks without a powerup get the oversize color scale; greys and
			// powerups use unit scale.
			if ((returnBlock.type != CharacterManager.Instance.greyBlockType) && (returnBlock.powerupName == null))
			{
				returnBlock.scale = colorBlockScale; //the oversize color blocks
			}
			else {
				returnBlock.scale = Vector3.one;
			}

			if (trafficSetting.bMainHit)
			{
				returnBlock.bMainHit = true;
			}
			else {
				returnBlock.bMainHit = false;
			}
			if (returnBlock.type == CharacterManager.Instance.greyBlockType)
			{
				if (returnBlock.impactRing >= noGreyZoneStart && returnBlock.impactRing <= noGreyZoneEnd)
				{
					returnBlock.type = CharacterManager.Instance.trackColorBlockType;
				}
			}
			nextTrafficID++;
		}
		else {
			// An exhausted list leaves the slot's other fields unchanged but marks it tested, so
			// it never collides again.
			returnBlock.bVisible = false;
			returnBlock.bCollisionTested = true;
			returnBlock.bDoneCollisionTesting = true;
		}


		return returnBlock;
	}

	//API
	public int CountActiveCars(int lane)
	{
		int count = 0;
		for (int i = 0; i < numBlocks; i++)
		{
			if (activeTraffic[i].lane == lane)
			{
				count++;
			}
		}
		return count;
	}
	public int GetNextCarType(int lane)
	{
		TrafficManager.BlockData car = GetNextCar(lane);
		if (car == null)
		{
			return -1;
		}
		return car.activeBlock.type;
	}
	public class BlockData
	{
		public ActiveBlock activeBlock;
	}
	/// <summary>
	/// Linear scan for the slot in the lane whose ringPos, as last set by Update, is at or ahead of
	/// the playhead and nearest to it. On a tie the earlier slot wins, and blocks 9999 or more
	/// rings ahead are skipped. The wrapper holds a copy of the slot.
	/// </summary>
	public BlockData GetNextCar(int lane)
	{
		TrafficManager.BlockData returnBlock = null;
		int nextBlock = -1;
		float closestRingToImpact = 9999f;
		float currentRingPos = SongSync.Playhead.ringPos;
		//we can't use link123 here, because that loops forwards and may try to hit this function before the mode has touched everything.. so sadly we loop thru all and test each.
		for (int i = 0; i < numBlocks; i++)
		{
			if (activeTraffic[i].lane == lane && activeTraffic[i].ringPos >= currentRingPos)
			{
				float diff = activeTraffic[i].ringPos - currentRingPos;
				if (diff < closestRingToImpact)
				{
					closestRingToImpact = diff;
					nextBlock = i;
				}
			}
		}
		if (nextBlock >= 0)
		{
			returnBlock = new TrafficManager.BlockData();
			returnBlock.activeBlock = activeTraffic[nextBlock];
		}

		return returnBlock;
	}
	public TrafficGenerator.Block[] GetAllTraffic()
	{
		return allTraffic;
	}

	/// <summary>
	/// Only GridFiller is handled. For each puzzle column it launches half of the open rows,
	/// rounded down but at least 1, in the track color from the player's lane to that column's
	/// lane; 5 open rows give 2, 1 gives 1, and 0 gives none.
	/// </summary>
	void OnLaunchPowerup(TrafficGenerator.SpecialBlockType type)
	{
		bool isCasual = false; //we shouldnt see this anyway
		int color = CharacterManager.Instance.trackColorBlockType;

		int lane = Game.Instance.GetLaneFromStrafe(player.strafe);
		Vector3 colliionOffset = new Vector3(player.strafe, 0f, 0f);
		switch (type)
		{
			case TrafficGenerator.SpecialBlockType.GridFiller:
				for (int c = 0; c < puzzle.width; c++)
				{
					int oc = puzzle.GetOpenRowCount(c);
					if (oc > 0)
					{
						oc = Mathf.Max(1, oc / 2);
					}
					for (int i = 0; i < oc; i++)
					{
						bool use3Dmodel = false;
						transitionBlocks.Launch(color, lane, Game.Instance.GetLaneFromPuzzleColumn(c), 0f, colliionOffset, isCasual, use3Dmodel);
					}
				}
				break;
		}
	}

	void Update()
	{
		if (shouldUpdate == false)
		{
			return;
		}
		Highway h = Highway.Instance;
		// Clearing and resetting these two entries every frame lets highway color changes or the
		// override reach blocks immediately.
		materialProperties[CharacterManager.Instance.trackColorBlockType].Clear();
		materialProperties[CharacterManager.Instance.trackColorInverted_BlockType].Clear();
		if (useTrackColorOverride)
		{
			materialProperties[CharacterManager.Instance.trackColorBlockType].SetColor(emissionID, trackColorOverride);
			materialProperties[CharacterManager.Instance.trackColorInverted_BlockType].SetColor(emissionID, trackColorOverrideInverse);

		}
		else {
			materialProperties[CharacterManager.Instance.trackColorBlockType].SetColor(emissionID, GlobalColors.HighwayColor);
			materialProperties[CharacterManager.Instance.trackColorInverted_BlockType].SetColor(emissionID, GlobalColors.HighwayColorInverse);
		}

		// Before gameplay starts, the playhead is treated as ring 0.
		float currentRingPos = 0;
		if (Game.Instance.gameplayStarted)
		{
			currentRingPos = SongSync.Playhead.ringPos;
		}

		bool launchCasual = false;
		bool autoTrafficCollision = CharacterManager.Instance.useAutomaticTrafficCollision;
		// Water bobbing applies only to blocks displayed within 50 rings of the playhead.
		float extent = currentRingPos + 50;

		//do traffic collision things
		float currentValidCollisionOffset = validCollisionOffsetPuzzle;
		float validYOffset = 2.5f;
		bool airRoadEnabled = CharacterManager.Instance.useAirBlocks;
		// Lazily falls back to the default meshes; transitionBlocks must be assigned, because it
		// receives them here.
		if (mesh == null)
		{
			mesh = new Loader.MeshPointer(defaultColorMesh, null);
			transitionBlocks.SetMesh(mesh);
		}
		if (meshSpike == null)
		{
			meshSpike = new Loader.MeshPointer(defaultSpikeMesh, null);
			transitionBlocks.SetSpikeMesh(meshSpike);
		}
		for (int i = 0; i < numBlocks; i++)
		{
			ActiveBlock obDest = activeTraffic[i];
			bool shouldDraw = (obDest.bVisible && hideBlocks == false);
			launchCasual = false;
			float impactRing = obDest.impactRing;

			float ringDifference = impactRing;
			// The displayed ring is impactRing - c × (impactRing - playhead). With impact 120,
			// playhead 100 and c = 0.5, the block shows at 110. When c = 0 it sits at its impact
			// ring, and as the playhead nears impact both values converge.
			ringDifference = impactRing - ((!obDest.useIndividualCompression) ? trafficCompression : obDest.compression) * (impactRing - currentRingPos);

			mPlayHead.InitUnsafe(ringDifference);
			TrackServer.Node node = Highway.Instance.GetInterpolatedNode(mPlayHead);


			// heightOffset is added in road-local space, then rotated by the node rotation, so it
			// follows the track's tilt.
			Vector3 strafeOffset = new Vector3(obDest.v3offset.x, obDest.v3offset.y + heightOffset, obDest.v3offset.z);
			Vector3 offset = node.rot * strafeOffset;
			obDest.pos = node.pos + offset;


			// For blocks without an explicit offset, y is replaced, not offset. The new height is
			// the water height plus a dip clamped to [-0.85, 0] by how far the road lies below the
			// water. A periodic bob follows, ranging from -0.45 to -0.05 with a 35-ring period.
			if (obDest.useOffset == false && allowWaterFloating && ringDifference < extent)
			{
				float fTo = h.GetWavingWaterHeight(mPlayHead.ringPos, 0f);
				float fRoadToBlockDif = node.pos.y;
				float extraShift = Mathf.Max(-0.85f, Mathf.Min(0f, fRoadToBlockDif - fTo));
				extraShift += -0.25f + 0.2f * Mathf.Sin((Mathf.PI*2f) * (ringDifference % 35f)/35f);//bob up and down randomly
				obDest.pos.y = heightOffset + fTo + extraShift;
			}

			float addedJumpHeight = 0f;
			// Lifts the block by the jump height interpolated between the current and next rings,
			// minus 1. For example, heights 3 and 5 at lerp 0.5 give 4, so the block is lifted 3.
			if (airRoadEnabled)
			{
				float jumpBeingApproached = Highway.Instance.rings[mPlayHead.iCurrentRing].veryBestJumps_JumpHeight;
				float jumpBeingApproachedNext = Highway.Instance.rings[mPlayHead.iNextRing].veryBestJumps_JumpHeight;
				if (jumpBeingApproached > 0f || jumpBeingApproachedNext > 0f)
				{
					addedJumpHeight = Mathf.Lerp(jumpBeingApproached, jumpBeingApproachedNext, mPlayHead.fRingLerp);

					float extraShift = Mathf.Max(0f, addedJumpHeight - 1f); //cubes rest on ground at 1f
					obDest.pos.y += extraShift;
				}
			}




			// The displayed ring drives the collision trigger, the recycle check and GetNextCar.
			obDest.ringPos = mPlayHead.ringPos;



			// Keyframes are looked up by remaining rings to impact and must be ordered by
			// ascending nti. A distance below the first nti gives the first offset, and a distance
			// at or past every nti gives the last. With nti 0 and 10 and distance 4, the offset is
			// 40% of the way from the first to the second.
			if (obDest.useOffset && obDest.ttis != null)
			{
				float impactSeconds = obDest.impactRing - SongSync.Playhead.ringPos;
				int firstTTI = -1;
				for (int i2 = 0; i2 < obDest.ttis.Length; i2++)
				{
					if (impactSeconds < obDest.ttis[i2].nti)
					{
						firstTTI = i2;
						break;
					}
				}
				if (firstTTI == 0)
				{
					obDest.v3offset = obDest.ttis[0].offset;
				}
				else if (firstTTI < 0)
				{
					obDest.v3offset = obDest.ttis[obDest.ttis.Length - 1].offset;
				}
				else {
					int prevTTI = firstTTI - 1;
					float lerpValue = (impactSeconds - obDest.ttis[prevTTI].nti);
					float lerpDur = obDest.ttis[firstTTI].nti - obDest.ttis[prevTTI].nti;
					obDest.v3offset = Vector3.Lerp(obDest.ttis[prevTTI].offset, obDest.ttis[firstTTI].offset, (float)lerpValue / (float)lerpDur);
				}
				obDest.strafe = obDest.v3offset.x;
			}
			// Scale keyframes follow the same lookup. Color blocks below type 100 are then
			// multiplied by colorBlockScale, because keyframes replace the scale Respawn set.
			if (obDest.trackedScales != null && SkinManager.allowModBlockScaling)
			{
				float impactSeconds = obDest.impactRing - SongSync.Playhead.ringPos;
				int firstTTI = -1;
				for (int i2 = 0; i2 < obDest.trackedScales.Length; i2++)
				{
					if (impactSeconds < obDest.trackedScales[i2].nti)
					{
						firstTTI = i2;
						break;
					}
				}
				if (firstTTI == 0)
				{
					obDest.scale = obDest.trackedScales[0].offset;
				}
				else if (firstTTI < 0)
				{
					obDest.scale = obDest.trackedScales[obDest.trackedScales.Length - 1].offset;
				}
				else {
					int prevTTI = firstTTI - 1;
					float lerpValue = (impactSeconds - obDest.trackedScales[prevTTI].nti);
					float lerpDur = obDest.trackedScales[firstTTI].nti - obDest.trackedScales[prevTTI].nti;
					obDest.scale = Vector3.Lerp(obDest.trackedScales[prevTTI].offset, obDest.trackedScales[firstTTI].offset, (float)lerpValue / (float)lerpDur);
				}

				//only do it for color blocks
				if (obDest.type != CharacterManager.Instance.greyBlockType && obDest.type < 100)
				{
					obDest.scale = Vector3.Scale(obDest.scale, colorBlockScale);
				}
			}


			bool resetAfterCollected = false;
			// Each block is tested only once, when its displayed ring reaches the playhead,
			// because bCollisionTested stays true until the slot respawns.
			if (obDest.bCollisionTested == false)
			{
				currentValidCollisionOffset = (!bTricky ? validCollisionOffsetPuzzle :
					(obDest.type <= 5 ? validCollisionOffsetMonoGrey : validCollisionOffsetMonoColor));

				if (obDest.ringPos <= currentRingPos)
				{
					if (!ignoreCollisions)
					{
						Messenger<int, float, Vector3>.Broadcast("TrafficCollisionTested", obDest.type, obDest.strafe, obDest.pos);
					}
					obDest.bCollisionTested = true;

					// A ground block passed while the player is jumping is marked tested, but no
					// collected or missed message is sent for it.
					if (obDest.useOffset || !player.isJumping || (airRoadEnabled && addedJumpHeight > 0f))
					{
						if (!ignoreCollisions)
						{
							bool isMiss = true;
							// A hit needs the block strafe within the window on either side of the
							// player, bounds inclusive. With width 0.55 and player strafe 1.0,
							// that means 0.45 to 1.55. Offset blocks also need their height within
							// 2.5 of the player's jump height.
							if (strafeOffset.x <= player.strafe + currentValidCollisionOffset &&
								 strafeOffset.x >= player.strafe - currentValidCollisionOffset)
							{
								if (obDest.useOffset)
								{
									//strafing isnt all that matters now
									if (obDest.v3offset.y <= player.jumpHeight + validYOffset &&
										obDest.v3offset.y >= player.jumpHeight - validYOffset)
									{
										isMiss = false;
									}
								}
								else {
									isMiss = false;
								}
							}
							// On the air road, a hit becomes a miss when the player's height
							// differs from the road's jump height by more than 3.
							if (isMiss == false && airRoadEnabled == true)
							{
								if (addedJumpHeight > 0f || player.isJumping)
								{
									float diff = Mathf.Abs(player.jumpHeight - addedJumpHeight);
									float airCheckRange = 3f;
									if (diff > airCheckRange)
									{
										isMiss = true;
									}
								}
							}


							// Without automatic collision, the block is only marked tested and
							// nothing further happens.
							if (autoTrafficCollision)
							{
								if (isMiss)
								{
									Messenger<int, int, Vector3>.Broadcast("TrafficMissed", obDest.type, obDest.lane, obDest.pos, MessengerMode.DONT_REQUIRE_LISTENER);
									if (obDest.type == CharacterManager.Instance.greyBlockType)
									{
										Messenger<int, float, float>.Broadcast("FlashAirDebris", obDest.type, 5f, 0.15f, MessengerMode.DONT_REQUIRE_LISTENER);
									}
								}
								else {
									Messenger<int, int, Vector3>.Broadcast("TrafficCollected", obDest.type, obDest.lane, obDest.pos);
									Messenger<int, float, float>.Broadcast("FlashAirDebris", obDest.type, 5f, 0.15f, MessengerMode.DONT_REQUIRE_LISTENER);

									// Outside puzzle mode or in casual, collected blocks other
									// than type 5 fly up. In puzzle mode, special blocks go to the
									// scoop or launch their powerup, and other blocks are sent to
									// the puzzle in the lane shifted by the push direction.
									if (!usePuzzle || isCasual)
									{
										if (obDest.type != 5)
										{
											flyups.LaunchAtWorldPos(obDest.pos, obDest.type, 0f, flyups.holdStillTime);
										}
									}
									else {
										if (obDest.special != TrafficGenerator.SpecialBlockType.None)
										{
											if (SpecialPurpose.instance.isScooping)
											{
												SpecialPurpose.instance.SetScoopOccupant(obDest.special);
											}
											else {
												SpecialPurpose.LaunchPowerup(obDest.special);
											}

										}
										else {
											transitionBlocks.Launch(obDest.type, obDest.lane, obDest.lane + SpecialPurpose.instance.GetPushDirection(), 0f, strafeOffset, launchCasual);

											if (obDest.type == 5) //grey puzzle block
											{
												ScorecardFinal.greysHit++;
											}
										}
									}

									resetAfterCollected = true;
									shouldDraw = false;
								}

							}
							// A collected slot is refilled at once and not drawn this frame.
							if (resetAfterCollected)
							{
								obDest = Respawn(i);
							}
						}
					}
				}
			}
			obDest.rot = node.rot;//lets just always set this...
			// Blocks displayed more than 9 rings behind the playhead are recycled, so missed
			// blocks stay visible until then.
			if (mPlayHead.ringPos < currentRingPos - 9f)
			{
				obDest = Respawn(i);
				shouldDraw = false;
			}
			if (shouldDraw)
			{
				int finalLayer = (obDest.ringPos <= currentRingPos + ringDistForCloseRenderLayer) ? renderLayerClose : renderLayer;
				// The tricky path draws powerups by name, greys as spikes and color blocks through
				// a prefab or a mesh, with an optional mirrored copy rotated 180° about forward.
				// The other path draws every block, greys included, with the color mesh and its
				// type's property block.
				if (bTricky)
				{
					if (obDest.type >= 100)
					{
						if (powerups.ContainsKey(obDest.powerupName))
						{
							//special powerup
							Powerup power = powerups[obDest.powerupName];
							MaterialPropertyBlock propertyBlock = null;
							// A powerup is tinted only when its color id indexes an existing
							// property block.
							if (power.useColorid == true && power.colorid >= 0 && power.colorid < materialProperties.Length)
							{
								propertyBlock = materialProperties[power.colorid];
							}
							if ((power.prefab != null))
							{
								RenderPrefab(power.prefab, obDest.pos, obDest.rot, obDest.scale, propertyBlock, power.reflect);
							}
							else {
								// Powerup meshes use their own scale or unit scale, not the
								// block's scale.
								Graphics.DrawMesh(power.mp.mesh, Matrix4x4.TRS(obDest.pos, node.rot, (power.useScale == false) ? Vector3.one : power.scale), power.material, finalLayer, null, 0, propertyBlock, true, false);
								if (power.reflect)
								{
									Quaternion reflectionRot = node.rot * Quaternion.AngleAxis(180f, Vector3.forward);
									Graphics.DrawMesh(power.mp.mesh, Matrix4x4.TRS(obDest.pos, reflectionRot, (power.useScale == false) ? Vector3.one : power.scale), power.material, finalLayer, null, 0, propertyBlock, true, false);
								}
							}

						}
						else {
							Logger.LogError("tried to render unfound powerup: " + obDest.powerupName);
						}
					}
					else {
						MaterialPropertyBlock mpb = (obDest.type < materialProperties.Length) ? materialProperties[obDest.type] : null;
						if (obDest.type != CharacterManager.Instance.greyBlockType)
						{
							if (colorBlockPrefab != null)
							{
								RenderPrefab(colorBlockPrefab, obDest.pos, obDest.rot, obDest.scale, mpb, reflectBlocks);
							}
							else {
								Graphics.DrawMesh(mesh.mesh, Matrix4x4.TRS(obDest.pos, node.rot, obDest.scale), material, finalLayer, null, 0, mpb, true, false);
								if (reflectBlocks)
								{
									Quaternion reflectionRot = node.rot * Quaternion.AngleAxis(180f, Vector3.forward);
									Graphics.DrawMesh(mesh.mesh, Matrix4x4.TRS(obDest.pos, reflectionRot, obDest.scale), material, finalLayer, null, 0, mpb, true, false);
								}
							}
							// GridFiller blocks get 5 extra copies with new random rotations every
							// frame.
							if (obDest.special == TrafficGenerator.SpecialBlockType.GridFiller)
							{
								for (int k = 0; k < 5; k++)
								{
									Quaternion extrarot = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360), Vector3.up)
															* Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360), Vector3.right)
															* Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360), Vector3.forward);
									Graphics.DrawMesh(mesh.mesh, Matrix4x4.TRS(obDest.pos, node.rot * extrarot, obDest.scale), material, finalLayer, null, 0, mpb);
								}
							}
						}
						else {
							if (spikeBlockPrefab != null)
							{
								RenderPrefab(spikeBlockPrefab, obDest.pos, obDest.rot, obDest.scale, null, reflectSpikes);
							}
							else {
								Graphics.DrawMesh(meshSpike.mesh, Matrix4x4.TRS(obDest.pos, node.rot, obDest.scale), materialSpike, finalLayer);
								if (reflectSpikes)
								{
									Quaternion reflectionRot = obDest.rot * Quaternion.AngleAxis(180f, Vector3.forward);
									Graphics.DrawMesh(meshSpike.mesh, Matrix4x4.TRS(obDest.pos, reflectionRot, obDest.scale), materialSpike, finalLayer);
								}

							}
						}
					}
				}
				else {
					Graphics.DrawMesh(mesh.mesh, Matrix4x4.TRS(obDest.pos, node.rot, obDest.scale), material, finalLayer, null, 0, (obDest.type < materialProperties.Length) ? materialProperties[obDest.type] : null);
				}
			}
			activeTraffic[i] = obDest;
		}
	}
	/// <summary>
	/// Draws each captured part at the block position plus its stored offset rotated by the block
	/// rotation, with a componentwise scale and the part's layer and shadow flags. All parts use
	/// rotSource, and the reflected copy casts and receives no shadows. Index i in meshFilters is
	/// paired with index i in meshRenderers.
	/// </summary>
	public static void RenderPrefab(TrafficBlockPrefab tbp, Vector3 posSource, Quaternion rotSource, Vector3 scaleSource, MaterialPropertyBlock mpb = null, bool reflect = false)
	{
		for (int i = 0; i < tbp.meshRenderers.Length; i++)
		{
				Vector3 rotatedOffset = rotSource * tbp.offsets[i];
				Vector3 newPosition = posSource + rotatedOffset;

				Vector3 newScale = Vector3.Scale(scaleSource, tbp.scales[i]);

				Graphics.DrawMesh(tbp.meshFilters[i].sharedMesh, Matrix4x4.TRS(newPosition, rotSource, newScale)
					, tbp.meshRenderers[i].sharedMaterial, tbp.layers[i], null, 0, mpb, tbp.castShadows[i], tbp.receiveShadows[i]);
				if (reflect == true)
				{
					Quaternion reflectionRot = rotSource * Quaternion.AngleAxis(180f, Vector3.forward);
					Graphics.DrawMesh(tbp.meshFilters[i].sharedMesh, Matrix4x4.TRS(newPosition, reflectionRot, newScale)
						, tbp.meshRenderers[i].sharedMaterial, tbp.layers[i], null, 0, mpb, false, false);
				}
		}
	}

	[System.Serializable]
	public class TrafficBlockPrefab
	{
		public MeshRenderer[] meshRenderers;
		public MeshFilter[] meshFilters;
		public int[] layers;
		public Vector3[] offsets;
		public Vector3[] scales;
		public bool[] castShadows;
		public bool[] receiveShadows;
		/// <summary>
		/// Offsets are the parts' world positions at capture time and scales their local scales, so
		/// offsets are relative to the world origin, not to the prefab root.
		/// </summary>
		public TrafficBlockPrefab(GameObject go)
		{
			meshRenderers = go.GetComponentsInChildren<MeshRenderer>(true);
			meshFilters = go.GetComponentsInChildren<MeshFilter>(true);
			layers = new int[meshRenderers.Length];
			offsets = new Vector3[meshRenderers.Length];
			scales = new Vector3[meshRenderers.Length];
			castShadows = new bool[meshRenderers.Length];
			receiveShadows = new bool[meshRenderers.Length];
			for (int i = 0; i < meshRenderers.Length; i++)
			{
				GameObject go2 = meshRenderers[i].gameObject;
				layers[i] = go2.layer;
				offsets[i] = go2.transform.position;
				scales[i] = go2.transform.localScale;
				castShadows[i] = meshRenderers[i].castShadows;
				receiveShadows[i] = meshRenderers[i].receiveShadows;
			}
		}
	}
	/// <summary>
	/// A value type, so Update works on a copy and writes it back at the end of each iteration.
	/// </summary>
	public struct ActiveBlock
	{
		public int trafficID;
		public float impactRing;
		public int type;
		public int lane;
		public float strafe;
		public int chainPost;
		public int chainPre;
		public bool bCollisionTested;
		public bool bDoneCollisionTesting;
		public bool bVisible;
		public float ringPos;
		public Vector3 pos;
		public bool bMainHit;
		public float strength;
		public TrafficGenerator.SpecialBlockType special;
		public string powerupName;
		public Quaternion rot;
		public bool useOffset;
		public Vector3 v3offset;
		public bool useIndividualCompression;
		public float compression;
		public TrafficGenerator.BlockTimeToImpactSetting[] ttis;
		public TrafficGenerator.BlockTimeToImpactSetting[] trackedScales;
		public Vector3 scale;

	}
	/// <summary>
	/// Null type, powerupName or vOffset leave the stored value unchanged in OnChangeBlocks.
	/// </summary>
	public struct BlockModifier
	{
		public int index;
		public int? type;
		public string powerupName;
		public Vector3? vOffset;
	}

	/// <summary>
	/// When prefab is set, it is drawn instead of mp and material.
	/// </summary>
	public struct Powerup
	{
		public Loader.MeshPointer mp;
		public Material material;
		public bool reflect;
		public Vector3 scale;
		public bool useScale;
		public int colorid;
		public bool useColorid;
		public TrafficBlockPrefab prefab;
	}
}
