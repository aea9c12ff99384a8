// skeleton
using UnityEngine;

public class Thruster : MonoBehaviour
{
}
