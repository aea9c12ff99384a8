// skeleton
using UnityEngine;

public class SetMaterialColor : MonoBehaviour
{
}
