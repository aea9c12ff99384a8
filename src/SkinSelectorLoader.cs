/*
 * Spawns the SkinSelect prefab from Resources and starts its RingDesignManager initialisation, at
 * most once while that list exists.
 */
using UnityEngine;

public class SkinSelectorLoader : MonoBehaviour
{
    public Vector3 skinListPosition;
    [HideInInspector]
    public RingDesignManager ringDesignManager;
    public bool loadOnStart = true;

    private void Start()
    {
        if (!this.loadOnStart)
            return;
        this.InitIfNeeded();
    }

    public void InitIfNeeded()
    {
        // Skips when a manager exists and its scroll list root is still alive.
        if (!((Object) this.ringDesignManager == (Object) null) && !((Object) this.ringDesignManager.scrollListRootGO == (Object) null))
            return;
        RingDesignManager.listPosition = this.skinListPosition;
        GameObject go1 = (GameObject) Object.Instantiate(Resources.Load("SkinSelect"));
        this.ringDesignManager = go1.GetComponentInChildren<RingDesignManager>();
        // The coroutine runs on this component, so disabling or destroying it stops the
        // initialisation.
        this.StartCoroutine(this.ringDesignManager.Init());
    }
}
