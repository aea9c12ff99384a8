// Stand-in for the model-presentation demo asset's Rotate component (used by GestorePresentazioni): keeps its speed, turns nothing.
using UnityEngine;

public partial class Rotate : MonoBehaviour
{
	public float speed;
}
