/*
 * When a towboat prototype is announced, copies its shared material to every boat renderer. It
 * then disables any SetMaterialColor on those boats.
 */
using UnityEngine;

public class PullerBoats : MonoBehaviour
{
	public GameObject[] boats;

    private void OnEnable()
    {
        // The listener is registered only while this component is enabled, and is removed again in
        // OnDisable.
        Messenger<GameObject>.AddListener("TowboatPrototypeReady", OnTowboatPrototypeReady);
    }

    private void OnDisable()
    {
        Messenger<GameObject>.RemoveListener("TowboatPrototypeReady", OnTowboatPrototypeReady);
    }

    private void OnTowboatPrototypeReady(GameObject proto)
    {
        for (int i = 0; i < boats.Length; ++i)
        {
            GameObject go = boats[i];
            go.GetComponent<Renderer>().sharedMaterial = proto.GetComponent<Renderer>().sharedMaterial;
            SetMaterialColor smc = go.GetComponent<SetMaterialColor>();
            if (smc != null)
            {
                smc.enabled = false;
            }
        }
    }
}
