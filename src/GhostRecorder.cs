using UnityEngine;

public class GhostRecorder : MonoBehaviour 
{

	public struct GHOSTNODE
	{
		public float strafe;
		public float jumpHeight;
		public int trickID;
		public int score;
	}

	public Surfer surfer;
	public SurferTricks surferTricks;
	public ScoreManager scoreMangager;
}
