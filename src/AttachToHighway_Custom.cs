// skeleton
using UnityEngine;

public class AttachToHighway_Custom : MonoBehaviour
{
}
