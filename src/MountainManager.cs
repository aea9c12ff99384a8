/*
 * Keeps a pool of randomly chosen mountain prefabs placed beside the track ahead of the player in
 * the mountains environment. HighwayBuilt_LateOne supplies the ring array, which must arrive
 * before GameplayStart because OnGameplayStart builds the pool (destroying any earlier one) and
 * ends with RepositionAll. RepositionAll moves each object that has fallen more than 500 rings
 * behind the playhead to a ring further along, advancing a shared cursor by a random spacing.
 * After the intro fly-in it repeats on a timer. A placement is retried while raycasts along the
 * track hit the object's mesh collider, and the object is hidden once the tries run out.
 */
using UnityEngine;

public class MountainManager : MonoBehaviour
{
	public int num = 40;

	public float updateCheckInterval_Seconds = 4.4f;

	public Object[] prefabs;

	public Vector3 minOffset;

	public Vector3 maxOffset;

	public int minRingSpacing = 100;

	public int maxRingSpacing = 400;

	public Vector3 prefabReplacementScale;

	public int prefabReplacementRenderLayer = -1;

	private TrackServer.Node[] rings;

	private Transform[] transforms;

	private GameObject[] buildingGOs;

	private Renderer[] buildingRenderers;

	/// <summary>
	/// Ring each pool object sits at; -10000 marks an object never placed, so the first pass always
	/// moves it.
	/// </summary>
	private int[] objectRings;

	/// <summary>
	/// Placement cursor that only moves forward; each moved object lands one random spacing past
	/// the previous one.
	/// </summary>
	private int currRing;

	private bool pastEnd;

	private void OnEnable()
	{
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
		Messenger.AddListener("PlayerLanded", OnPlayerLanded);
		Messenger.AddListener("PlayerCrashLanded", OnPlayerCrashLanded);
		Messenger.AddListener("IntroFlyinComplete", OnIntroFlyinComplete);
	}

	private void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
		Messenger.RemoveListener("PlayerLanded", OnPlayerLanded);
		Messenger.RemoveListener("PlayerCrashLanded", OnPlayerCrashLanded);
		Messenger.RemoveListener("IntroFlyinComplete", OnIntroFlyinComplete);
		CancelInvoke();
	}

	private void OnPlayerLanded()
	{
		MoveSpawnPointUp();
	}

	private void OnPlayerCrashLanded()
	{
		MoveSpawnPointUp();
	}

	private void MoveSpawnPointUp()
	{
	}

	private void OnGameplayStart()
	{
		Object[] array = null;
		// Any other environment disables the manager, which also stops TimedUpdate from
		// repositioning anything.
		array = ((!(Game.Instance.environment == "mountains")) ? null : prefabs);
		if (array == null)
		{
			base.enabled = false;
			return;
		}
		if (buildingGOs != null)
		{
			for (int j = 0; j < buildingGOs.Length; j++)
			{
				if (buildingGOs[j] != null)
				{
					Object.Destroy(buildingGOs[j]);
				}
			}
		}
		transforms = new Transform[num];
		objectRings = new int[num];
		buildingGOs = new GameObject[num];
		buildingRenderers = new Renderer[num];
		currRing = 0;
		pastEnd = false;
		for (int i = 0; i < num; i++)
		{
			int num2 = Random.Range(0, array.Length);
			GameObject gameObject = (GameObject)array[num2];
			buildingGOs[i] = (GameObject)Object.Instantiate(gameObject, Vector3.zero, gameObject.transform.rotation);
			transforms[i] = buildingGOs[i].transform;
			// A zero replacement scale and a negative layer leave the prefab's own scale and layer
			// in place.
			if (prefabReplacementScale != Vector3.zero)
			{
				transforms[i].localScale = prefabReplacementScale;
			}
			if (prefabReplacementRenderLayer >= 0)
			{
				buildingGOs[i].layer = prefabReplacementRenderLayer;
			}
			transforms[i].parent = base.transform;
			buildingRenderers[i] = buildingGOs[i].GetComponent<Renderer>();
			objectRings[i] = -10000;
		}
		RenderDuplicates renderDuplicates = base.gameObject.GetComponent<RenderDuplicates>();
		if (renderDuplicates != null)
		{
			renderDuplicates.Init();
		}
		RepositionAll();
	}

	private void OnIntroFlyinComplete()
	{
		if (base.enabled)
		{
			RepositionAll();
			CancelInvoke();
			// Runs once at once, then every updateCheckInterval_Seconds; CancelInvoke keeps
			// repeats from stacking across several fly-ins.
			InvokeRepeating("TimedUpdate", 0f, updateCheckInterval_Seconds);
		}
	}

	private void OnHighwayBuilt_LateOne(TrackServer.Node[] rings)
	{
		this.rings = rings;
	}

	private void TimedUpdate()
	{
		if (base.enabled)
		{
			RepositionAll();
		}
	}

	private bool CollidesWithTrack(GameObject go, int startRing)
	{
		MeshCollider meshCollider = go.GetComponent<MeshCollider>();
		// The track is sampled as segments 50 rings long, and startRing is raised to at least 50
		// so that i - 50 never goes negative.
		int num = 50;
		startRing = Mathf.Max(startRing, num);
		RaycastHit hit = default(RaycastHit);
		for (int i = startRing; i < rings.Length; i += num)
		{
			Vector3 pos = rings[i - num].pos;
			Vector3 vector = rings[i].pos - pos;
			float num2 = Vector3.Magnitude(vector);
			Ray ray = new Ray(rings[i - num].pos, Vector3.Normalize(vector));
			// MeshCollider.Raycast tests only this object's collider, so other scene geometry
			// cannot cause a hit.
			if (meshCollider.Raycast(ray, out hit, num2))
			{
				return true;
			}
		}
		return false;
	}

	private void RepositionAll()
	{
		int iCurrentRing = SongSync.Playhead.iCurrentRing;
		if (pastEnd || currRing >= rings.Length)
		{
			return;
		}
		Vector3 zero2 = Vector3.zero;
		for (int i = 0; i < num; i++)
		{
			// Objects ahead of the playhead or fewer than 500 rings behind it stay where they are.
			if (objectRings[i] >= iCurrentRing - 500)
			{
				continue;
			}
			// E.g. a cursor at 1000 with spacing 100..400 moves to 1100..1399, since the integer
			// Random.Range excludes its maximum.
			currRing += Random.Range(minRingSpacing, maxRingSpacing);
			if (currRing >= rings.Length)
			{
				// Past the last ring the object goes on the final ring and pastEnd stops all later
				// repositioning.
				pastEnd = true;
				currRing = rings.Length - 1;
			}
			currRing = Mathf.Max(0, currRing);
			int attempts = 0;
			do
			{
				// The x offset goes randomly left or right of the ring, while z is fixed at
				// minOffset.z.
				zero2.x = ((!(Random.Range(0f, 1f) > 0.5f)) ? (-1f) : 1f) * Random.Range(minOffset.x, maxOffset.x);
				zero2.y = Random.Range(minOffset.y, maxOffset.y);
				zero2.z = minOffset.z;
				// The offset is turned about world up by the ring's rotVector.x degrees.
				zero2 = Quaternion.AngleAxis(rings[currRing].rotVector.x, Vector3.up) * zero2;
				transforms[i].position = rings[currRing].pos + zero2;
				objectRings[i] = currRing;
				attempts++;
			}
			while (CollidesWithTrack(buildingGOs[i], iCurrentRing) && attempts <= 11);
			if (attempts > 11)
			{
				buildingRenderers[i].enabled = false;
			}
			else
			{
				buildingRenderers[i].enabled = true;
			}
		}
	}
}
