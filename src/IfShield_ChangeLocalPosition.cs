/*
 * Holds a shield local position, but its empty Start never applies it.
 */
using UnityEngine;

public class IfShield_ChangeLocalPosition : MonoBehaviour
{
    public Vector3 shieldLocalPosition;

    private void Start()
    {
    }
}
