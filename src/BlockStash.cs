// skeleton
using UnityEngine;

public class BlockStash : MonoBehaviour
{
}
