/*
 * The rooster tail, the spray thrown up behind the vehicle on water. It stays on the track
 * ringPositionOffset rings from the playhead, strafe units to the side where the vehicle is, grown by
 * its size scaler (0 hides it). A skin can hide it, tint it and move it ("HideRooster",
 * "SetRoosterColor", "SetRoosterOffset").
 */
using UnityEngine;

public class Rooster : MonoBehaviour
{
	public float ringPositionOffset;
	[HideInInspector]
	public float strafe;

	private float sizeScaler = 1f;
	private bool hidden;
	private SongSync.HighwayPosition at = new SongSync.HighwayPosition();

	void OnEnable()
	{
		Messenger<bool>.AddListener("HideRooster", OnHideRooster);
		Messenger<Color>.AddListener("SetRoosterColor", OnSetRoosterColor);
		Messenger<float>.AddListener("SetRoosterOffset", OnSetRoosterOffset);
	}

	void OnDisable()
	{
		Messenger<bool>.RemoveListener("HideRooster", OnHideRooster);
		Messenger<Color>.RemoveListener("SetRoosterColor", OnSetRoosterColor);
		Messenger<float>.RemoveListener("SetRoosterOffset", OnSetRoosterOffset);
	}

	public void SetSizeScaler(float scaler)
	{
		sizeScaler = scaler;
	}

	void OnHideRooster(bool hide)
	{
		hidden = hide;
		foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
		{
			r.enabled = !hide;
		}
	}

	void OnSetRoosterColor(Color c)
	{
		foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
		{
			r.material.color = c;
		}
	}

	void OnSetRoosterOffset(float offset)
	{
		ringPositionOffset = offset;
	}

	void LateUpdate()
	{
		TrackServer.Node node;
		if (hidden || !AttachToHighway.PlaceAtPlayhead(at, ringPositionOffset, false, out node))
		{
			return;
		}
		transform.position = node.pos + node.rot * new Vector3(strafe, 0f, 0f);
		transform.rotation = node.rot;
		transform.localScale = Vector3.one * sizeScaler;
	}
}
