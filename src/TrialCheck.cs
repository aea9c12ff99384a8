/*
 * At Start, greys out or disables a UI object according to its action and to trial, session and
 * unlock state. Greying swaps the UIButton's click method to "GreyedButton" and its sound to
 * greySoundOnClick, and shows greyOverlay. The originals are kept so ungreying can restore them.
 * Disabling switches off every MonoBehaviour and Renderer on this object and its children, except
 * TrialCheck components. When "UpgradedToFullVersion" arrives, the trial-related actions are
 * checked again.
 */
using UnityEngine;

public class TrialCheck : MonoBehaviour
{
	public enum TRIALACTIONS
	{
		NONE,
		Grey_If_Trial,		// Button should be deactivated and greyed
		Disable_If_Trial,  // Object should be disabled (little display code and no button)
		Disable_If_Full,   // Object should be disabled (little display code and no button)
		Grey_If_FirstSong,
		Grey_If_NotPuzzleUnlocked,
		Grey_IF_TRAINING,
		GreyIfNot_UnlockedBlocks,
		GreyIfNot_UnlockedAllTricks,
		GreyIfNot_UnlockedPro,
		GreyIfNot_UnlockedElite,
		GreyAlways,
	};

    public TRIALACTIONS action;
    public GameObject greyOverlay;
	
	string ungreyedMethodToInvoke;
	AudioSource ungreyedSoundOnClick;
	
	public AudioSource greySoundOnClick;
	
	void Start () {
		
		// Nothing has been saved yet, so this ungrey call in practice only hides greyOverlay,
		// putting it in a known off state before the action is applied.
		GreyMainButton(false);
		switch(action)
		{
		case TRIALACTIONS.Grey_If_Trial:
			if( TrialManager.Instance.isTrial)
			{
				GreyMainButton(true);
			}
			break;
			
		case TRIALACTIONS.Grey_If_FirstSong:
			if( Game.Instance.songsStartedThisSession < 1 )
			{
				GreyMainButton(true);
			}
			break;
			
		case TRIALACTIONS.NONE:
			// Setting enabled to false runs OnDisable, so a NONE check also stops listening for
			// the upgrade message.
			enabled = false;
			break;
			
		case TRIALACTIONS.Disable_If_Trial:
			if( TrialManager.Instance.isTrial)
			{
				EnableSiblingComponents(false);
			}
			break;
			
		case TRIALACTIONS.Disable_If_Full:
			if( !TrialManager.Instance.isTrial)
			{
				EnableSiblingComponents(false);
			}
			break;
			
		case TRIALACTIONS.Grey_If_NotPuzzleUnlocked:
			if( !Game.Instance.settings.unlockedElite)
			{
				GreyMainButton(true);
			}
			break;
			
		case TRIALACTIONS.Grey_IF_TRAINING:
			if( !Game.Instance.settings.basicTrainingDone)
			{
				GreyMainButton(true);
			}
			break;
			
		case TRIALACTIONS.GreyIfNot_UnlockedBlocks:
			break;
			
		case TRIALACTIONS.GreyIfNot_UnlockedAllTricks:
			if( !Game.Instance.settings.unlockedAllTricks )
			{
				GreyMainButton(true);
			}
			break;
		case TRIALACTIONS.GreyIfNot_UnlockedPro:
			if( !Game.Instance.settings.unlockedPro )
			{
				GreyMainButton(true);
			}
			else
			{
				GreyMainButton(false);
			}
			break;
		case TRIALACTIONS.GreyIfNot_UnlockedElite:
			if( !Game.Instance.settings.unlockedElite )
			{
				GreyMainButton(true);
			}
			break;
		case TRIALACTIONS.GreyAlways:
			GreyMainButton(true);
			break;
		}
	}
	
	void GreyMainButton(bool shouldGrey)
	{
		UIButton mainButton = GetComponent<UIButton>();
		
		// Objects without a UIButton are left untouched, including their overlay.
		if( mainButton == null )
		{
			return;
		}
		
		if( shouldGrey )
		{
			// These saved originals are what GreyMainButton(false) puts back.
			ungreyedMethodToInvoke = mainButton.methodToInvoke;
			mainButton.methodToInvoke = "GreyedButton";
			if( greyOverlay )
			{
				greyOverlay.active = true;
			}
			ungreyedSoundOnClick = mainButton.soundOnClick;
			if( greySoundOnClick )
			{
				mainButton.soundOnClick = greySoundOnClick;
			}
		}
		else
		{
			// A never-saved or empty method name leaves the button's current method in place.
			if( ungreyedMethodToInvoke != null && ungreyedMethodToInvoke.Length > 0 )
			{
				mainButton.methodToInvoke = ungreyedMethodToInvoke;
			}
			if( ungreyedSoundOnClick )
			{
				mainButton.soundOnClick = ungreyedSoundOnClick;
			}
			if( greyOverlay )
			{
				greyOverlay.active = false;
			}
		}
	}
	
	void OnUpgradedToFullVersion()
	{
		switch(action)
		{
		case TRIALACTIONS.Disable_If_Trial:
			if( !TrialManager.Instance.isTrial)
			{
				EnableSiblingComponents(true);
			}
			break;
			
		case TRIALACTIONS.Disable_If_Full:
			if( !TrialManager.Instance.isTrial)
			{
				EnableSiblingComponents(false);
			}
			break;
			
		case TRIALACTIONS.Grey_If_Trial:
			if( !TrialManager.Instance.isTrial)
			{
				GreyMainButton(false);
			}
			break;
		}
	}
	
	void EnableSiblingComponents(bool shouldEnable)
	{
		// GetComponentsInChildren also returns this object's own components and, by default, only
		// components on active children. Components that are neither MonoBehaviour nor Renderer,
		// such as colliders and transforms, are left as they are.
		Component[] allMyComponents = gameObject.GetComponentsInChildren<Component>();
		foreach( Component component in allMyComponents )
		{
			if( !(component is TrialCheck) )
			{
				if( component is MonoBehaviour )
				{
					(component as MonoBehaviour).enabled = shouldEnable;
				}
				else if( component is Renderer )
				{
					(component as Renderer).enabled = shouldEnable;
				}
			}
		}
	}
	
	void OnEnable () {
		Messenger.AddListener ("UpgradedToFullVersion", new Callback(OnUpgradedToFullVersion));
	}

	void OnDisable () {
		Messenger.RemoveListener ("UpgradedToFullVersion", new Callback(OnUpgradedToFullVersion));
	}
}
