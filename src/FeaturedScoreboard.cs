/*
 * A scoreboard featured by the radio feed: which mod (folder, name, workshop item), which song
 * (name, artist, length) and the mode's library id.
 */

public class FeaturedScoreboard
{
	public struct FeaturedBoard
	{
		public string modDir;
		public string modName;
		public ulong workshopID;
		public string songName;
		public string artistName;
		public int songDurationMS;
		public int modeid_asdatabase;
	}
}
