/*
 * Added by the skin loader for an object whose material sets "diffuseinair": while the player is in
 * the air the target's materials use the plain Diffuse shader, and on landing (or crash landing) their
 * own shaders come back.
 */
using UnityEngine;

public class ToggleShaderWithJumps : MonoBehaviour
{
	public GameObject target;

	private Material[] swapped;
	private Shader[] ownShaders;

	void OnEnable()
	{
		Messenger<float>.AddListener("PlayerJumped", OnPlayerJumped);
		Messenger.AddListener("PlayerLanded", OnPlayerLanded);
		Messenger.AddListener("PlayerCrashLanded", OnPlayerLanded);
	}

	void OnDisable()
	{
		Messenger<float>.RemoveListener("PlayerJumped", OnPlayerJumped);
		Messenger.RemoveListener("PlayerLanded", OnPlayerLanded);
		Messenger.RemoveListener("PlayerCrashLanded", OnPlayerLanded);
		OnPlayerLanded();
	}

	void OnPlayerJumped(float airSeconds)
	{
		if (target == null || swapped != null)
			return;
		Renderer[] renderers = target.GetComponentsInChildren<Renderer>();
		Shader diffuse = Shader.Find("Diffuse");
		swapped = new Material[renderers.Length];
		ownShaders = new Shader[renderers.Length];
		for (int i = 0; i < renderers.Length; i++)
		{
			swapped[i] = renderers[i].sharedMaterial;
			if (swapped[i] == null)
				continue;
			ownShaders[i] = swapped[i].shader;
			swapped[i].shader = diffuse;
		}
	}

	void OnPlayerLanded()
	{
		if (swapped == null)
			return;
		for (int i = 0; i < swapped.Length; i++)
		{
			if (swapped[i] != null)
				swapped[i].shader = ownShaders[i];
		}
		swapped = null;
		ownShaders = null;
	}
}
