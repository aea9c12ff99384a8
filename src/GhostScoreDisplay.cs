/*
 * Shows the ghost of the last finished ride of the current song beside this ride: at GameplayStart it
 * takes the song's ghost from the GhostBank (none on a first ride: then it shows nothing), and every
 * frame it shows the score the ghost had at the playhead's ring and moves the ghost rider marker, if
 * one is set, to where the ghost was on the track.
 */
using UnityEngine;

public class GhostScoreDisplay : MonoBehaviour 
{
	public TextMesh scoreText;
	public Transform ghostRider;

	GhostDisplay ghost;

	void OnEnable()
	{
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger.AddListener("EndCleanup", OnEndCleanup);
	}

	void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger.RemoveListener("EndCleanup", OnEndCleanup);
	}

	void OnGameplayStart()
	{
		ghost = null;
		Song song = Music.Instance.GetCurrentSong();
		GhostRecorder.GHOSTNODE[] nodes = song != null ? GhostBank.Instance.GetGhost(song.Path) : null;
		if (nodes != null && nodes.Length == Highway.Instance.rings.Length)
			ghost = new GhostDisplay(nodes);
		Show(ghost != null);
	}

	void OnEndCleanup()
	{
		ghost = null;
		Show(false);
	}

	void Show(bool show)
	{
		if (scoreText != null)
			scoreText.text = string.Empty;
		if (ghostRider != null)
			ghostRider.gameObject.SetActive(show);
	}

	void Update()
	{
		if (ghost == null || !Game.Instance.gameplayStarted)
			return;
		SongSync.HighwayPosition playhead = SongSync.Playhead;
		GhostRecorder.GHOSTNODE node = ghost.GetNodeAt(playhead);
		if (scoreText != null)
			scoreText.text = "Ghost: " + node.score.ToString("#,0");
		if (ghostRider != null)
			ghost.PlaceOnTrack(ghostRider, playhead);
	}
}
