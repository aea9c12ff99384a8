/*
 * Switches the object to airScale when the player jumps, and back to its starting scale on a
 * normal or crash landing, through Messenger events that are subscribed only while the component
 * is enabled.
 */
using UnityEngine;

public class ScaleInAir : MonoBehaviour {

    public Vector3 airScale;
    private Vector3 landScale;
	
    void Start()
    {
        // The scale at Start is the one restored on every landing.
        landScale = transform.localScale;
    }

    void OnEnable()
    {
	    Messenger<float>.AddListener ("PlayerJumped", OnPlayerJumped);
        Messenger.AddListener("PlayerLanded", OnPlayerLanded);
        Messenger.AddListener("PlayerCrashLanded", OnPlayerCrashLanded);
    }

    void OnDisable()
    {
        Messenger<float>.RemoveListener ("PlayerJumped", OnPlayerJumped);
        Messenger.RemoveListener("PlayerLanded", OnPlayerLanded);
        Messenger.RemoveListener("PlayerCrashLanded", OnPlayerCrashLanded);
    }

    void OnPlayerJumped(float f)
    {
        transform.localScale = airScale;
    }

    void OnPlayerLanded()
    {
        transform.localScale = landScale;
    }

    void OnPlayerCrashLanded()
    {
        OnPlayerLanded();
    }

}
