// skeleton
using UnityEngine;

public class SpecialPurpose : MonoBehaviour
{
}
