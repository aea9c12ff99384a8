/*
 * Stores a VR position and scale, but its empty Start applies neither.
 */
using UnityEngine;

public class IFVR_ChangeTransform : MonoBehaviour
{
    public Vector3 vrPos;

    public Vector3 vrScale;

    private void Start()
    {
    }
}
