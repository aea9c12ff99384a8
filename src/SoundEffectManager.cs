// skeleton
using UnityEngine;

public class SoundEffectManager : MonoBehaviour
{
}
