/*
 * Puts its object on the track at the song playhead plus ringOffset rings, turned like the track, but
 * only when its owner calls Update_Manual (the puzzle grid rows).
 */
using UnityEngine;

public class AttachToHighway_ManualUpdate : MonoBehaviour
{
	public float ringOffset;

	private SongSync.HighwayPosition playhead = new SongSync.HighwayPosition();

	public void Update_Manual()
	{
		TrackServer.Node node;
		if (AttachToHighway.PlaceAtPlayhead(playhead, ringOffset, false, out node))
		{
			transform.position = node.pos;
			transform.rotation = node.rot;
		}
	}
}
