// skeleton
using UnityEngine;

public class OrbitCam : MonoBehaviour
{
}
