/*
 * Declares a component with no fields and no behaviour.
 */
using UnityEngine;

public class WakeboardPAX_TrainingToggles : MonoBehaviour
{
}
