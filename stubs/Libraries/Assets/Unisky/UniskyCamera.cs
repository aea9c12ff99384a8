// Stand-in for the Unisky asset's UniskyCamera: follows the pose it is given, renders no sky.
using UnityEngine;

public partial class UniskyCamera : MonoBehaviour
{
	public void CopyTransform(Transform source)
	{
		transform.position = source.position;
		transform.rotation = source.rotation;
	}
}
