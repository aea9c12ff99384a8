/*
 * Records the ride as a ghost: for every ring the playhead passes it notes the surfer's strafe and
 * jump height, the trick being done (-1 for none) and player 1's score at that moment. When the song
 * ends the recording goes to the GhostBank under the song's path, so that a later ride of the same
 * song can replay it (GhostScoreDisplay).
 */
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

	GHOSTNODE[] nodes;
	int lastRecordedRing;

	void Start()
	{
		if (surfer == null) surfer = (Surfer)FindObjectOfType(typeof(Surfer));
		if (surferTricks == null) surferTricks = (SurferTricks)FindObjectOfType(typeof(SurferTricks));
		if (scoreMangager == null) scoreMangager = (ScoreManager)FindObjectOfType(typeof(ScoreManager));
	}

	void OnEnable()
	{
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger.AddListener("SongEnded", OnSongEnded);
	}

	void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger.RemoveListener("SongEnded", OnSongEnded);
	}

	void OnGameplayStart()
	{
		nodes = new GHOSTNODE[Highway.Instance.rings.Length];
		lastRecordedRing = 0;
	}

	void Update()
	{
		if (nodes == null || !Game.Instance.gameplayStarted)
			return;
		// reading the playhead can end the song (SongEnded), which hands the nodes to the bank
		int currRing = SongSync.Playhead.iCurrentRing;
		if (nodes == null)
			return;
		currRing = Mathf.Min(currRing, nodes.Length - 1);
		while (lastRecordedRing <= currRing)
		{
			nodes[lastRecordedRing].strafe = surfer.strafe;
			nodes[lastRecordedRing].jumpHeight = surfer.jumpHeight;
			nodes[lastRecordedRing].trickID = surferTricks != null ? surferTricks.trickID : -1;
			nodes[lastRecordedRing].score = (int)scoreMangager.GetScore(1);
			lastRecordedRing++;
		}
	}

	void OnSongEnded()
	{
		if (nodes == null)
			return;
		// rings the playhead never reached (the song ran out first) keep the last recorded node
		for (int i = Mathf.Max(1, lastRecordedRing); i < nodes.Length; i++)
			nodes[i] = nodes[i - 1];
		Song song = Music.Instance.GetCurrentSong();
		if (song != null)
			GhostBank.Instance.Store(song.Path, nodes);
		nodes = null;
	}
}
