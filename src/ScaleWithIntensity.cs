/*
 * While the game is running, each frame sets the local scale between minScale and maxScale by the
 * current ring's intensity.
 */
using UnityEngine;

public class ScaleWithIntensity : MonoBehaviour {

    public Vector3 minScale, maxScale;

    void Update () {

        if (Game.Instance.gameIsRunning)
        {
            float intensity = Highway.Instance.rings[SongSync.Playhead.iCurrentRing].intensity;
            transform.localScale = Vector3.Lerp(minScale, maxScale, intensity);
        }

    }
}
