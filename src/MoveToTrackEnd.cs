/*
 * Places the object at the highway's last ring when gameplay starts, adding an offset turned by
 * that ring's rotation. It disables itself when gameplay ends, and its Messenger listeners are
 * added in OnEnable and removed in OnDisable.
 */
using UnityEngine;

public class MoveToTrackEnd : MonoBehaviour 
{
    public Vector3 offset_RespectsTrackRotation;

    Transform transform;

    void Awake()
    {
        transform = gameObject.transform;
    }

    void OnEnable()
    {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger.AddListener("GameplayEnd", OnGameplayEnd);
    }

    void OnDisable()
    {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger.RemoveListener("GameplayEnd", OnGameplayEnd);
    }

    void OnGameplayStart()
    {
        TrackServer.Node[] rings = Highway.Instance.rings;

        // Requires at least one ring; the offset is in the ring's local frame, so it follows the
        // track's direction at its end.
        Vector3 offset = rings[rings.Length - 1].rot * offset_RespectsTrackRotation;

        transform.position = rings[rings.Length-1].pos + offset;
    }

    void OnGameplayEnd()
    {
        // Disabling runs OnDisable, which removes both listeners, so later GameplayStart messages
        // are ignored until the component is enabled again.
        enabled = false;
    }
}
