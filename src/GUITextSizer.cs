/*
 * Declares a MonoBehaviour that has no fields and no behavior.
 */
using UnityEngine;

public class GUITextSizer : MonoBehaviour
{



}
