/*
 * Stress driver for CubeCache: Start sizes the cache with maxCount, and each frame fills every
 * slot with a white 3-unit box at a random position within ±100 on each axis, then bakes. It uses
 * the same maxCount for Init and for the loop, so every slot is filled and nothing is dropped.
 */
using UnityEngine;

public class CubeDancingBorg : MonoBehaviour {

    public CubeCache cubeCache = null;
    
    public int maxCount = 10000;
    
    void Start () {
        cubeCache.Init(maxCount);
    }
    
    void Update () {
        Vector3 pos = default(Vector3);
        for (int i = 0; i < maxCount; i++)
        {
            pos.x = UnityEngine.Random.Range(-100f, 100f);
            pos.y = UnityEngine.Random.Range(-100f, 100f);
            pos.z = UnityEngine.Random.Range(-100f, 100f);
            cubeCache.AddOne(pos, Quaternion.identity, new Vector3(3, 3, 3), 0f, Color.white, Color.white);
        }
        cubeCache.Bake();
    }
}
