// skeleton
using UnityEngine;

public class Boat : MonoBehaviour
{
}
