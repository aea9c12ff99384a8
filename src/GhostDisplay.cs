/*
 * Replays one recorded ghost (GhostRecorder.GHOSTNODE per ring) against the current ride: gives the
 * ghost's node at a playhead position (strafe and jump height eased between rings, trick and score
 * as they were at the ring reached) and puts a marker where the ghost rider is on the track.
 */
using UnityEngine;

public class GhostDisplay {

	GhostRecorder.GHOSTNODE[] nodes;

	public GhostDisplay(GhostRecorder.GHOSTNODE[] nodes)
	{
		this.nodes = nodes;
	}

	public GhostRecorder.GHOSTNODE GetNodeAt(SongSync.HighwayPosition playhead)
	{
		int a = Mathf.Max(0, Mathf.Min(playhead.iCurrentRing, nodes.Length - 1));
		int b = Mathf.Min(a + 1, nodes.Length - 1);
		GhostRecorder.GHOSTNODE node = nodes[a];
		node.strafe = Mathf.Lerp(nodes[a].strafe, nodes[b].strafe, playhead.fRingLerp);
		node.jumpHeight = Mathf.Lerp(nodes[a].jumpHeight, nodes[b].jumpHeight, playhead.fRingLerp);
		return node;
	}

	public void PlaceOnTrack(Transform rider, SongSync.HighwayPosition playhead)
	{
		GhostRecorder.GHOSTNODE node = GetNodeAt(playhead);
		TrackServer.Node track = Highway.Instance.GetInterpolatedNode(playhead);
		rider.position = track.pos + track.rot * Vector3.right * node.strafe + Vector3.up * node.jumpHeight;
		rider.rotation = track.rot;
	}
}
