/*
 * Supplies what the launcher applies when gameplay starts in the editor with no song chosen: a
 * fallback song, league, mode, character and skin script, plus GameOptions bound to the UI layer.
 */
using Coherent.UI.Binding;

[CoherentType(PropertyBindingFlags.All)]
public struct GameOptions
{
	public string Backend;
	/// <summary>
	/// Exposed to the UI binding as NetworkPort rather than NetPort.
	/// </summary>
	[CoherentProperty("NetworkPort")]
	public uint NetPort { get; set; }
	public uint Width;
	public uint Height;
	
	public string Username
	{
		get
		{
			return System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToString();
		}
	}
}
public static class GameplayLaunchedFromEditor_Data {
	public static Song GetSong(){
		Song song = new Song("c:/idontexist.mp3", null);
		// Each candidate is tried only if the previous file is missing; if none exists, the last
		// one is still returned.
		if(!System.IO.File.Exists(song.Path)){
			song = new Song("E:/zSteam_MtBaldy/SteamApps/common/Magic 2014/Audio/Music/ZENDIKAR_MIX_4.mp3", null);
		}
		if(!System.IO.File.Exists(song.Path)){
			song = new Song("C:/Users/Welvera/Dropbox/Music/Florence + The Machine/Ceremonials (Deluxe Edition) _manuallyAdded/10 - Spectrum.mp3", null);
		}
		if(!System.IO.File.Exists(song.Path)){
			song = new Song("C:/music/Dragonforce/Inhuman Rampage/01 - Through The Fire And Flames (Album Version).mp3", null);
		}
		return song;
	}
	public static Game.Modes mode;
	public static Game.Leagues league = Game.Leagues.Pro;
	public static int defaultCharacterID = 3;
	public static string skinScript = "skins/greycity";
}
