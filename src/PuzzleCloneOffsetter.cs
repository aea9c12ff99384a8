/*
 * Shakes this object's local position with an eased punch whenever the player lands from a jump or
 * crash-lands, using a stronger, longer punch for crashes. OnEnable stores the current local
 * position as the rest offset and subscribes to both events; OnDisable restores that position and
 * unsubscribes.
 */
using UnityEngine;
using System.Collections;

public class PuzzleCloneOffsetter : MonoBehaviour {

    public float landPunchAmount = 2f;
    public float landPunchTime = 0.5f;

    public float crashPunchAmount = 3f;
    public float crashPunchTime = 1f;

    /// <summary>
    /// Replaced in OnEnable by the current local position before any punch uses it.
    /// </summary>
    Vector3 normalOffset = new Vector3(-0.04f, -0.03f, 0);

    void OnEnable()
    {
        normalOffset = transform.localPosition;

        Messenger<int, float>.AddListener("PlayerLandedFromDistanceTime", new Callback<int, float>(OnPlayerLandedFromDistance));
        Messenger.AddListener("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
    }

    void OnDisable()
    {
        transform.localPosition = normalOffset;
        Messenger<int, float>.RemoveListener("PlayerLandedFromDistanceTime", new Callback<int, float>(OnPlayerLandedFromDistance));
        Messenger.RemoveListener("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
    }

    Vector3 TweenVectorPhase1(Vector3 from, Vector3 to, float age)
    {
        return (Ease.easeOutExpo_v3(from, to, age));
    }

    Vector3 TweenVectorPhase2(Vector3 from, Vector3 to, float age)
    {
        return (Ease.easeInExpo_v3(from, to, age));
    }

    /// <summary>
    /// Eases out toward to, then eases back to from over another duration, two durations in all.
    /// </summary>
    IEnumerator TweenToAndBack(Vector3 from, Vector3 to, float duration)
    {
        float age = 0;
        while (age < duration)
        {
            age += Time.deltaTime;
            transform.localPosition = TweenVectorPhase1(from, to, age / duration);

            yield return null;
        }

        age = 0;
        while (age < duration)
        {
            age += Time.deltaTime;
            transform.localPosition = TweenVectorPhase2(to, from, age / duration);

            yield return null;
        }
    }

    /// <summary>
    /// Moves x and y by the eased amount and z by its negative. If punches overlap, each writes
    /// every frame and the last to finish puts the object back at the rest offset.
    /// </summary>
    IEnumerator PunchPos(float punchAmount, float duration)
    {
        float age = 0;
        while (age < duration)
        {
            age += Time.deltaTime;
            float amt = Ease.punch(punchAmount, age/duration);
            transform.localPosition = normalOffset + new Vector3(amt, amt, -amt);
            yield return null;
        }

        transform.localPosition = normalOffset;
    }


    void OnPlayerLandedFromDistance(int dist, float airTime)
    {
        StartCoroutine(PunchPos(landPunchAmount, landPunchTime));
    }

    void OnPlayerCrashLanded()
    {
        StartCoroutine(PunchPos(crashPunchAmount, crashPunchTime));
    }

}
