/*
 * Once gameplay starts, moves, rotates and scales this object from its starting pose toward the
 * destination in step with song playback. It reaches the destination when the playhead equals the
 * song's duration.
 */
using UnityEngine;

public class SongDurationTransformTween : MonoBehaviour {
	public Transform destination;
	
	/// <summary>
	/// Set to -1 until the duration is read, and fetched only once.
	/// </summary>
	float expectedDuration = -1;
	
	Vector3 origPos;
	Quaternion origRot;
	Vector3 origScale;
	
	// Use this for initialization
	void Start () {
		origPos = transform.position;
		origRot = transform.rotation;
		origScale = transform.localScale;
	}
	
	// Update is called once per frame
	void Update () {
		if(Game.Instance.gameplayStarted && destination != null)
		{
			if(expectedDuration < 0)
			{
				Song song = Music.Instance.GetCurrentSong();
				expectedDuration = song.DurationSeconds;
			}
			
			if(SongSync.Playhead.songPos > 0.0f)
			{
				// For example, 30 seconds into a 120 second song gives 0.25, a quarter of the way.
				// Lerp clamps values above 1.
				float playPct = SongSync.Playhead.songPos / expectedDuration;
				transform.position = Vector3.Lerp(origPos, destination.position, playPct);
				transform.rotation = Quaternion.Lerp(origRot, destination.rotation, playPct);
				transform.localScale = Vector3.Lerp(origScale, destination.localScale, playPct);
			}
		}
	}
}
