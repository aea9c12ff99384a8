/*
 * Empty MonoBehaviour; attaching it adds no fields or behavior.
 */
using UnityEngine;

public class HUD : MonoBehaviour
{
}
