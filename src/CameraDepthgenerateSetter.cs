/*
 * While enabled, listens for GameplayStart and then disables the sibling CameraDepthGenerate at
 * quality level 1 or lower.
 */
using UnityEngine;

public class CameraDepthgenerateSetter : MonoBehaviour
  {
    CameraDepthGenerate cdg;

    void Start ()
      {
        cdg = gameObject.GetComponent<CameraDepthGenerate> ();
      }

    void OnEnable ()
      {
        Messenger.AddListener ("GameplayStart", OnGameplayStart);
      }

    void OnDisable ()
      {
        Messenger.RemoveListener ("GameplayStart", OnGameplayStart);

      }

    void OnGameplayStart ()
      {
        // cdg stays null when this object has no CameraDepthGenerate, or when the message arrives
        // before Start has run.
        if (cdg != null) {
            if (QualitySettings.GetQualityLevel () <= 1) {
                cdg.enabled = false;
            }
        }
      }

  }
