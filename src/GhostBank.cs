/*
 * Keeps the last finished ride of each song as a ghost (one GhostRecorder.GHOSTNODE per ring), by
 * song path, for as long as the game runs.
 */
using System.Collections.Generic;

public class GhostBank {

	static GhostBank instance;
	public static GhostBank Instance
	{
		get
		{
			if (instance == null)
				instance = new GhostBank();
			return instance;
		}
	}

	Dictionary<string, GhostRecorder.GHOSTNODE[]> ghosts = new Dictionary<string, GhostRecorder.GHOSTNODE[]>();

	public void Store(string songPath, GhostRecorder.GHOSTNODE[] nodes)
	{
		ghosts[songPath ?? string.Empty] = nodes;
	}

	// the ghost of the song, or null when the song has not been ridden to its end yet
	public GhostRecorder.GHOSTNODE[] GetGhost(string songPath)
	{
		GhostRecorder.GHOSTNODE[] nodes;
		ghosts.TryGetValue(songPath ?? string.Empty, out nodes);
		return nodes;
	}
}
