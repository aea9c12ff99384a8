// Stand-in for the radial blur image effect: keeps its strength and width, renders nothing.
using UnityEngine;

public partial class RadialBlur : MonoBehaviour
{
	public float blurStrength, blurWidth;
}
