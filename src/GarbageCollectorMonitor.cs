using UnityEngine;

public class GarbageCollectorMonitor : MonoBehaviour
{
    float ticker;
    int prevCount;

    /// <summary>
    /// Allow/disallow manual garbage collection calls only when performing actions such as loading levels or songs
    /// </summary>
    public static bool allowManualGarbageCollection = true;
}
