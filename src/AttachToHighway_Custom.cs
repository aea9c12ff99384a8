/*
 * Keeps a mod's clone on the track at the song playhead plus ringOffset rings; it takes the track's
 * turn too unless inheritHighwayRotation is off.
 */
using UnityEngine;

public class AttachToHighway_Custom : MonoBehaviour
{
	public float ringOffset;
	public bool inheritHighwayRotation = true;

	private SongSync.HighwayPosition playhead = new SongSync.HighwayPosition();

	void Update()
	{
		TrackServer.Node node;
		if (AttachToHighway.PlaceAtPlayhead(playhead, ringOffset, false, out node))
		{
			transform.position = node.pos;
			if (inheritHighwayRotation)
			{
				transform.rotation = node.rot;
			}
		}
	}
}
