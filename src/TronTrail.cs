/*
 * Builds a ribbon mesh that trails offsetOrigin and has width only while sizeScaler is non-zero.
 * Trail points sit in a ring buffer of sections. The head is rewritten each frame and steps
 * backwards once it has moved far enough, so reading forward from head goes from newest to oldest.
 * Each frame every point is also dragged along with most of origin's movement. For non-rival
 * trails, any landing sets sizeScaler to 0, collapsing the trail.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
public class TronTrail : MonoBehaviour
{
	class TronTrailSection
	{
		public Vector3 point = new Vector3(0, 0, 0);
		public Vector3 upDir = new Vector3(0, 1, 0);
		/// <summary>
		/// Only sections that have held the head get width. The rest sit on the tail point with
		/// zero width.
		/// </summary>
		public bool hasBeenHead = false;
	};
	
	public Transform origin;
	public Transform offsetOrigin;
	public float startHeight = 2.0f;
	public float endHeight = 2.0f;
	public int sectionCount = 50;
	public float minDistance = 0.1f;
	public float keepUpRate = 0.95f;
	public float minDistForNewNode = 0.5f;
	public Color startColor = Color.white;
	public Color endColor = new Color(1, 1, 1, 0.0f);
	public bool alwaysUp = false;
	public bool isRival = false;
	
	private int head;
	private Vector3 lastPermanentHeadPos = new Vector3(0, 0, 0);
	private Vector3 vLastPos;
	
	private Mesh mesh;
	private float[] heights;
	
	private Color originalStartColor;
	private Color originalEndColor;
	
	TronTrailSection[] sections;
	
	// Geometry arrays
	Vector3[] vertices;
	Color[] colors;
	Vector2[] uv;
	int[] triangles;
	
	// Current working section
	TronTrailSection currentSection;
	
	bool gameStarted;
	bool isJumping;
	
	float sizeScaler;
	float prevSizeScaler;
	
	int tail;
	
	// Use this for initialization
	public void Start ()
	{
		originalStartColor = startColor;
		originalEndColor = endColor;
		
		// These override the inspector values before the buffers are sized, so the trail always
		// has 100 sections.
		sectionCount = 100;
		minDistForNewNode = 0.01f;
		keepUpRate = 0.93f;
		mesh = ((MeshFilter)GetComponent(typeof(MeshFilter))).mesh;
		
		// Initialize sections
		sections = new TronTrailSection[sectionCount];
		
		for (int i = 0; i < sectionCount; ++i)
		{
			sections[i] = new TronTrailSection();
		}
		
		Build();
	}
	
	void OnEnable()
	{
		
		// On re-enable after Start, every section moves onto offsetOrigin and the head returns to
		// slot 0.
		if( sections != null )
		{
			for (int i = 0; i < sectionCount; i++)
			{
				vLastPos = origin.position;
				sections[i].point = offsetOrigin.position;
				head = 0;
			}
		}
		
		Messenger.AddListener ("GameplayStart", new Callback(OnGameplayStart));
		
		if( !isRival )
		{
			Messenger<float>.AddListener ("PlayerJumped", new Callback<float>(OnPlayerJumped));
			Messenger<int, float>.AddListener ("PlayerLandedFromDistanceTime", new Callback<int, float>(OnPlayerLandedFromDistance));
			Messenger.AddListener ("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
		}
	}
	
	void OnDisable()
	{
		Messenger.RemoveListener ("GameplayStart", new Callback(OnGameplayStart));
		
		if( !isRival )
		{
			Messenger<float>.RemoveListener ("PlayerJumped", new Callback<float>(OnPlayerJumped));
			Messenger<int, float>.RemoveListener ("PlayerLandedFromDistanceTime", new Callback<int, float>(OnPlayerLandedFromDistance));
			Messenger.RemoveListener ("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
		}
	}
	
	
	void OnGameplayStart()
	{
		gameStarted = true;
	}
	
	void OnPlayerJumped(float f)
	{
		isJumping = true;
	}
	
	void OnPlayerLandedOrCrashLanded()
	{
		isJumping = false;
	
		sizeScaler = 0;
	}
	void OnPlayerCrashLanded()
	{
		OnPlayerLandedOrCrashLanded();
	}
	
	void OnPlayerLandedFromDistance(int dist, float time)
	{
		OnPlayerLandedOrCrashLanded();
	}
	
	void Build()
	{
		// Clear Built Mesh.
		mesh.Clear();
		vLastPos = new Vector3(0, 0, 0);
		
		heights = new float[sectionCount];
		float heightRange = endHeight - startHeight;
		for (int i = 0; i < sectionCount; ++i)
		{
			// Heights run linearly from startHeight at index 0 to endHeight at the last index.
			// With 100 sections, startHeight 2 and endHeight 0, index 33 gets 2 - 2*33/99 ≈ 1.33.
			heights[i] = startHeight + (heightRange * ((float)i/(float)(sectionCount-1) ) );
		}

		// Initialize Geometry Arrays
		vertices = new Vector3[sectionCount * 2];
		colors = new Color[sectionCount * 2];
		uv = new Vector2[sectionCount * 2];
		
		// UVs will be static throughout
		for (int i = 0; i < sectionCount; ++i)
		{
			// t stops at (n-1)/n rather than 1, so the last pair gets u 0.99 with 100 sections.
			float t = (float) i / sectionCount;
			uv[i * 2].x = t;
			uv[i * 2].y = 0;
			uv[i * 2 + 1].x = t;
			uv[i * 2 + 1].y = 1;
		}
		
		// Triangles will be static throughout
		triangles = new int[(sectionCount - 1) * 12];
		
		// Each segment between pairs i and i+1 gets its quad in both windings, so the ribbon shows
		// from either side. 99 segments use 1188 indices.
		for (int i = 0; i < sectionCount - 1; i++)
		{
			// Set face up.
			triangles[i * 12] = i * 2;
			triangles[i * 12 + 1] = i * 2 + 1;
			triangles[i * 12 + 2] = i * 2 + 3;
			
			triangles[i * 12 + 3] = i * 2;
			triangles[i * 12 + 4] = i * 2 + 3;
			triangles[i * 12 + 5] = i * 2 + 2;
			
			// Set face down
			triangles[i * 12 + 6] = i * 2;
			triangles[i * 12 + 7] = i * 2 + 2;
			triangles[i * 12 + 8] = i * 2 + 3;
			
			triangles[i * 12 + 9] = i * 2;
			triangles[i * 12 + 10] = i * 2 + 3;
			triangles[i * 12 + 11] = i * 2 + 1;
		}
		
		mesh.vertices = vertices;
		mesh.colors = colors;
		mesh.uv = uv;
		mesh.triangles = triangles;
	}

	public void ResetColors()
	{
	}
	
	public void SetSizeScaler( float scaler )
	{
		sizeScaler = scaler;
	}
	
	public void SetStartColor( Color newColor )
	{
		startColor = newColor;
	}
	
	public void SetEndColor( Color newColor )
	{
		endColor = newColor;
	}
	
	public void LateUpdate()
	{
		// A zero size collapses every vertex onto origin and clears the head flags, so the next
		// trail starts fresh.
		if( sizeScaler == 0 )
		{
			for (int i = 0; i < sectionCount; ++i)
			{
				sections[i].point = origin.position;
				sections[i].hasBeenHead = false;
				vertices[2*i] = sections[i].point;
				vertices[2*i + 1] = sections[i].point;
			}
			
			mesh.vertices = vertices;
			mesh.RecalculateBounds();
		}
		else
		{
			Vector3 offset = origin.position - vLastPos;
			// Moving points by 93 percent of origin's movement lets older points fall slightly
			// behind each frame, stretching the trail out behind the mover.
			offset *= keepUpRate;
			for (int i = 0; i < sectionCount; i++)
			{
				sections[i].point += offset;
			}

			// Update Head Section
			sections[head].point = offsetOrigin.position;
			sections[head].hasBeenHead = true;
			
			// On the first frame with a size, the current head becomes the tail where unused
			// sections gather.
			if( prevSizeScaler == 0 )
			{
				tail = head;
			}
			
			for (int i = 0; i < sectionCount; i++)
			{
				if( sections[i].hasBeenHead == false )
				{
					sections[i].point = sections[tail].point;
				}
			}
			
			if( alwaysUp )
			{
				sections[head].upDir = new Vector3(0, 1, 0);
			}
			else
			{
				sections[head].upDir = offsetOrigin.TransformDirection(Vector3.right);
			}
			
			int metaIt = head;
			
			// Opponent trail uses the highway color
			if( isRival )
			{
				startColor = GlobalColors.HighwayColor;
			}
			
			for (int i = 0; i < sectionCount; ++i)
			{
				currentSection = sections[metaIt];
				float t = (float) i/sectionCount;
				// Each side is offset by half of heights[i] times sizeScaler, so total width is
				// heights[i] * sizeScaler. For example, height 2 and sizeScaler 1.5 give a width
				// of 3.
				Vector3 height = currentSection.upDir * heights[i] * sizeScaler   *    0.5f   *  ( ( currentSection.hasBeenHead == false ) ? 0 : 1);
				vertices[2*i] = currentSection.point - height;
	            vertices[2*i + 1] = currentSection.point + height;
				
				// Set Color
				Color col = Color.Lerp(startColor, endColor, t);
				colors[2*i] = col;
				colors[2*i + 1] = col;

				metaIt++;
				
				if (metaIt >= sectionCount)
				{
					metaIt = 0;
				}
			}
			
			mesh.vertices = vertices;
			mesh.colors = colors;
			mesh.RecalculateBounds();
			
			// Let's check for a new node.
			if (Vector3.Distance(sections[head].point, lastPermanentHeadPos) >= minDistForNewNode)
			{
				lastPermanentHeadPos = sections[head].point;
				head--;
				if (head < 0)
					head = sectionCount - 1;
			}
		}
		
		vLastPos = origin.position;
		
		// Lets the next frame detect the switch from zero to a size.
		prevSizeScaler = sizeScaler;
		
	}
}
