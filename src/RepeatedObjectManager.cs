using UnityEngine;

/// <summary>
/// Spawns n copies of the specified prefab, and sets the position/rotation so it goes in
/// the specific nodes in the highway (left side, middle, right side). 
/// 
/// Note: a ring can have 1 or more nodes. This lets us have up to 3 objects
/// per ring.
/// </summary>
public class RepeatedObjectManager : MonoBehaviour 
{
	public GameObject prefab;
	
	int numRendered = 5;				// How many copies will be rendered at a time.
	int nodesBehindToRecycle = 10;		// How far behind the surfer should we be before recycling the block to another node.
	
	int[] nodes;						// The node numbers we'll be placing objects in.
	Vector3[] offsets;					// The optional offsets to place this guy
	Vector3[] scales;					// The scale of this guy
	Vector3[] rotAngles;				// The euler angles of each node
	
	GameObject[] instances;				// The gameobjects in the scene
	int[] assignedNodes;				// The nodes each gameobject in the scene is set to go to
	int nextID = 0;
	
	bool inited = false;
	
	public void Init(GameObject prefab1, int count, int backNodesRendered, int[] nodes1, 
		Vector3[] offsets1 = null, Vector3[] scales1 = null, Vector3[] rots1 = null)
	{
		prefab = prefab1;
		numRendered = count;
		nodesBehindToRecycle = backNodesRendered;
		nodes = nodes1;

		offsets = offsets1;
		if(offsets == null || offsets.Length < nodes.Length)
		{
			offsets = new Vector3[nodes.Length];
		}

		scales = scales1;
		if(scales == null || scales.Length < nodes.Length)
		{
			scales = new Vector3[nodes.Length];
			for(int i = 0; i < scales.Length; i++)
				scales[i] = Vector3.one;
		}

		rotAngles = rots1;
		if(rotAngles == null || rotAngles.Length < nodes.Length)
		{
			rotAngles = new Vector3[nodes.Length];
		}

		nextID = 0;
		assignedNodes = new int[numRendered];
		instances = new GameObject[numRendered];

		for(int i = 0; i < numRendered; i++)
		{
			assignedNodes[i] = -1;
			instances[i] = (GameObject)Instantiate(prefab);
			instances[i].SetActive(true);
			instances[i].transform.parent = transform;
		}
		
		prefab.SetActive(false);
		
		UpdatePositionsIfNeeded();
		
		inited = true;
	}
	
	void UpdatePositionsIfNeeded()
	{
		int currentRing = SongSync.Playhead.iCurrentRing;

		for(int i = 0; i < numRendered; i++)
		{
			if((assignedNodes[i] < 0 || currentRing - assignedNodes[i] > nodesBehindToRecycle) && nextID < nodes.Length)
			{
				GameObject go = instances[i];

				int assignedNode = nodes[nextID];
				if(assignedNode < Highway.Instance.rings.Length)
				{
					TrackServer.Node n = Highway.Instance.rings[assignedNode];

					go.transform.position = n.pos + offsets[nextID];
					go.transform.localScale = scales[nextID];
					go.transform.rotation = Quaternion.Euler(rotAngles[nextID]);

					assignedNodes[i] = assignedNode;
					nextID++;
				}
			}
		}
	}
	
	void Update()
	{
		if(!inited)
			return;
		
		UpdatePositionsIfNeeded();
	}
}
