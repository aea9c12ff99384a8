/*
 * Unity component that only stores per-block traffic data: IDs, type, lane, strafe, ring
 * positions, chain links, and collision and visibility flags.
 */
using UnityEngine;

public class TrafficBlock : MonoBehaviour
{
    public int trafficID = 0;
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

    void Start()
    {
    }

    void Update()
    {

    }

}
