/*
 * Once gameplay has started, each frame sets the local scale between scaleOrig and scaleTo by the
 * current ring's intensity, clamped to 0 to 1.
 */
using UnityEngine;

public class ScaleDynamic : MonoBehaviour {

    public Vector3 scaleOrig, scaleTo;
	
	void Update () {

        if (Game.Instance.gameplayStarted)
        {
            float intensity = Highway.Instance.rings[SongSync.Playhead.iCurrentRing].intensity;
            transform.localScale = Vector3.Lerp(scaleOrig, scaleTo, intensity);
        }

	}
}
