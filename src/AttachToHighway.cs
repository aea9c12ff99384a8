// skeleton
using UnityEngine;

public class AttachToHighway : MonoBehaviour
{
	public SongSync.HighwayPosition playhead;
}
