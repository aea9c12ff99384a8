// skeleton
using UnityEngine;

public class Rail_WavingWater : MonoBehaviour
{
}
