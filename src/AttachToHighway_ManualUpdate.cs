// skeleton
using UnityEngine;

public class AttachToHighway_ManualUpdate : MonoBehaviour
{
}
