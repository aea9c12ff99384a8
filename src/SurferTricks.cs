// skeleton
using UnityEngine;

public class SurferTricks : MonoBehaviour
{
}
