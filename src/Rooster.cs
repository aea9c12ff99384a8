// skeleton
using UnityEngine;

public class Rooster : MonoBehaviour
{
}
