/*
 * Shows loading progress by listening for loading-stage messages and setting a translated status
 * line and a progress bar. Start sets the initial "Loading..." text and a 0.01 bar. Each stage
 * then overwrites both; stages not listed leave them unchanged. The bar values give the order mod
 * 0.2, track 0.35, mod2 0.5, skin 0.7, extra 0.95. The listener is added in OnEnable and removed
 * in OnDisable, so a disabled setter gets no updates.
 */
using UnityEngine;

public class LoadingTextSetter : MonoBehaviour
{
    public GUITextCoach gtc;
    public UISlider loadingBar;

	void OnEnable()
	{
		Messenger<Game.LoadingStages>.AddListener("UpdateLoadingStage", OnUpdateLoadingStage);
	}
	
	void OnDisable()
	{
		Messenger<Game.LoadingStages>.RemoveListener("UpdateLoadingStage", OnUpdateLoadingStage);
	}
	
	void Start()
	{
        gtc.SetTheText(Localization.localize("Loading..."));
        loadingBar.Value = 0.01f;
	}
	
	void OnUpdateLoadingStage(Game.LoadingStages st)
	{
		switch(st)
		{
		case Game.LoadingStages.track:
			gtc.SetTheText(Localization.localize("Building track..."));
            loadingBar.Value = 0.35f;
			break;
			
		case Game.LoadingStages.mod:
            // Needs ModeSelect.selectedModeScript to be set before this stage arrives. The prefix
            // and suffix are translated separately around the untranslated folder name.
            gtc.SetTheText(Localization.localize("Configuring ") + ModeSelect.selectedModeScript.dir.Name + Localization.localize(" mod..."));
            loadingBar.Value = 0.2f;
			break;
			
		case Game.LoadingStages.mod2:
			gtc.SetTheText(Localization.localize("Loading ") + ModeSelect.selectedModeScript.dir.Name + Localization.localize(" mod..."));
            loadingBar.Value = 0.5f;
			break;
			
		case Game.LoadingStages.skin:
			gtc.SetTheText(Localization.localize("Loading ") + RingDesignManager.selectedSkinFriendlyName
			               + Localization.localize(" skin..."));
            loadingBar.Value = 0.7f;
			break;
			
		case Game.LoadingStages.extra:
			gtc.SetTheText(Localization.localize("Finalizing Track Geometry..."));
			loadingBar.Value = 0.95f;
			break;
		}
	}
}
