/*
 * Exposes a public array of shaders assigned in the inspector; its Start method is empty.
 */
using UnityEngine;


public class ShaderReferencer : MonoBehaviour
{
	public Shader[] shaders;

	void Start()
	{
	}
}
