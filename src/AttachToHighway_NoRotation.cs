/*
 * Keeps its object at the track position under the song playhead plus ringOffset rings, without
 * turning it (the ride camera's parent, which CameraTricky turns itself).
 */
using UnityEngine;

public class AttachToHighway_NoRotation : MonoBehaviour
{
	public float ringOffset;

	private SongSync.HighwayPosition playhead = new SongSync.HighwayPosition();

	void Update()
	{
		TrackServer.Node node;
		if (AttachToHighway.PlaceAtPlayhead(playhead, ringOffset, false, out node))
		{
			transform.position = node.pos;
		}
	}
}
