using UnityEngine;

/// <summary>
/// Add this component to a game object that has a Reflection Probe component. When gameplay starts the reflection probe
/// is rendered once, if it is enabled.
/// </summary>
public class RenderStaticReflectionProbeWhenSkinLoaded : MonoBehaviour
{
	public ReflectionProbe probe;
	
	void OnEnable () 
	{
		Messenger.AddListener("GameplayStart", OnGameplayStart);
	}
	
	void OnDisable () 
	{
		Messenger.RemoveListener ("GameplayStart", OnGameplayStart);
	}
	
	void OnGameplayStart()
	{
		if(probe.enabled)
			probe.RenderProbe();
	}
}
