/*
 * An empty component that adds no behaviour beyond MonoBehaviour.
 */
using UnityEngine;

public class Minimizer : MonoBehaviour
{
}
