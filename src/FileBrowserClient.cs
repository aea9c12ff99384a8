/*
 * Draws a small IMGUI menu for choosing a song file and starting a match. A chosen path arrives
 * through OpenFile and is shown as the message; StartGame hands it to Music before loading a
 * scene. Opening the file dialog is passed by SendMessage to other components on the same
 * GameObject.
 */
using UnityEngine;
using System.IO;

public class FileBrowserClient:MonoBehaviour
{

	string message = string.Empty;
	string pathChar = "/";
	string path = string.Empty;

	private void Awake()
	{
		if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer) {
			pathChar = "\\";
		}
	}

	// Use this for initialization
	private void Start()
	{
		Song currSong = Music.Instance.GetCurrentSong ();
		if (currSong != null) {
			this.path = currSong.Path;
			this.message = this.path;
		}
	}

	private void OnGUI()
	{
		if (GUI.Button(new Rect(100, 50, 120, 30), "Select Song")){

			// A path longer than 4 characters counts as a chosen song, and the dialog then opens
			// in that song's folder.
			if( this.path.Length > 4 ){
				this.SendMessage("SetPath", Path.GetDirectoryName(path) + "/");
				this.SendMessage("OpenFileWindow");
			}
			else{
				this.SendMessage("OpenFileWindow");
			}
		}

		if (GUI.Button(new Rect(100, 200, 150, 30), "Play"))
		{
			this.StartGame(1);
		}
		GUI.Label(new Rect(100, 150, 500, 60), this.message);
	}

	public void OpenFile(string pathToFile)
	{
		this.path = pathToFile;
		this.message = path;
	}

	public void StartGame(int mode){
		if( path.Length > 4 )
		{
			Music.Instance.SetCurrentSong( new Song( this.path, null ), false );
			// Modes 1 and 2 load the Tricky scene for one or two players, 3 loads Puzzle for one,
			// and any other value loads PuzzleBattle for two; the Play button passes 1.
			switch( mode )
			{
			case 1:
				Game.Instance.playerCount = 1;
				Application.LoadLevel( "GameplayTricky" );
				break;
			case 2:
				Game.Instance.playerCount = 2;
				Application.LoadLevel( "GameplayTricky" );
				break;
			case 3:
				Game.Instance.playerCount = 1;
				Application.LoadLevel( "GameplayPuzzle" );
				break;
			default:
				Game.Instance.playerCount = 2;
				Application.LoadLevel( "GameplayPuzzleBattle" );
				break;
			}
		}
		else
		{
			this.message = "Please choose a song before playing.";
		}
	}

	public void SaveFile(string pathToFile)
	{
		// If the separator is absent, LastIndexOf gives -1 and the whole path is shown.
		int lastIndex = pathToFile.LastIndexOf(pathChar);
		this.message = "You're saving file: " + pathToFile.Substring(lastIndex + 1, pathToFile.Length - lastIndex - 1);
	}

	public void OnApplicationQuit()
	{
		MediaPlayer.Instance.Dispose();
    }
}
