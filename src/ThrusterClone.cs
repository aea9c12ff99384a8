// skeleton
using UnityEngine;

public class ThrusterClone : MonoBehaviour
{
}
