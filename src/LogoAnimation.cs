/*
 * Plays the texture frames in order twice and then shows random frames, one change every
 * frameDelay seconds. With one frame or none, no animation is scheduled.
 */
using UnityEngine;

public class LogoAnimation : MonoBehaviour
{
    public Texture[] frames;
    public float frameDelay = 0.15f;
    private int frameNm;

    private int fullWaveCount = 0;
    void Start()
    {
        if (frames.Length <= 1)
        {
            return;
        }

        InvokeRepeating("NextFrame", frameDelay, frameDelay);
    }

    void NextFrame()
    {
        // The counter increments before display, so index 1 is shown first. With 4 frames the
        // order is 1,2,3,0,1,2,3,0; after that point fullWaveCount is 2 and frames are picked at
        // random.
        if (fullWaveCount < 2)
        {
            frameNm ++;
            if (frameNm >= frames.Length)
            {
                frameNm = 0;
                fullWaveCount ++;
            }
            GetComponent<Renderer>().material.mainTexture = frames[frameNm];
        }
        else
            GetComponent<Renderer>().material.mainTexture = frames[Random.Range(0,frames.Length)];
    }

}
