/*
 * Pools a fixed number of scenery objects and keeps placing them beside the track ahead of the
 * song playhead. Init runs from the first Update: it instantiates numrendered random prefabs,
 * hidden and parented here, with optional BoxColliders. It then starts a coroutine that calls
 * PositionAll every 1.5 seconds. PositionAll recycles each hidden or off-screen object that has
 * fallen far enough behind the playhead. It picks a ring ahead and an offset from offsetPairs
 * turned to the ring's heading. If the spot overlaps another object, crosses the track rays or is
 * already visible, the object is hidden again for a later pass.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/*
 * 	Tree rendering script. Copy/paste from bushes to get bushes.
 * 
 * 	To use this, attach it to an EMPTY gameobject (empty functions more as a system than an object).
 * 	You can type in your own "min" and "max" spacings in the inspector, as well as tweaking what trees it uses.
 */

public class Forest : MonoBehaviour {
	/// <summary>
	/// Both spacings are counts of track rings added to a ring index, not world distances;
	/// maxspacing also sets how far CollidesWithTrack looks ahead.
	/// </summary>
	public int minspacing = 1000;    			// The min distance between each tree.
	public int maxspacing = 3000; 				// The max distance between each tree.
	public List<GameObject> treePrefabs; 		// A list of GameObjects currently used as trees.
	/// <summary>
	/// The collider added in Init is what CollidesWithAnotherTree and CollidesWithTrack read.
	/// </summary>
	public bool collisiontest = true;	 		// A custom simple collision test between trees.
	public List<SceneManager.V3Pair> offsetPairs; // A list of min and max spacings per Vector3. currOffset allows you to count through them sequentially or randomly (Use with High Center of Mass test)
	public string trackpositioncolorproperty;	// If set as a string, any tree can get the "Position" of the track ring they're based off of.  (See Dissolve Color examples!)
	/// <summary>
	/// Any value other than "random" counts as sequential.
	/// </summary>
	public string objectorder;					// Can set to "random" or "sequential"  Sequential does not always really work.
	public string offsetorder;					// Same as objectorder but separate (So you could have sequential offsets with random objects, etc.)
	public int maxnodedistancebehind = 200;		// The max track nodes a tree can be behind the current track position before it should be deleted and reused again.  (Again, works nice with High Center of Mass Shader).  Smaller = more performance before they have to respawn based on where we are on the track.
	public int numrendered = 50;				// How many trees we create and reuse again.

	private enum PlacementOrder {random, sequential};
	private PlacementOrder order = PlacementOrder.sequential;
	private PlacementOrder offsetOrder = PlacementOrder.sequential;
	
	struct Tree
	{
		public GameObject go;
		/// <summary>
		/// Ring index of the last placement; -99999 marks an unplaced object, which always passes
		/// the distance-behind cutoff.
		/// </summary>
		public int ring;
	}
	
	Tree[] trees;
	
	/// <summary>
	/// In sequential order, each placement advances from this value, so objects march forward along
	/// the track.
	/// </summary>
	int currRing; // Based on our last assigned ring that we're placing this tree on
	int currOffset;

	/// <summary>
	/// Set once placement runs past the last ring; from then on PositionAll returns at once.
	/// </summary>
	bool pastEnd = false;
	bool initialized;
	

	
	void Init()
	{
		if ( objectorder == "random" )
			order = PlacementOrder.random;
		else
			order = PlacementOrder.sequential;
		
		if ( offsetorder == "random" )
			offsetOrder = PlacementOrder.random;
		else
			offsetOrder = PlacementOrder.sequential;
		
		trees = new Tree[numrendered];
		
		for (int i=0; i<numrendered; i++)
		{
			// The prefab is chosen at random whatever objectorder says.
			trees[i].go = (GameObject)GameObject.Instantiate( treePrefabs[Random.Range(0,treePrefabs.Count)] ); // Random trees in list
			
			if (collisiontest)
				trees[i].go.AddComponent<BoxCollider>(); // We use this for our collision test
			
			trees[i].go.transform.parent = transform; // SET as the child of this gameobject so unity keeps things organized.
			
			trees[i].ring = -99999;
			
			// Stays hidden until PositionAll accepts a spot for it.
			trees[i].go.GetComponent<Renderer>().enabled = false; // Don't show trees until we're ready to
		}

		initialized = true;

		// Runs once, because initialized is set just before.
		StartCoroutine( CoroutineLooper() );
	}
	
	void Update () {
		// Populate List of trees
		// Only also run when summoned (Play mode)
		if ( !initialized )
		{
			Init();
		}
	}

	IEnumerator CoroutineLooper()
	{
		while(true)
		{
			yield return new WaitForSeconds(1.5f);
			PositionAll();
		}
	}

	void PositionAll()
	{
		if ( !Game.Instance.gameplayStarted )
			return;

		TrackServer.Node[] curves = Highway.Instance.rings;
		// Playhead ring; placements and the cutoff are both measured from it.
		int t = SongSync.Playhead.iCurrentRing;
		if ( pastEnd ) return;
		if ( currRing >= curves.Length ) return;

		for (int i=0; i<numrendered; i++)
		{
			// Only hidden or off-screen objects are candidates, so visible scenery never jumps.
			if ( trees[i].go.GetComponent<Renderer>().enabled == false || trees[i].go.GetComponent<Renderer>().isVisible == false ) // We can reuse this item if we're off screen
			{
				// Example: with t 1000 and maxnodedistancebehind 200, an object on ring 799 is
				// reused and one on ring 800 is kept.
				if ( trees[i].ring < t - maxnodedistancebehind ) // Pass our cutoff point before reusing it
				{
					trees[i].go.GetComponent<Renderer>().enabled = true;
					if ( order == PlacementOrder.random )
					{
						currRing = t + Random.Range(minspacing, maxspacing);
					}
					else
					{
						// Example: with spacings 1000 and 3000 and a random factor of 0.5, the
						// ring advances by 2000.
						currRing += (int)Mathf.Lerp(minspacing,maxspacing,Random.Range(0,1f));
					}

					// Running off the end puts this object 500 rings behind the playhead, clamped
					// to ring 0 below, and sets pastEnd so later passes stop.
					if ( currRing >= curves.Length )
					{
						currRing = t - 500;
						pastEnd = true;
					}
					currRing = Mathf.Max(0,currRing);

					
					// Picks a random point on the segment between the current pair's v1 and v2.
					Vector3 dist = Vector3.Lerp( offsetPairs[currOffset].v1, offsetPairs[currOffset].v2, Random.Range(0,1f) ); // Grabbing our next item
					if ( offsetOrder == PlacementOrder.sequential )
					{
						currOffset += 1; // We want to move down our file list
						if ( currOffset >= offsetPairs.Count )
						{
							currOffset = 0; // go back up to the first file if we've reached the end.
						}
					}
					else if ( offsetOrder == PlacementOrder.random )
					{
						currOffset = Random.Range(0,offsetPairs.Count);
					}
					// Turns the offset about world up by the ring's rotVector.x degrees, so the
					// offset follows the track's heading.
					Vector3 distR = Quaternion.AngleAxis( curves[currRing].rotVector.x, Vector3.up) * dist;
					
					
					trees[i].go.transform.position = curves[currRing].pos + distR; // We will always set this to our current position
					trees[i].go.GetComponent<Renderer>().enabled = true;
					trees[i].ring = currRing;

					if ( trackpositioncolorproperty != null )
					{
						trees[i].go.GetComponent<Renderer>().material.SetColor(trackpositioncolorproperty, curves[currRing].color);
					}
					
					// Collision test with every other tree: 
					if ( collisiontest && CollidesWithAnotherTree(i) )
					{
						trees[i].go.GetComponent<Renderer>().enabled = false; // We will try again later.
						trees[i].ring = -99999;
						continue;
					}
					
					if ( collisiontest && CollidesWithTrack(trees[i].go,t) )
					{
						trees[i].go.GetComponent<Renderer>().enabled = false; // We will try again later.
						trees[i].ring = -99999;
						continue;
					}
					
					// Rejects a spot that is already on screen, so objects never pop into view.
					if ( Camera.main != null && GeometryUtility.TestPlanesAABB( GeometryUtility.CalculateFrustumPlanes(Camera.main), trees[i].go.GetComponent<Renderer>().bounds ) ) // We're too close to the player we don't want this to positon on our screen.
					{
						trees[i].go.GetComponent<Renderer>().enabled = false; // We will try again later.
						trees[i].ring = -99999;
						continue;
					}

					
				}
			}
		}
	}
	
	bool CollidesWithAnotherTree(int k) // We check our box colliders based off the size of the 3d model loaded presumably
	{
		BoxCollider bcA = trees[k].go.GetComponent<BoxCollider>();
		
		// Checks against every pooled object, hidden ones included; any overlap of bounds counts
		// as a collision.
		for (int i=0; i<trees.Length;i++)
		{
			if ( i != k ) // Don't check against yourself
			{
				BoxCollider bcB = trees[i].go.GetComponent<BoxCollider>();
				
				if ( bcA.GetComponent<Collider>().bounds.Intersects( bcB.GetComponent<Collider>().bounds ) )// Simple test. Returns true against ourselves.
					return true;
			}
		}
		
		return false;
	}
	

	
	bool CollidesWithTrack(GameObject go, int startRing) // We check our box colliders based off the size of the 3d model loaded presumably
	{
		TrackServer.Node[] nodes = Highway.Instance.rings;
		BoxCollider bc = go.GetComponent<BoxCollider>();
		
		// Samples the track in 50-ring segments; lookAheadNum = 2 * (maxspacing / 50), e.g. 3000
		// gives 120 segments, or 6000 rings.
		int lookAheadDist = 50; 
		int lookAheadNum = (1 * (maxspacing / lookAheadDist)) * 2;
		int lookAheadIndex = 0;

		// Clamped so that i - lookAheadDist is never negative.
		startRing = Mathf.Max(lookAheadDist,startRing);
		
		RaycastHit hit = new RaycastHit();
		// Casts three rays per segment, along the centreline and 11 units to either side in each
		// ring's local X.
		for (int i=startRing;i<nodes.Length; i+=lookAheadDist)
		{
			Vector3 p1 = nodes[i-lookAheadDist].pos;
			Vector3 p2 = nodes[i].pos;
			Vector3 dist = p2-p1;
			float mag = Vector3.Magnitude(dist);
			Ray ray = new Ray(nodes[i-lookAheadDist].pos, dist.normalized);
			if ( bc.Raycast( ray, out hit, mag ) )
			{
				return true;
			}
			
			p1 = p1 + nodes[i-lookAheadDist].rot*new Vector3(11f,0,0);
			p2 = p2 + nodes[i].rot*new Vector3(11f,0,0);
			dist = p2-p1;
			mag = Vector3.Magnitude(dist);
			ray = new Ray(p1, dist.normalized);
			if ( bc.Raycast( ray, out hit, mag ) )
			{
				return true;
			}
			
			p1 = nodes[i-lookAheadDist].pos + nodes[i-lookAheadDist].rot*new Vector3(-11f,0,0);
			p2 = nodes[i].pos + nodes[i].rot*new Vector3(-11f,0,0);
			dist = p2-p1;
			mag = Vector3.Magnitude(dist);
			ray = new Ray(p1, dist.normalized);
			if ( bc.Raycast( ray, out hit, mag ) )
			{
				return true;
			}

			
			lookAheadIndex++;
			if ( lookAheadIndex >= lookAheadNum )
				break;
		}
		
		return false;
	}
}
