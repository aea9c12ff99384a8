// Stand-in for the Colorful asset's CC_Base: the base of its camera effects, with a material made from its shader.
using UnityEngine;

public partial class CC_Base : MonoBehaviour
{
	public Shader shader;
	Material mat;

	protected Material material
	{
		get
		{
			if (mat == null)
				mat = new Material(shader);
			return mat;
		}
	}
}
