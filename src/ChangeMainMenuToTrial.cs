/*
 * Adjusts the main menu for the full game. When the trial is not active at start, or once an
 * upgrade message arrives, the trial-only item is switched off and another item moves into its
 * spot. Gamepad navigation then links the item's neighbours directly.
 */
using UnityEngine;

public class ChangeMainMenuToTrial : MonoBehaviour
{
    public GameObject disableOnTrial;
    public GameObject moveToDisabledObjectPosition;
    public UIGamepadCompass connectItemsTop;
    public UIGamepadCompass connectItemsBottom;
    Transform origTransform;

    void Start()
    {
        if (!TrialManager.Instance.isTrial)
        {
            SetFullState(true);
        }
    }

    void SetFullState(bool bFull)
    {
        if (bFull)
        {
            // The item's GameObject stays active; only its scripts and renderers are switched off.
            RecursivelyEnableComponents(disableOnTrial, false);
            origTransform = moveToDisabledObjectPosition.transform;
            moveToDisabledObjectPosition.transform.localPosition = disableOnTrial.transform.localPosition;

            // Top and bottom now point at each other, so gamepad navigation skips the hidden item.
            connectItemsTop.nextDown = connectItemsBottom;
            connectItemsBottom.nextUp = connectItemsTop;
        }
        else
        {
            RecursivelyEnableComponents(disableOnTrial, true);
            moveToDisabledObjectPosition.transform.localPosition = origTransform.localPosition;

            //need to restore the connections now
            UIGamepadCompass trialCompass = disableOnTrial.gameObject.GetComponent<UIGamepadCompass>();
            trialCompass.nextUp = connectItemsTop;
            trialCompass.nextDown = connectItemsBottom;
            connectItemsTop.nextDown = trialCompass;
            connectItemsBottom.nextUp = trialCompass;
        }
    }

    void RecursivelyEnableComponents(GameObject go, bool shouldEnable)
    {
        // Only components on active objects are collected, and only behaviours and renderers are
        // toggled; colliders and other components keep their state.
        Component[] allComponents = go.GetComponentsInChildren<Component>();
        foreach (Component comp in allComponents)
        {
            if (comp is MonoBehaviour)
            {
                ((MonoBehaviour)comp).enabled = shouldEnable;
            }
            else if (comp is Renderer)
            {
                ((Renderer)comp).enabled = shouldEnable;
            }
        }
    }

    void OnUpgradedToFullVersion()
    {
        SetFullState(true);
    }

    /// <summary>
    /// The upgrade listener is registered only while this component is enabled.
    /// </summary>
    void OnEnable()
    {
        Messenger.AddListener("UpgradedToFullVersion", OnUpgradedToFullVersion);
    }

    void OnDisable()
    {
        Messenger.RemoveListener("UpgradedToFullVersion", OnUpgradedToFullVersion);
    }

}
