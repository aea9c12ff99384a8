/*
 * Creates a pool of spark particle systems under this object each time the SongStartedPlaying
 * message arrives. Listening follows OnEnable and OnDisable, so a disabled manager builds nothing.
 * Init halves the count on quality levels below 3 and, when the static useFitnessSparks flag is
 * set and quality is at least 2, raises each system's particle cap by half.
 */
using UnityEngine;
using System.Collections;

public class ShieldSparksManager : MonoBehaviour {

    public GameObject sparksPrefab;
	public float shieldSpeedFactor = 1f;
    public float intensityFactor = 1.75f;

    public float minSparkSpeed = 1.5f;
	
	public int numSparkers = 30;

    ParticleSystem[] sparkers;
    GameObject[] sparkObjects;

    int currentSparksID;

    bool inited = false;


    void OnEnable()
    {
        Messenger.AddListener("SongStartedPlaying", OnSongStartedPlaying);
    }

    void OnDisable()
    {
        Messenger.RemoveListener("SongStartedPlaying", OnSongStartedPlaying);
    }

    public static bool useFitnessSparks;

    void OnSongStartedPlaying()
    {
        StartCoroutine(Init());
    }

    IEnumerator Init()
    {
        if (sparkObjects != null)
        {
            foreach (GameObject oldGO in sparkObjects)
            {
                if (oldGO != null)
                {
                    Destroy(oldGO);
                }
            }
        }
        int count = numSparkers;
        if (QualitySettings.GetQualityLevel() < 3)
        {
            count /= 2;
        }
        sparkers = new ParticleSystem[count];
        sparkObjects = new GameObject[count];
        for (int i = 0; i < sparkers.Length; i++)
        {
            GameObject sparkGO = Instantiate<GameObject>(sparksPrefab);
            sparkObjects[i] = sparkGO;
            // Parenting keeps the pool under this object, so it is destroyed along with it.
            sparkGO.transform.parent = transform;
            // The prefab must contain a ParticleSystem, since the fitness branch reads its main
            // module.
            sparkers[i] = sparkGO.GetComponentInChildren<ParticleSystem>();

            if (useFitnessSparks && QualitySettings.GetQualityLevel() >= 2)
            {
                ParticleSystem.MainModule mainModule = sparkers[i].main;
                // The cast truncates: a cap of 101 becomes 151.
                mainModule.maxParticles = (int)(mainModule.maxParticles * 1.5f);
            }
        }
        inited = true;
        yield return null;
    }
}
