/*
 * Keeps its object on the track: every frame it puts its transform at the highway node under the song
 * playhead plus ringOffset rings (on the waving water surface if asked), turned like the track there,
 * optionally easing the tilt (smoothTilting, at most smoothTilt_MaxOffset degrees behind). Then it
 * hands itself to the IAttachToHighwayPostUpdater scripts below it (the Surfer), which work from this
 * position. playhead is the attached position on the track.
 */
using UnityEngine;

public class AttachToHighway : MonoBehaviour
{
	public float ringOffset;
	public bool followWavingWaterSurface;
	public bool smoothTilting;
	public float smoothTiltSpeed;
	public float smoothTilt_MaxOffset;
	[HideInInspector]
	public SongSync.HighwayPosition playhead = new SongSync.HighwayPosition();

	private IAttachToHighwayPostUpdater[] postUpdaters;
	private Quaternion smoothRot;
	private bool hasSmoothRot;

	void Start()
	{
		postUpdaters = GetComponentsInChildren<IAttachToHighwayPostUpdater>();
	}

	void Update()
	{
		TrackServer.Node node;
		if (!PlaceAtPlayhead(playhead, ringOffset, followWavingWaterSurface, out node))
		{
			return;
		}
		transform.position = node.pos;
		Quaternion rot = node.rot;
		if (smoothTilting)
		{
			if (!hasSmoothRot)
			{
				smoothRot = rot;
				hasSmoothRot = true;
			}
			smoothRot = Quaternion.Slerp(smoothRot, rot, Mathf.Clamp01(smoothTiltSpeed * Time.deltaTime));
			if (smoothTilt_MaxOffset > 0f && Quaternion.Angle(smoothRot, rot) > smoothTilt_MaxOffset)
			{
				smoothRot = Quaternion.RotateTowards(rot, smoothRot, smoothTilt_MaxOffset);
			}
			rot = smoothRot;
		}
		transform.rotation = rot;

		if (postUpdaters == null)
		{
			return;
		}
		for (int i = 0; i < postUpdaters.Length; i++)
		{
			Behaviour b = postUpdaters[i] as Behaviour;
			if (b == null || b.isActiveAndEnabled)
			{
				postUpdaters[i].Update_PostAttachToHighway(this);
			}
		}
	}

	// sets `at` to the playhead plus ringOffset and gives the track node there; false before the track is built
	public static bool PlaceAtPlayhead(SongSync.HighwayPosition at, float ringOffset, bool onWavingWater, out TrackServer.Node node)
	{
		node = default(TrackServer.Node);
		Highway highway = Highway.Instance;
		if (highway.rings == null || highway.rings.Length < 2)
		{
			return false;
		}
		at.Init(SongSync.Playhead.ringPos + ringOffset);
		node = highway.GetInterpolatedNode(at);
		if (onWavingWater)
		{
			node.pos.y = highway.GetWavingWaterHeight(at.ringPos);
		}
		return true;
	}
}
