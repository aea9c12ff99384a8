/*
 * Collects typed characters into a player name and shows it on this object's TextMesh with a
 * blinking cursor. Start loads the saved name from PlayerPrefs, falling back to "Username", and
 * GetPlayerName saves the current name before returning it.
 */
using UnityEngine;

public class SongBrowser_NameCaptureField : MonoBehaviour 
{
	private string playerName = string.Empty;
	private TextMesh textMesh;
	
	private float cursorTimer = 0.0f;
	private bool showCursor = false;
	
	void Start( ) 
	{
		textMesh = gameObject.GetComponent<TextMesh>();
	
		playerName = PlayerPrefs.GetString("AudiosurfPlayerName");
		if (playerName.Length < 1)
		{
			playerName = "Username";
		}

	}
	
	public string GetPlayerName( )
	{
		PlayerPrefs.SetString("AudiosurfPlayerName", playerName);
		return playerName;
	}
	
	void Update( ) 
	{
		string str = Input.inputString;
		foreach ( char c in str )
		{
			// Backspace removes the last character, and does nothing when the name is empty.
			if ( c == "\b"[ 0 ] )
			{
				if ( playerName.Length != 0 )
				{
					playerName = playerName.Substring ( 0, playerName.Length - 1 );
				}
			}
			else if ( c != "\n"[ 0 ] && c != "\r"[ 0 ] )
			{
				playerName += c;
			}
		}
		
		cursorTimer += Time.deltaTime;
		// The cursor toggles about every 0.3 seconds.
		if (cursorTimer > .3f)
		{
			cursorTimer = 0.0f;
			showCursor = !showCursor;
		}
		
		textMesh.text = playerName + (showCursor ? "|" : string.Empty);
	}
}
