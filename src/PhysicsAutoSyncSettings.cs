/*
 * At start, turns off automatic syncing of transform changes into the physics engine and logs a
 * warning in the editor.
 */
using UnityEngine;

/// <summary>
/// This is simple a utility script that automatically disables the physics
/// autosync engine option. This is a horeible and annoying performance hot
/// spot in Unity 2018. See:
///
/// https://forum.unity.com/threads/huge-spikes-when-autosync-transforms-is-on.828509/#post-5388740
///
/// This script was taken from the above forum post.
/// </summary>
public class PhysicsAutoSyncSettings : MonoBehaviour
{
    private void Start()
    {
        if (Application.isEditor)
            Debug.LogWarning(
                "WARNING: Physics auto-sync has been disabled to fix perf bug.");

        Physics.autoSyncTransforms = false;
    }
}
