/*
 * Faces this object toward the track's last ring: GameplayStart caches that ring's position,
 * Update turns toward it, and GameplayEnd disables the component, which also drops both listeners
 * until it is enabled again.
 */
using UnityEngine;

public class LookAtTrackEnd : MonoBehaviour
{
    private Vector3 lookAtPos;
    private Transform transform;

    private void Awake()
    {
        transform = gameObject.transform;
    }

    private void OnEnable()
    {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger.AddListener("GameplayEnd", OnGameplayEnd);
    }

    private void OnDisable()
    {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger.RemoveListener("GameplayEnd", OnGameplayEnd);
    }

    private void OnGameplayStart()
    {
        TrackServer.Node[] theRings = Highway.Instance.rings;
        // The final ring marks the track end, so at least one ring is needed here.
        lookAtPos = theRings[theRings.Length - 1].pos;
    }

    private void OnGameplayEnd()
    {
        enabled = false;
    }

    private void Update()
    {
        transform.LookAt(lookAtPos, Vector3.up);
    }
}
