/*
 * Keeps a fixed pool of num building or tree instances and recycles them along the track, so
 * scenery appears ahead of the rider without spawning new objects during play. OnGameplayStart
 * picks the prefab set by environment, instantiates the pool hidden at zero scale and reshapes
 * each pedestal's UVs. OnHighwayBuilt_LateOne stores the ring array, and OnIntroFlyinComplete
 * restores scales and starts a repeating TimedUpdate that calls RepositionAll. RepositionAll reads
 * rings.Length, so the rings must arrive before the intro fly-in completes. A placement that lands
 * near another building, crosses the track or falls inside the main camera's view is hidden and
 * retried on a later pass.
 */
using UnityEngine;

public class CityManager : MonoBehaviour 
{
	[HideInInspector]
	Transform          transform;
	/// <summary>
	/// num is the pool size and the length of every parallel array allocated in OnGameplayStart.
	/// </summary>
	public int num = 40, ringSpacing = 20;
	public Object[] prefabs;
	public Object[] prefabsTrees;
	public float updateCheckInterval_Seconds = 4.4f;
	public Vector3 minOffset, maxOffset;
	public bool colorByTrackLocation;
	public bool usePreVerifiedPositionsOnly = true;
	/// <summary>
	/// Range for Random.Range when choosing how far ahead of the rider to place an object;
	/// maxRingsPlacedAhead also caps how much track CollidesWithTrack tests.
	/// </summary>
	public int minRingsPlacedAhead = 1000, maxRingsPlacedAhead = 4000; 

	TrackServer.Node[] rings;
	Transform[] transforms;
	GameObject[] buildingGOs;
	Renderer[] buildingRenderers;
	Renderer[] pedestalRenderers;
	Vector3[] prefabScales;
	public Vector3 buildingScale;
	/// <summary>
	/// Ring index each pooled object sits at; -10000 marks never placed, and 0 marks a rejected
	/// placement, so both pass the "more than 200 rings behind" test once the rider is past ring
	/// 200.
	/// </summary>
	int[] objectRings;
	int currRing;
	bool pastEnd = false;

	public int buildingLayer = 11;
	public int pedestanLayer = 11;

	void Awake()
	{
		// The field hides the inherited transform property; it is the parent for all spawned
		// instances.
		transform = this.gameObject.transform;
	}

	void OnEnable()
	{
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
		Messenger.AddListener("PlayerLanded", OnPlayerLanded);
		Messenger.AddListener("PlayerCrashLanded", OnPlayerCrashLanded);
		Messenger.AddListener("IntroFlyinComplete", OnIntroFlyinComplete);
	}

	void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
		Messenger.RemoveListener("PlayerLanded", OnPlayerLanded);
		Messenger.RemoveListener("PlayerCrashLanded", OnPlayerCrashLanded);
		Messenger.RemoveListener("IntroFlyinComplete", OnIntroFlyinComplete);
		CancelInvoke();
	}

	void OnPlayerLanded()
	{
		MoveSpawnPointUp();
	}

	void OnPlayerCrashLanded()
	{
		MoveSpawnPointUp();
	}

	void OnGameplayStart()
	{
		// Instantiate objects on start
		Object[] chosenPrefabs = null;
		switch(Game.Instance.environment)
		{
		case "city":
			chosenPrefabs = prefabs;
			break;

		case "palms":
			chosenPrefabs = prefabsTrees;
			break;
		}
		
		// An unrecognised environment disables the component, which also removes its listeners
		// through OnDisable, and the later handlers check enabled.
		if(chosenPrefabs == null)
		{
			enabled = false;
			return;
		}
		transforms = new Transform[num];
		objectRings = new int[num];
		buildingGOs = new GameObject[num];
		buildingRenderers = new Renderer[num];
		pedestalRenderers = new Renderer[num];
		prefabScales = new Vector3[num];
		currRing = 0;

		for(int i = 0; i < num; i++)
		{
			buildingGOs[i] = Instantiate(chosenPrefabs[Random.Range(0, chosenPrefabs.Length)], Vector3.zero, Quaternion.identity) as GameObject;
			
			buildingGOs[i].layer = buildingLayer;
			
			transforms[i] = buildingGOs[i].transform;
			transforms[i].parent = transform;
			// Target scale is the prefab scale multiplied per axis by buildingScale; it is stored
			// and the object shrunk to zero until OnIntroFlyinComplete restores it.
			prefabScales[i] = Vector3.Scale(transforms[i].localScale, buildingScale);
			transforms[i].localScale = Vector3.zero;
			buildingRenderers[i] = buildingGOs[i].GetComponent<Renderer>();
			buildingRenderers[i].enabled = false;

			//make the pedestal animated, too
			GameObject pedestal = transforms[i].GetChild(0).gameObject;
			pedestal.layer = pedestanLayer;
			pedestalRenderers[i] = pedestal.GetComponent<Renderer>();
			pedestalRenderers[i].enabled = false;
			
			MeshFilter mf = pedestal.GetComponent<MeshFilter>();
			// Keeps u and sets v to 1 for vertices above local y 0, else 0, e.g. a vertex at y 2.5
			// with uv (0.3, 0.7) becomes (0.3, 1).
			Vector2[] uvs = new Vector2[mf.mesh.vertices.Length];
			for(int j = 0; j < mf.mesh.vertices.Length; ++j){
				uvs[j] = mf.mesh.uv[j];
				if(mf.mesh.vertices[j].y > 0.0){
					uvs[j].y = 1.0f;
				}else{
					uvs[j].y = 0.0f;
				}
			}
			mf.mesh.uv = uvs;

			objectRings[i] = -10000;
		}
	}

	void OnIntroFlyinComplete()
	{
		if(enabled)
		{
			for(int i = 0; i < num; i++)
			{
				transforms[i].localScale = prefabScales[i];
			}
			RepositionAll();

			// Cancelling first keeps a repeated fly-in event from stacking a second TimedUpdate
			// schedule.
			CancelInvoke();
			InvokeRepeating("TimedUpdate", 0.0f, updateCheckInterval_Seconds);
		}
	}

	void OnHighwayBuilt_LateOne(TrackServer.Node[] rings)
	{
		this.rings = rings;
	}

	void MoveSpawnPointUp()
	{
	}
	
	void TimedUpdate()
	{
		if(enabled)
		{
			RepositionAll();
		}
	}

	/// <summary>
	/// Compares only x and z, so buildings at different heights still collide; 400*400 = 160000 is
	/// the squared radius, so any other pool object within 400 units counts.
	/// </summary>
	bool CollidesWithAnotherBuilding(int k){
		Vector3 p = transforms[k].position;
		p.y = 0;
		for(int i = 0; i < transforms.Length; i++){
			if(i != k){
				Vector3 p2 = transforms[i].position;
				p2.y = 0;
				if(Vector3.SqrMagnitude(p2 - p) < 400*400){
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Walks the track in 50-ring steps, casting a ray from ring i-50 to ring i against the
	/// object's BoxCollider, and reports the first hit. With maxRingsPlacedAhead 4000 the cap is
	/// 2*(4000/50) = 160 segments, about 8000 rings from startRing.
	/// </summary>
	bool CollidesWithTrack(GameObject go, int startRing)
	{
		BoxCollider bc = go.GetComponent<BoxCollider>();
		int skipError = 50;
		int num_raycasts = 2 * (maxRingsPlacedAhead / skipError);
		int raycasts_completed = 0;

		// bugfix: a few cities were spawning underneath the track.
		// this count spans the entire track, unless we limit it to the range of rings that the city is allowed to be in
		startRing = Mathf.Max(startRing, skipError);
		
		RaycastHit hit;
		for(int i = startRing; i < rings.Length; i += skipError)
		{
			Vector3 start = rings[i - skipError].pos;
			Vector3 direction = (rings[i].pos) - start;
			float dist = Vector3.Magnitude(direction);

			Ray ray = new Ray(rings[i - skipError].pos, Vector3.Normalize(direction));
			if(bc.Raycast(ray, out hit, dist))
			{
				return true;
			}

			raycasts_completed++;
			if(raycasts_completed >= num_raycasts)
			{
				break;
			}
		}
		return false;
	}

	/// <summary>
	/// True when either renderer is visible to any camera.
	/// </summary>
	bool IsInView(int i){
		return buildingRenderers[i].isVisible || pedestalRenderers[i].isVisible;
	}

	void RepositionAll()
	{
		int currRider = SongSync.Playhead.iCurrentRing;
		Vector3 newLoc = new Vector3(0, 0, 0);
		if(pastEnd || currRing >= rings.Length){
			return;
		}
		Vector3 offset;
		offset = new Vector3 ();
		for(int i = 0; i < num; i++)
		{
			// Only objects off screen and more than 200 rings behind the rider move, e.g. rider at
			// 1500 moves an object at 1200 but not one at 1350.
			if(!IsInView (i) && objectRings[i] < currRider - 200){
				
				// turn on before calculating new position - otherwise it can calculate position, show on screen, 
				// and not allow position change. will also shift screen a little bit after change, which looks bad
				buildingRenderers[i].enabled = true;
				pedestalRenderers[i].enabled = true;

				// Example: rider 1000 and a roll of 3500 gives ring 4500; with 4000 rings it falls
				// back to 500, behind the rider, and Max keeps it from going negative.
				currRing = currRider + Random.Range(minRingsPlacedAhead, maxRingsPlacedAhead);
				if(currRing >= rings.Length){
					currRing = currRider - 500;
				}
				currRing = Mathf.Max (0, currRing);

				// Picks a random side of the track, with lateral distance between minOffset.x and
				// maxOffset.x; height and forward offset are fixed at the minimums.
				offset.x = (Random.Range(0f, 1f) > 0.5f ? 1 : -1) * Random.Range(minOffset.x, maxOffset.x);
				offset.y = minOffset.y;
				offset.z = minOffset.z;

				// offset it in relation to the looped rotation path
				offset = Quaternion.AngleAxis(rings[currRing].rotVector.x, Vector3.up) * offset;

				transforms[i].position = rings[currRing].pos + offset;
				objectRings[i] = currRing;
				
				if(colorByTrackLocation){
					buildingGOs[i].GetComponent<Renderer>().material.SetColor("_Color", rings[currRing].color);
				}
				

				// Frustum planes are null without a main camera, which skips the on-screen test.
				Plane[] frustum = Camera.main != null ? GeometryUtility.CalculateFrustumPlanes(Camera.main) : null;
				// Each rejection hides the object and sets its ring to 0 so it becomes eligible
				// again on a later pass.
				if(CollidesWithAnotherBuilding(i))
				{
					buildingRenderers[i].enabled = false;
					pedestalRenderers[i].enabled = false;
					
					objectRings[i] = 0;
				}
				else if(CollidesWithTrack(buildingGOs[i], currRider)){
					buildingRenderers[i].enabled = false;
					pedestalRenderers[i].enabled = false;
					
					objectRings[i] = 0;
				}
				else if(frustum != null && (GeometryUtility.TestPlanesAABB(frustum, buildingRenderers[i].bounds) || GeometryUtility.TestPlanesAABB(frustum, pedestalRenderers[i].bounds)))
				{
					buildingRenderers[i].enabled = false;
					pedestalRenderers[i].enabled = false;
					
					objectRings[i] = 0;
				}
			}
		}
	}
}
