/*
 * On Start, moves this object under parentToBe while keeping its local pose. When
 * forceReEnableSelf is set, it reactivates the object every half second if it gets switched off.
 */
using UnityEngine;

/// <summary>
/// This script is used for child objects of the player so that they cannot be destroyed
/// by the player destroying the player's transform's parent.
/// </summary>
public class ParentAfterDelay : MonoBehaviour
{
    public float seconds;
    public int frames;
    public GameObject mustInitFirst;
    public Transform parentToBe;
    GameObject proxyParent;
    Transform proxyParentTransform;
    public bool forceReEnableSelf = true; //force it to stay enabled because gui controls get disabled due to scene load.
    void Start()
    {
        // Local pose is saved and restored because reparenting keeps the world pose, which would
        // alter the local values under the new parent.
        Vector3 pos=transform.localPosition;
        Quaternion rot = transform.localRotation;
        transform.parent =parentToBe;
        transform.localPosition = pos;
        transform.localRotation = rot;
        if (forceReEnableSelf)
        {
            InvokeRepeating("EnableSelfIfDisabled", 0.5f, 0.5f);
        }
    }
    void EnableSelfIfDisabled()
    {
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }
    }
}
