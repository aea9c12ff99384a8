// skeleton
using UnityEngine;

public class AttachToHighway_NoRotation : MonoBehaviour
{
}
