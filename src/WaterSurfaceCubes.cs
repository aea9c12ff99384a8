/*
 * Builds a water surface out of cubes laid along the highway's rings and animates it by writing
 * per-cube values into small position textures. When a skin finishes loading,
 * FillFullTrackWithChunks either prebuilds 84-ring meshes for the whole track or keeps a pool of
 * 21-ring meshes that are rebuilt as the playhead moves. It also creates one material and one
 * _PosTex per rendered slot. Each frame, Update picks the chunks around the playhead and calls
 * UpdateChunk, which fills the shared posPix buffer in cube order and uploads it to that chunk's
 * texture; RenderChunk then draws the mesh. The posPix buffer, the startRing/endRing fields, the
 * playhead object and the cube cache are shared by every build and update, so those calls must not
 * interleave.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class WaterSurfaceCubes : MonoBehaviour
{
	/// <summary>
	/// UpdateChunk's lane, edge and crest column numbers, wakePeakDistances and the 32-pixel-wide
	/// textures all assume 32 cubes across.
	/// </summary>
	public int cubesPerRow = 32;
	public int rowsPerRing = 3;

	public Vector3 cubeScale = new Vector3( 1, 1, 1 );
	public int renderQueue = 3500;

	/// <summary>
	/// Update releases chunks whose start ring lies this many rings plus one chunk length behind
	/// the playhead.
	/// </summary>
	public int minPassedRingsToCubify = 40;
	/// <summary>
	/// Only chunks starting fewer than this many rings ahead of the playhead get UpdateChunk;
	/// farther ones are drawn with their last texture.
	/// </summary>
	public int minForwardRingsToCubeDance = 80;
	
	public bool wakeBehindTraffic = true;

	/// <summary>
	/// Edge-scaled rise above a cube's built height at which UpdateChunk writes light into red;
	/// whiteCapThresholdLighter is the higher step that writes lighter.
	/// </summary>
	public float whiteCapThreshold = 1.0f;
	public float whiteCapThresholdLighter = 1.5f;
	public float lightest = 0.7f;
	public float lighter = 0.3f;
	public float light = 0.22f;

	private bool useNormals = true;
	public bool useColors = true;
	public float spectrumWavesScaler = 1.0f;
	public float spectrumFalloffSpeed = 1.0f;

	public TrafficManager trafficManager;
	public int layer = 13;

	public Material exampleMaterial;
	public Surfer surfer;
	public bool forceLiveUpdateMode;

	public bool fixedPositions = false;
	public Material fixedPositionsExampleMaterial;

	/// <summary>
	/// Default chunk length; FillFullTrackWithChunks resets it to 84 or 21, together with
	/// preBuildMeshes and posTexHeight.
	/// </summary>
	private int nmRings = 84;
	private int numChunksToRender = 5;
	private bool preBuildMeshes = true;

	public float light_ForJumpMarks;

	public WakeWaves wakeWaves;

	public float waterWidth = 11.25f;
	public bool wideWater = false;

	[HideInInspector]
	public bool builtChunks = false;

	/// <summary>
	/// Extra world offsets at which every rendered chunk is drawn again; they arrive by message.
	/// </summary>
	private UnityEngine.Vector3[] waterclones;

	/// <summary>
	/// UVs for each cube's top and bottom faces, passed only in fixed-position builds; the jumpable
	/// top's V matches the band OnWaterTextureChanged paints at 37% height.
	/// </summary>
	private Vector2 uvCubeTop = new Vector2( 0.5f, 0.984375f );
	private Vector2 uvCubeTopJumpable = new Vector2( 0.5f, 0.37f );
	private Vector2 uvCubeBottom = new Vector2( 0.5f, 0.015625f );

	/// <summary>
	/// Mesh builder shared by all chunk builds; it is only initialised when a new chunk slot is
	/// created.
	/// </summary>
	private CubeCacheWaterSurfacePreBuilt cc;
	private int nmCubes;
	/// <summary>
	/// Reused position; Init moves it to a fractional ring before each interpolated-node lookup.
	/// </summary>
	private SongSync.HighwayPosition playhead;

	private float[] wakePeakDistances;

	/// <summary>
	/// Scratch pixels shared by all chunks, one per cube in build order. Green holds the encoded
	/// height and blue the lookup value.
	/// </summary>
	private Color[] posPix;
	/// <summary>
	/// One material per rendered slot; chunks pick theirs by index modulo numChunksToRender.
	/// </summary>
	private Material[] mats;

	private float highwayTinted_alpha = 1.0f;

	private float posTexHeight = 256; // 256 for now so fade-out will be instant

	public static int waterType = 0;
	public static bool waterTint_Highway = false;

	private float narrowWaterWidth;

	private void Awake()
	{
		// Keeps the inspector width so OnWaterWidthChanged can return from wide water.
		narrowWaterWidth = waterWidth;
	}

	private void Start()
	{
		fixedPositions = false;
		waveChunks = new List<WaveChunk>();

		posPix = new Color[ 32 * (int)posTexHeight ];
		playhead = new SongSync.HighwayPosition();

		cc = gameObject.GetComponent<CubeCacheWaterSurfacePreBuilt>();
		// Uses nmRings as it stands at Start, before FillFullTrackWithChunks chooses the chunk
		// size.
		nmCubes = cubesPerRow * rowsPerRing * nmRings;
		
		wakePeakDistances = new float[ 32 ];

		if ( useNormals ) { cc.usingNormals = true; }
		else { cc.usingNormals = false; }
	}

	private void OnEnable()
	{
		// OnDisable nulls posPix. On re-enable after Start this recreates the scratch state, and
		// chunks are rebuilt only if a fill had finished before, since the fill sets
		// hasChunkInitializedTexture last.
		if ( waveChunks != null && posPix == null )
		{
			posPix = new Color[ 32 * 256 ];
			playhead = new SongSync.HighwayPosition();
			if ( hasChunkInitializedTexture != null ) { FillFullTrackWithChunks(); }
		}
		// Each listener added here is removed in OnDisable.
		Messenger.AddListener( "SkinFileComplete" , OnSkinFileComplete );
		Messenger< Color >.AddListener( "WaterTintChanged", OnWaterTintChanged );
		Messenger< Texture >.AddListener( "WaterTextureChanged", OnWaterTextureChanged );
		Messenger< Vector3[] >.AddListener( "SetWaterSurfaceCubeClones", OnSetWaterSurfaceCubeClones );
		Messenger< bool >.AddListener( "WaterWidthChanged", OnWaterWidthChanged );
	}

	private void OnDisable()
	{
		Messenger.RemoveListener( "SkinFileComplete" , OnSkinFileComplete );
		Messenger< Color >.RemoveListener( "WaterTintChanged", OnWaterTintChanged );
		Messenger< Texture >.RemoveListener( "WaterTextureChanged", OnWaterTextureChanged );
		Messenger< Vector3[] >.RemoveListener( "SetWaterSurfaceCubeClones", OnSetWaterSurfaceCubeClones );
		Messenger< bool >.RemoveListener( "WaterWidthChanged", OnWaterWidthChanged );

		// Meshes, textures and materials are destroyed and the list emptied; builtChunks false
		// keeps Update idle until a new fill.
		for ( int i = 0; i < waveChunks.Count; ++i )
		{
			if ( waveChunks[ i ].mesh != null ) { Destroy( waveChunks[ i ].mesh ); }
			if ( waveChunks[ i ].posTex != null ) { Destroy( waveChunks[ i ].posTex ); }
			if ( waveChunks[ i ].mat != null ) { Destroy( waveChunks[ i ].mat ); }
		}
		waveChunks.Clear();
		builtChunks = false;

		posPix = null;
		playhead = null;
	}

	private void OnWaterWidthChanged( bool bn )
	{
		wideWater = bn;
		if ( bn )
		{
			// Wide water uses 16.25 as half-width. It affects only chunks built afterwards and the
			// next CalcWavePeakDistances.
			waterWidth = 32.5f / 2.0f;
		}
		else
		{
			waterWidth = narrowWaterWidth;
		}
	}

	private void OnSetWaterSurfaceCubeClones( Vector3[] clones )
	{
		waterclones = clones;
	}

	/// <summary>
	/// Fills the per-column distance behind the wake origin at which the wake crest sits. Narrow:
	/// columns 6..15 get 1, 3, 5 … 19, and columns 5..0 copy 6..11. Wide: columns 9..15 step by 8/3
	/// from 1 to 17, 8..2 mirror 9..15, and 1 and 0 take column 15's value.
	/// </summary>
	private void CalcWavePeakDistances()
	{
		wakePeakDistances = new float[ 32 ];
		if ( wideWater )
		{
			int startA = 9;
			for ( int a = startA; a <= 15; ++a )
			{
				wakePeakDistances[ a ] = 1.0f + ( a - startA ) * ( 8.0f / 3.0f );
			}

			wakePeakDistances[ 8 ] = wakePeakDistances[ 9 ];
			wakePeakDistances[ 7 ] = wakePeakDistances[ 10 ];
			wakePeakDistances[ 6 ] = wakePeakDistances[ 11 ];
			wakePeakDistances[ 5 ] = wakePeakDistances[ 12 ];
			wakePeakDistances[ 4 ] = wakePeakDistances[ 13 ];
			wakePeakDistances[ 3 ] = wakePeakDistances[ 14 ];
			wakePeakDistances[ 2 ] = wakePeakDistances[ 15 ];
			wakePeakDistances[ 1 ] = wakePeakDistances[ 15 ];
			wakePeakDistances[ 0 ] = wakePeakDistances[ 15 ];

		}
		else
		{
			for ( int a = 6; a <= 15; ++a )
			{
				wakePeakDistances[ a ] = 1.0f + ( a - 6.0f ) * 2.0f;
			}

			wakePeakDistances[ 5 ] = wakePeakDistances[ 6 ];
			wakePeakDistances[ 4 ] = wakePeakDistances[ 7 ];
			wakePeakDistances[ 3 ] = wakePeakDistances[ 8 ];
			wakePeakDistances[ 2 ] = wakePeakDistances[ 9 ];
			wakePeakDistances[ 1 ] = wakePeakDistances[ 10 ];
			wakePeakDistances[ 0 ] = wakePeakDistances[ 11 ];
		}

		// Columns 16..31 mirror 15..0, so column c and column 31-c share a distance.
		int current = 15;
		for ( int a = 16; a < 32; ++a )
		{
			wakePeakDistances[ a ] = wakePeakDistances[ current ];
			current--;
		}
	}

	private void OnSkinFileComplete()
	{
		CalcWavePeakDistances();

		TrackServer.Node[] rings = Highway.Instance.rings;

		// Water type 2 selects the shader variant without lines; every chunk material is created
		// from this shader.
		if ( waterType == 2 )
		{
			exampleMaterial.shader = Shader.Find( "GpuOffsetCubesNoLines" );
		}
		else
		{
			exampleMaterial.shader = Shader.Find( "GpuOffsetCubes" );
		}

		ToggleByGraphicsLevel tgl = gameObject.GetComponent< ToggleByGraphicsLevel >();
		if ( tgl != null )
		{
			// Outside the component's graphics range the water disables itself and returns before
			// any chunk is built.
			if ( ( long )Game.Instance.graphicsLevel > tgl.maxGraphicsLevel || ( long )Game.Instance.graphicsLevel < tgl.minGraphicsLevel )
			{
				enabled = false;
				return;
			}
		}

		if ( !Game.Instance.useCubeWater )
		{
			enabled = false;
			return;
		}

		// Chunks are built only once per enable; OnDisable clears builtChunks.
		if ( !builtChunks )
		{
			FillFullTrackWithChunks();
		}
	}

	private void OnWaterTintChanged( Color c )
	{
		// Tint is ignored until chunk materials exist. Its alpha is kept for the highway-tint path
		// in RenderChunk.
		if ( mats != null )
		{
			highwayTinted_alpha = c.a;
			for ( int i = 0; i < mats.Length; ++i )
			{
				mats[ i ].color = c;
			}
		}
	}
	
	private void OnWaterTextureChanged( Texture newTex )
	{
		Texture2D newTex2D = newTex as Texture2D;
		// With jump markers on, a white band three pixels tall is painted across the texture at
		// 37% height. For example, a height of 256 gives row 94, so rows 93 to 95 become white.
		if ( newTex2D != null && CharacterManager.Instance.GetIsUsingJumpMarkers() )
		{
			int rowPixelY = ( int )( newTex2D.height * 0.37f );
			for ( int x = 0; x < newTex2D.width; ++x )
			{
				for ( int y = rowPixelY - 1; y <= rowPixelY + 1; ++ y )
				{
					newTex2D.SetPixel( x, y, new Color( 1, 1, 1, 1 ) );
				}
			}
			newTex2D.Apply();
		}

		if ( newTex2D != null )
		{
			// Updating the example material as well makes later fills fall back to this texture.
			exampleMaterial.mainTexture = newTex2D;

			if ( mats != null )
			{
				for ( int i = 0; i < mats.Length; ++i )
				{
					mats[ i ].mainTexture = newTex2D;
				}
			}
		}
	}

	[HideInInspector]
	private List< WaveChunk >waveChunks;
	private bool[] hasChunkInitializedTexture;
	private int totalChunksInSong;
	private int startRing;
	private int endRing;
	/// <summary>
	/// Value type: a copy taken from waveChunks must be written back for changes to stick.
	/// </summary>
	public struct WaveChunk
	{
		public Mesh mesh;
		public int startRing;
		public int endRing;
		public float[] uncompressedHeights;
		public float[] randomHeightOffsets;
		public Material mat;
		public Texture2D posTex;

		/// <summary>
		/// Drops the height arrays and destroys the mesh; the material and position texture stay,
		/// since chunks share them.
		/// </summary>
		public void Cleanup()
		{
			uncompressedHeights = null;
			randomHeightOffsets = null;
			Destroy( mesh );
		}
	};
	/// <summary>
	/// Decides the build mode, creates the slot materials and their flat position textures, counts
	/// chunks, then builds either every chunk or the first numChunksToRender.
	/// </summary>
	private void FillFullTrackWithChunks()
	{
		TrackServer.Node[] rings = Highway.Instance.rings;
		int nmHighwayRings = rings.Length;
		int memSize = SystemInfo.graphicsMemorySize; // Mb
		Debug.Log( "GPU total RAM:" + memSize );
		// Integer division: 2000 rings gives 3 × 23 = 69, so more than 69 MB of graphics memory
		// selects prebuilding.
		if ( !forceLiveUpdateMode && memSize > 3 * ( nmHighwayRings / 84 ) ) // Prebuild chunks
		{
			Debug.Log( "Prebuilding 84-ring-size wave chunks" );
			nmRings = 84;
			preBuildMeshes = true;
			posTexHeight = 256;

			// A configured chunk count is used only if it is above 1.
			if ( CharacterManager.Instance.numRenderedWaterChunks > 1 )
			{
				numChunksToRender = CharacterManager.Instance.numRenderedWaterChunks;
			}
			else
			{
				numChunksToRender = 4;
			}
		}
		else
		{
			preBuildMeshes = false;
			Debug.Log( "Live building 21-ring-size wave chunks" );
			nmRings = 21;
			posTexHeight = 64;

			if ( CharacterManager.Instance.numRenderedWaterChunks > 1 )
			{
				numChunksToRender = CharacterManager.Instance.numRenderedWaterChunks;
			}
			else
			{
				numChunksToRender = 8;
			}
		}

		if ( fixedPositions )
		{
			exampleMaterial = fixedPositionsExampleMaterial;
		}

		Texture2D exampleTex = null;
		Color[] exampleFlatPixels = null;
		if ( !fixedPositions )
		{
			// The template _PosTex supplies the texture format. Flat pixels use green 0.45, which
			// equals UpdateChunk's encoding of water at rest (9 × 0.05).
			exampleTex = ( Texture2D )exampleMaterial.GetTexture( "_PosTex" );
			exampleFlatPixels = new Color[ 32 * ( int )posTexHeight ];
			for ( int a = 0; a < exampleFlatPixels.Length; a++ )
			{
				exampleFlatPixels[ a ] = new Color( 0, 0.45f, 0 );
			}
		}
		// A game-wide tint wins over the example material's colour.
		Color tintValue = Game.Instance.waterTint == null ? exampleMaterial.color : ( Color )Game.Instance.waterTint; ;
		Texture builtWaterTex = null;
		if ( Game.Instance.waterTextureName != null )
		{
			builtWaterTex = ( Texture )Resources.Load( Game.Instance.waterTextureName, typeof( Texture ) );
		}
		if ( builtWaterTex == null )
		{
			builtWaterTex = exampleMaterial.mainTexture;
		}

		mats = new Material[ numChunksToRender ];
		for ( int i = 0; i < mats.Length; ++i )
		{
			mats[ i ] = new Material( exampleMaterial.shader );
			mats[ i ].color = tintValue; // must be before assigning shared _PosTex
			mats[ i ].mainTexture = builtWaterTex;

			if ( !fixedPositions )
			{
				Texture2D tex = new Texture2D( 32, ( int )posTexHeight, exampleTex.format, false ); // Full size array because that's what the shader does
				tex.SetPixels( exampleFlatPixels );
				tex.Apply();

				mats[ i ].SetTexture( "_PosTex", tex );
			}
		}

		// Rounds up: 2000 rings in 84-ring chunks gives 24 chunks.
		totalChunksInSong = 0;
		for ( int startR = 0; startR < nmHighwayRings; )
		{
			++totalChunksInSong;
			startR += nmRings;
		}
		int chunkSize = nmRings;

		// Prebuilding covers the whole track. Otherwise only the pool is built at 0, 21, 42 …, and
		// Update rebuilds slots as the playhead advances.
		if ( preBuildMeshes )
		{
			int chunkCounter = 0;
			for ( int startR = 0; startR < nmHighwayRings; )
			{
				waveChunks.Add( CreateWaveChunk( startR, chunkCounter ) );
				chunkCounter++;
				startR += chunkSize;
			}
		}
		else
		{
			int startR = 0;
			for ( int i = 0; i < numChunksToRender; ++i )
			{
				waveChunks.Add( CreateWaveChunk( startR, i ) );
				startR += nmRings;
			}
		}
		builtChunks = true;

		hasChunkInitializedTexture = new bool[ waveChunks.Count ];
	}

	/// <summary>
	/// Lays out one chunk's cubes along the interpolated highway and returns its record. A slot
	/// index not yet in waveChunks gets a freshly baked mesh; an existing slot has its mesh's
	/// vertices replaced.
	/// </summary>
	private WaveChunk CreateWaveChunk( int theStartingRing, int chunkID )
	{
		float minWaterDarkness = (float)Game.Instance.minWaterDarknessScaler;
		bool wasFakeBuild = false;
		if ( waveChunks.Count <= chunkID )
		{
			if ( Game.Instance.gameIsRunning )
			{
				Logger.LogError( "waveChunk updating for first time here?" );
			}
			wasFakeBuild = true;
			cc.Init( nmCubes, useColors, useNormals, posTexHeight );

		}

		TrackServer.Node[] rings = Highway.Instance.rings;
		float[] uncompressedHeights = new float[ nmCubes ];
		float[] randomHeightOffsets = new float[ nmCubes ];
		int cubeID = 0;
		startRing = theStartingRing;
		// The last chunk is cut at the track end: with 2000 rings, the chunk starting at 1932 ends
		// at 2000.
		endRing = Mathf.Min( rings.Length, startRing + nmRings );
		float cubesPerRowSub = cubesPerRow - 1;
		bool useJumpMarkers = CharacterManager.Instance.GetIsUsingJumpMarkers();

		// Cube order runs from the chunk's last ring back to its first, each ring's sections from
		// high to low, then columns left to right; UpdateChunk and the traffic code index posPix
		// in this same order.
		for ( int r = endRing - 1; r >= startRing; --r )
		{
			bool isAJumpableRing = false;
			if ( fixedPositions )
			{
				float jumpSecs = rings[ r ].jumpSeconds;
				if ( useJumpMarkers && jumpSecs > 1.5f )
				{
					isAJumpableRing = true;
				}
			}

			// Seeding by ring makes the offsets and shades repeat whenever the same ring is
			// rebuilt.
			UnityEngine.Random.seed = r;
			// Three sections per ring at about r+0.667, r+0.333 and r.
			float yOffset = 0.3333f * 2;
			for ( int ringSection = rowsPerRing - 1; ringSection >= 0; --ringSection )
			{
				playhead.Init( r + yOffset );
				yOffset -= 0.3333f;

				TrackServer.Node n = Highway.Instance.GetInterpolatedNode( playhead );

				Vector3 nodePos = n.pos;
				Quaternion nodeRot = n.rot;
				Vector3 upRot = n.rot * Vector3.up;

				for ( int serial = 0; serial < cubesPerRow; ++serial )
				{
					// Column 0 sits at -waterWidth and the last at +waterWidth; with 11.25 and 32
					// cubes the spacing is 22.5/31, about 0.73.
					Vector3 offset = new Vector3( ( -waterWidth ) + ( serial / cubesPerRowSub ) * ( waterWidth * 2 ), 0, 0 ); // width scaled across
					uncompressedHeights[ cubeID ] = nodePos.y;
					if ( fixedPositions )
					{
						randomHeightOffsets[ cubeID ] = UnityEngine.Random.Range( -0.15f, 0.15f );
					}
					else
					{
						randomHeightOffsets[ cubeID ] = UnityEngine.Random.Range( -0.05f, 0.05f );
					}

					// The random offset is baked into the position and the stored value zeroed, so
					// UpdateChunk subtracts 0.
					offset.y += randomHeightOffsets[ cubeID ];
					randomHeightOffsets[ cubeID ] = 0;
					if ( !fixedPositions )
					{
						// This -9 is balanced by the +9 UpdateChunk adds to the height before
						// encoding.
						offset.y -= 9.0f; // start off at surface of water
					}

					offset = nodeRot * offset;

					Vector3 p = nodePos + offset;

					// Grey shade between the game's minimum darkness and 1, used for both colours
					// passed to the cube.
					float val = UnityEngine.Random.Range( minWaterDarkness, 1.0f );
					val = Mathf.Min( 1.0f, Mathf.Max( val, minWaterDarkness ) );
					Color diffuse = new Color( val, val, val );

					if ( fixedPositions )
					{
						cc.AddOneUVs_CallBeforeAddOne( isAJumpableRing ? uvCubeTopJumpable : uvCubeTop , uvCubeBottom );
					}

					cc.AddOne( p, nodeRot, cubeScale, diffuse, diffuse, upRot );

					++cubeID;
				}
			}
		}

		WaveChunk output;
		// Reuse path: the slot's existing mesh receives the new vertices and its bounds are
		// recomputed.
		if ( !wasFakeBuild )
		{
			if ( preBuildMeshes )
			{
				Logger.LogError( "Watercube updating for first time, but that shouldn't happen" );
			}

			output = waveChunks[ chunkID ];
			output.mesh.vertices = cc.GetVertices();
			cc.FakeBake();
			output.mesh.RecalculateBounds();
		}
		else
		{
			output = new WaveChunk();
			cc.Bake();
			output.mesh = cc.GetMesh();
			// Prebuilt chunks further apart than numChunksToRender share a material and its
			// position texture.
			output.mat = mats[ chunkID % numChunksToRender ];

			if ( !fixedPositions )
			{
				output.posTex = ( Texture2D )output.mat.GetTexture( "_PosTex" );
			}
		}
		output.startRing = startRing;
		output.endRing = endRing;
		output.uncompressedHeights = uncompressedHeights;
		output.randomHeightOffsets = randomHeightOffsets;

		return output;
	}

	/// <summary>
	/// Clears red and sets blue to 0.1 in the scratch buffer, uploads it and marks the chunk so
	/// this runs only once. Green keeps whatever posPix held.
	/// </summary>
	private void ResetChunkTexture( int chunkID )
	{
		WaveChunk chunk = waveChunks[ chunkID ];
		for ( int i = 0; i < posPix.Length; ++i )
		{
			posPix[ i ].r = 0;
			posPix[ i ].b = 0.1f; // blue is the texture's lookup height
		}

		waveChunks[ chunkID ].posTex.SetPixels( posPix );
		waveChunks[ chunkID ].posTex.Apply();
		hasChunkInitializedTexture[ chunkID ] = true;
	}

	/// <summary>
	/// Draws one chunk at the origin, then again at each clone offset, on the configured layer.
	/// </summary>
	private void RenderChunk( int chunkID )
	{
		if ( !hasChunkInitializedTexture[ chunkID ] && !fixedPositions )
		{
			ResetChunkTexture( chunkID );
		}

		// Highway tint overrides the material colour each draw, keeping the alpha from the last
		// tint message.
		if ( waterTint_Highway )
		{
			Color swatch = GlobalColors.HighwayColor;
			swatch.a = highwayTinted_alpha;
			waveChunks[ chunkID ].mat.color = swatch;
		}

		Graphics.DrawMesh( waveChunks[ chunkID ].mesh, Vector3.zero, Quaternion.identity, waveChunks[ chunkID ].mat, layer );
		if ( waterclones != null )
		{
			for ( int a = 0; a < waterclones.Length; ++a )
			{
				Graphics.DrawMesh( waveChunks[ chunkID ].mesh, waterclones[ a ], Quaternion.identity, waveChunks[ chunkID ].mat, layer );
			}
		}
	}

	public int GetNumRingsPerChunk()
	{
		return nmRings;
	}

	/// <summary>
	/// Rewrites every cube's pixel in the chunk from the current wave height, wake and jump data,
	/// adds traffic wakes, and uploads the result. Cube indices must follow CreateWaveChunk's
	/// order.
	/// </summary>
	private void UpdateChunk( int chunkID, int iCurrentRing )
	{
		// With fixed positions or time scale below 0.9, the texture keeps its last contents.
		if ( fixedPositions || Time.timeScale < 0.9f ) { return; }

		int cubeID = 0;
		startRing = waveChunks[ chunkID ].startRing;
		endRing = waveChunks[ chunkID ].endRing;
		float[] uncompressedHeights = waveChunks[ chunkID ].uncompressedHeights;
		float[] randomHeightOffsets = waveChunks[ chunkID ].randomHeightOffsets;

		bool isWakeRunning = wakeWaves.GetIsRunning();
		float distanceFromWake = 0;
		float ringPos = SongSync.Playhead.ringPos;

		bool isAJumpableRing = false;

		bool useJumpMarkers = CharacterManager.Instance.GetIsUsingJumpMarkers();

		TrackServer.Node[] rings = Highway.Instance.rings;
		float blueBase = 0.15f;
		for ( int r = endRing - 1; r >= startRing; --r )
		{
			isAJumpableRing = false;
			float jumpSecs = rings[ r ].jumpSeconds;
			float jumpSecsPerUnit = 5; // number of seconds represented by 1.0
			// Jump seconds map to red at 1.2 per 5 seconds: 2.5 s gives 0.6, and 5 s or more gives
			// 1.2.
			float jumpClamp = Mathf.Clamp01( jumpSecs / jumpSecsPerUnit );
			float redBase = 0;
			redBase = jumpClamp * 1.2f;

			// Rings at or behind the playhead get blue 0.25. Ahead, blue falls to 0.1 over 20
			// rings, so 10 rings ahead gives 0.175.
			if ( r <= iCurrentRing )
			{
				blueBase = 0.25f;
			}
			else
			{
				float ringAway = r - iCurrentRing;
				float ringDistClamp = 1.0f - Mathf.Clamp01( ringAway / 20.0f );
				blueBase = 0.1f + ( 0.15f * ringDistClamp );
			}

			if ( useJumpMarkers && jumpSecs > 1.5f )
			{
				isAJumpableRing = true;
			}
			bool isCloseToWakeRing = false;
			bool isCloseToLighterWakeRing = false;
			// The wake covers rings up to 5 past the playhead; the next two rings get the lighter
			// wake, and both are off unless WakeWaves runs.
			if ( r < iCurrentRing + 6 )
			{
				isCloseToWakeRing = true;
			}
			if ( !isCloseToWakeRing && r < iCurrentRing + 8 )
			{
				isCloseToLighterWakeRing = true;
			}

			if ( !isWakeRunning )
			{
				isCloseToWakeRing = false;
				isCloseToLighterWakeRing = false;
			}

			float yOffset = 0.3333f * 2;
			for ( int ringSection = rowsPerRing - 1; ringSection >= 0; --ringSection )
			{
				int eOrO = ringSection % 2;

				float myRing = r + yOffset;
				playhead.Init( myRing );
				yOffset -= 0.3333f;

				// Distance of this section behind a point six rings ahead of the playhead; the
				// crest test compares it with wakePeakDistances.
				distanceFromWake = ringPos + 6 - myRing;
				float redFactor = Mathf.Clamp01( distanceFromWake / 3.0f );

				TrackServer.Node interpN = Highway.Instance.GetInterpolatedNode( playhead );
				float waveHeight = Highway.Instance.GetWavingWaterHeight( playhead.ringPos, 0.5f ); // use playhead.RingPos with fraction, because it's SO EXPENSIVE and we save 3x the calls!

				for ( int serial = 0; serial < cubesPerRow; ++serial )
				{
					float movementMultiplier = 0;
					// Column weight is 1 at the edges and 1/16 at the two centre columns (15 and
					// 16), so the middle barely follows the wave.
					if ( serial >= 16 )
					{
						movementMultiplier = ( 31 - serial ) / 16.0f;
					}
					else
					{
						movementMultiplier = serial / 16.0f;
					}
					movementMultiplier = 1.0f - movementMultiplier;

					// Rise over the built height, scaled by 1.5 and the column weight, then
					// shifted by 9; encoded at 0.05 per unit, so 9 gives 0.45.
					float yAddTot = waveHeight - uncompressedHeights[ cubeID ];
					yAddTot *= 1.5f * movementMultiplier;
					float yAddFull = yAddTot;
					yAddTot += 9.0f;

					float distanceFromMidBarrell = Mathf.Abs( distanceFromWake - wakePeakDistances[ serial ] );

					bool wereWaves = false;
					bool didLocalLight = false;
					if ( isCloseToWakeRing )
					{
						float lightDiff = ( yAddTot - randomHeightOffsets[ cubeID ] ) * 0.05f;
						// Within 3 units of the column's crest, brightness grows toward the crest,
						// scaled down inside the first 6 units of distance.
						if ( distanceFromMidBarrell < 3 )
						{
							wereWaves = true;

							float midCloseness = 1.0f - ( distanceFromMidBarrell / 3.0f );
							float temp = 1;
							if ( distanceFromWake < 6 )
							{
								temp = distanceFromWake / 6;
							}
							lightDiff = ( redBase + ( midCloseness * temp ) + yAddTot - randomHeightOffsets[ cubeID ] ) * 0.05f;
						}

						// Fixed columns (5, 6, 25, 26 narrow; 8, 9, 22, 23 wide) get red 0.8
						// throughout the wake rings.
						if (
							( !wideWater && ( serial == 5 || serial == 6 ||
							serial == 25 || serial == 26 ) ) ||
							( wideWater && ( serial == 8 || serial == 9 ||
							serial == 22 || serial == 23 ) ) )
						{
							posPix[ cubeID ] = new Color( 0.8f, lightDiff, blueBase );
							wereWaves = true; // hard uses this value!
						}
						else
						{
							posPix[ cubeID ] = new Color( 0, lightDiff, blueBase );
						}
					}

					if ( isCloseToLighterWakeRing )
					{
						// With 32 columns this selects 4..7 and 24..27, which randomly flash light
						// 5% of the time or lighter 15% of the time.
						if ( ( serial > 3 && serial < 8 ) ||
							( serial > ( cubesPerRow - 9 ) && serial < ( cubesPerRow - 4 ) ) )
						{
							didLocalLight = true;
							float random = UnityEngine.Random.Range( 0, 1.0f );
							if ( random > 0.95f )
							{
								posPix[ cubeID ].r = light_ForJumpMarks;
							}
							else if ( random > 0.8f )
							{
								posPix[ cubeID ].r = lighter;
							}
							posPix[ cubeID ].g = yAddTot * 0.05f;
							posPix[ cubeID ].b = blueBase;
						}
					}

					// Cubes untouched by the wake take red from, in order: jump marking, an edge
					// column, or wave height against the two white-cap thresholds.
					if ( !wereWaves && !didLocalLight )
					{
						if ( isAJumpableRing )
						{
							posPix[ cubeID ].r = light_ForJumpMarks;
						}
						else if ( serial == 0 || serial == cubesPerRow - 1 )
						{
							posPix[ cubeID ].r = lighter;
						}
						else if ( yAddFull > whiteCapThresholdLighter )
						{
							posPix[ cubeID ].r = lighter;
						}
						else if ( yAddFull > whiteCapThreshold )
						{
							posPix[ cubeID ].r = light;
						}
						else
						{
							posPix[ cubeID ].r = 0;
						}
						posPix[ cubeID ].g = yAddTot * 0.05f;
						posPix[ cubeID ].b = blueBase;
					}
					++cubeID;
				}
			}
		}

		wakeBehindTraffic = true;
		// Runs only for chunks overlapping the playhead's next 75 rings while traffic blocks are
		// shown.
		if ( wakeBehindTraffic && !trafficManager.hideBlocks &&
			endRing >= iCurrentRing && startRing < iCurrentRing + 75 )
		{
			TrafficManager.ActiveBlock[] traffic = trafficManager.GetActiveTraffic();
			if ( traffic != null )
			{
				for ( int i = 0; i < traffic.Length; ++i )
				{
					// Rounds to the nearest ring: 41.6 gives 42.
					int trafficRing = ( int )Mathf.Floor( traffic[ i ].ringPos + 0.5f );
					if ( trafficRing < endRing )
					{
						int pastTrafficRing = trafficRing - 3;
						// Needs the three rings behind the block to lie inside this chunk:
						// trafficRing must be below endRing and more than 3 above startRing.
						if ( pastTrafficRing - startRing > 0 )
						{
							float fillAmt = 0;
							int serialStart = 14;
							int serialEnd = 17;
							float serialCenter = 15.5f;

							bool doIt = true;
							// Lanes -1, 0 and 1 map to column groups 10..13, 14..17 and 18..21;
							// any other lane is skipped.
							switch ( traffic[ i ].lane )
							{
								case -1:
									serialCenter = 11.5f;
									serialStart = 10;
									serialEnd = 13;
									break;
								case 1:
									serialCenter = 19.5f;
									serialStart = 18;
									serialEnd = 21;
									break;
								case 0:
									serialCenter = 15.5f;
									serialStart = 14;
									serialEnd = 17;
									break;
								default:
									doIt = false;
									break;
							}
							if ( doIt )
							{
								// Index of the first cube of ring trafficRing in descending cube
								// order: for endRing 84 and trafficRing 50, that is 33 × 96 =
								// 3168.
								cubeID = ( endRing - trafficRing - 1 ) * rowsPerRing * cubesPerRow;
								int extraLightCubeID = cubeID;
								float distCounter = 0;
								for ( int r = trafficRing - 1; r >= pastTrafficRing; --r )
								{
									for ( int ringSection = rowsPerRing - 1; ringSection >= 0; --ringSection )
									{
										for ( int serial = 0; serial < cubesPerRow; ++serial )
										{
											if ( serial >= serialStart && serial <= serialEnd )
											{
												float random = UnityEngine.Random.Range( 0, 1.0f );
												if ( random > 0.99f )
												{
													posPix[ extraLightCubeID ].r = light_ForJumpMarks;
												}
												else if ( random > 0.75f )
												{
													posPix[ extraLightCubeID ].r = lighter;
												}
											}
											++extraLightCubeID;
										}

										// Green is raised where a column's distance from the lane
										// centre is near 0.45 × fillAmt. Because fillAmt grows
										// each section, the raised band spreads outward behind the
										// block.
										for ( float serial = 0; serial < cubesPerRow; ++serial )
										{
											float diff = Mathf.Abs( serial - serialCenter );
											float clamped = 1.0f - Mathf.Clamp01( Mathf.Abs( diff - ( 0.45f * fillAmt ) ) );

											posPix[ cubeID ].g += 0.01f * ( clamped );
											++cubeID;
										}
										++fillAmt;

									}
								}
							}
						}
					}
				}
			}
		}

		// The whole buffer is uploaded to this chunk's own texture.
		waveChunks[ chunkID ].posTex.SetPixels( posPix );
		waveChunks[ chunkID ].posTex.Apply();
	}

	private float[] spectrum;
	/// <summary>
	/// Keeps a peak-held 16-band spectrum that falls by spectrumFalloffSpeed per second but never
	/// below the fresh value, mirrored into 32 entries.
	/// </summary>
	private void GetSpectrum()
	{
		if ( spectrum == null ) { spectrum = new float[ 32 ]; }
		float[] fresh = Music.Instance.GetFFT16();
		for ( int a = 0; a < 16; ++a )
		{
			if ( fresh[ a ] >= spectrum[ a ] )
			{
				spectrum[ a ] = fresh[ a ];
			}
			else
			{
				float newVal = spectrum[ a ] - ( spectrumFalloffSpeed * ( Time.deltaTime ) );
				spectrum[ a ] = Mathf.Max( newVal, fresh[ a ] );
			}
		}
		for ( int a = 16; a < 32; ++a )
		{
			// Entry a copies entry 31-a, so 16 copies 15 and 31 copies 0.
			spectrum[ a ] = spectrum[ Mathf.Abs( a - 31 ) ];
		}
	}

	/// <summary>
	/// Update resumes its search here, so chunks already passed are not scanned again.
	/// </summary>
	private int previousFirstChunk;
	private void Update()
	{
		if ( !builtChunks ) { return; }

		int currentRing = SongSync.Playhead.iCurrentRing;
		// Chunks starting at or before this ring are finished. With playhead 200, 40 and 84-ring
		// chunks it is 76, so the chunk at 0 is released and the chunk at 84 comes first.
		int clearRing = currentRing - minPassedRingsToCubify - nmRings;

		int firstChunk = 0;
		for ( int c = previousFirstChunk; c < totalChunksInSong; ++c )
		{
			int neededChunk = c;
			if ( !preBuildMeshes ) { neededChunk = c % numChunksToRender; }
			if ( waveChunks[ neededChunk ].startRing <= clearRing )
			{
				//Wave chunks aren't all in memory, so nothing to clean.
				if ( preBuildMeshes )
				{
					// Cleanup runs on a copy of the struct, so the copy is stored back.
					WaveChunk cleaned = waveChunks[ neededChunk ];
					cleaned.Cleanup();
					waveChunks[ neededChunk ] = cleaned;
				}
			}
			else
			{
				firstChunk = c;
				break;
			}
		}

		previousFirstChunk = firstChunk;

		int lastChunk = firstChunk + numChunksToRender;
		lastChunk = Mathf.Min( totalChunksInSong, lastChunk );
		int renderQueueModifier = 0;
		// The farthest chunk gets the lowest queue: with 3500 and 4 chunks, the last is 3496 and
		// the first 3499.
		int remadeRenderQueueBase = renderQueue - numChunksToRender;
		for ( int i = lastChunk - 1; i >= firstChunk; --i )
		{
			int neededChunk = i;
			if ( !preBuildMeshes ) { neededChunk = i % numChunksToRender; }
			waveChunks[ neededChunk ].mat.renderQueue = remadeRenderQueueBase + renderQueueModifier++;
			// A pooled slot still holding an older chunk is rebuilt for chunk i before use.
			if ( waveChunks[ neededChunk ].startRing != i * nmRings )
			{
				waveChunks[ neededChunk ] = CreateWaveChunk( i * nmRings, neededChunk );
			}

			// Chunks ending at least two rings behind the playhead are updated if close enough
			// ahead, and drawn.
			if ( waveChunks[ neededChunk ].endRing >= ( currentRing - 2 ) )
			{
				if ( waveChunks[ neededChunk ].startRing < currentRing + minForwardRingsToCubeDance )
				{
					UpdateChunk( neededChunk, currentRing );
				}

				RenderChunk( neededChunk );

			}
			else if ( surfer.isJumping )
			{
				RenderChunk( neededChunk );
			}
		}
	}
}
