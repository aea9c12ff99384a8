/*
 * Sets a Light's colour from the global highway colour or its inverse during gameplay. The
 * component disables itself in Awake, so Update runs only between the GameplayStart and
 * GameplayEnd messages, and it stays disabled if no Light is attached.
 */
using UnityEngine;

public class LightColorSetter : MonoBehaviour
{
  public enum LIGHTCOLORMODE
  {
    HIGHWAYCOLOR,
    HIGHWAYCOLORINVERTED
  }
  public LIGHTCOLORMODE colorMode;

  void Awake()
  {
    enabled = false;
    
    Messenger.AddListener("GameplayStart", OnGameplayStart);
    Messenger.AddListener("GameplayEnd", OnGameplayEnd);
  }

	void OnDestroy()
	{
   Messenger.RemoveListener("GameplayStart", OnGameplayStart);
    Messenger.RemoveListener("GameplayEnd", OnGameplayEnd);
	}
  
  void OnGameplayStart()
  {
    if(base.GetComponent<Light>() != null)
    {
      enabled = true;
      
      return;
    }
    
    Logger.LogError("LightColorSetter: failed to get needed references");
  }
  
  void OnGameplayEnd()
  {
    enabled = false;
  }
  
  void Update()
  {
    if (colorMode == LIGHTCOLORMODE.HIGHWAYCOLOR)
    {
      // Read every frame so the light follows any change to the global colour.
      GetComponent<Light>().color = GlobalColors.HighwayColor;
    }
    else
    {
      GetComponent<Light>().color = GlobalColors.HighwayColorInverse;
    }
  }
}
