// skeleton
using UnityEngine;

public class ScoreManager : MonoBehaviour
{
}
