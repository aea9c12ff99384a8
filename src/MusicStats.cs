/*
 * Each frame, samples the highway's normalized intensity at the playhead by interpolating between
 * the current ring and the next one, and exposes it as static intensity. smoothIntensity follows
 * it at limited grow and shrink rates.
 */
using UnityEngine;
using System.Linq;

public class MusicStats : MonoBehaviour
{
	public static float smoothIntensity;
	public float smoothIntensityGrowSpeed = 1f;
	public float smoothIntensityShrinkSpeed = 1f;
	public static float intensity;
	
	void  Start ()
	{
		smoothIntensity = 0f;
	}

	void  Update ()
	{
		TrackServer.Node[] nodes = Highway.Instance.rings;
		if (nodes == null) return;
		
        // While a YouTube song is in its first half second, intensity is held at 0.
        if (CoherentYoutubeHandler.currentSongIsYoutube && SongSync.Playhead.songPos < 0.5f)
		{
            intensity = 0f;
        }
        else
        {			
				
            // The next ring is clamped to the last index, so a single-ring highway gives 0 and
            // intensity 0.
            int iNextRing = Mathf.Min(nodes.Length - 1, SongSync.Playhead.iCurrentRing + 1);

            if (iNextRing > 0)
                intensity = Mathf.Lerp(nodes[SongSync.Playhead.iCurrentRing].intensityNormalized, nodes[iNextRing].intensityNormalized, SongSync.Playhead.fRingLerp);
            else
                intensity = 0;
        }
		
		// Rate limit: with grow speed 1 and deltaTime 0.02, smoothIntensity rises at most 0.02 per
		// frame however high intensity jumps.
		float new_ = smoothIntensity + smoothIntensityGrowSpeed*Time.deltaTime;
		float old = smoothIntensity - smoothIntensityShrinkSpeed*Time.deltaTime;
		smoothIntensity = Mathf.Clamp(intensity, old, new_);
	}
}
