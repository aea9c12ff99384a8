/*
 * Enables cam before gameplay and again after "EndCleanup", and disables it during gameplay; it
 * listens for these messages only while the component is enabled.
 */
using UnityEngine;

public class Curtain : MonoBehaviour {

    public Camera cam;

	void Start () {
        cam.enabled = true;
	}

    void OnEnable() {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger.AddListener("EndCleanup", OnEndCleanup);
    }

    void OnDisable() {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger.RemoveListener("EndCleanup", OnEndCleanup);
    }

    void OnGameplayStart() {
        cam.enabled = false;
    }

    void OnEndCleanup() {
        cam.enabled = true;
    }
}
