/*
 * At start, spawns numCopies copies of copyTarget at random world positions around the origin, not
 * around this object.
 */
using UnityEngine;

public class InstanceCopier : MonoBehaviour {

    public int numCopies = 20;
    public GameObject copyTarget;
    public Vector3 maxOffset;
	// Use this for initialization
	void Start () {
        // A numCopies of zero or less spawns nothing.
        for (int i = 0; i < numCopies; ++i)
        {
            var newObject = Instantiate(copyTarget);
            Vector3 newPos = new Vector3();
            // Each axis is scaled separately, so copies fill a box: maxOffset (5,0,2) gives x in
            // [-5,5], y 0, z in [-2,2].
            newPos.x = maxOffset.x * UnityEngine.Random.Range(-1f, 1f);
            newPos.y = maxOffset.y * UnityEngine.Random.Range(-1f, 1f);
            newPos.z = maxOffset.z * UnityEngine.Random.Range(-1f, 1f);
            newObject.transform.position = newPos;
        }
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
