// skeleton
using UnityEngine;

public class Forcefield : MonoBehaviour
{
}
