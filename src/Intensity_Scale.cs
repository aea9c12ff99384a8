/*
 * Scales the object between its starting size and maxIncrease times that size, following the
 * current section's intensity, but only after the GameplayStart message arrives.
 */
using UnityEngine;

public class Intensity_Scale : MonoBehaviour {

    [HideInInspector]
    public Vector3 scaleOrig;
    [HideInInspector]
    public Vector3 scaleTo;
    public float maxIncrease = 2f;

    private bool gameStarted = false;

    // Use this for initialization
    void Start()
    {
        scaleOrig = this.transform.localScale;
        // Computed once at Start, so later changes to maxIncrease have no effect.
        scaleTo = scaleOrig * maxIncrease;
    }

    void OnEnable()
    {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
    }

    void OnDisable()
    {
        // Removing the listener here stops a disabled object from receiving the message.
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
    }

    private void OnGameplayStart()
    {
        gameStarted = true;
    }

    void Update()
    {
        if (gameStarted)
        {
            float intensity = Highway.Instance.rings[SongSync.Playhead.iCurrentRing].intensity;
            // Lerp clamps intensity to 0..1: intensity 0.5 with maxIncrease 2 gives 1.5 times the
            // original scale.
            transform.localScale = Vector3.Lerp(scaleOrig, scaleTo, intensity);
        }
    }
}
