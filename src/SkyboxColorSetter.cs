/*
 * Sets the Skybox material's _Tint to color once, when the object starts.
 */
using UnityEngine;

public class SkyboxColorSetter : MonoBehaviour
{
	private void Start()
	{
		this.sb = base.gameObject.GetComponent<Skybox>();
		this.sb.material.SetColor("_Tint", this.color);
	}

	public Color color;

	private Skybox sb;
}
