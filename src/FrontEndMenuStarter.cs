/*
 * On start, opens "HelpOptionsMenu" through the Menu base; activating this menu loads
 * "TitleScreen".
 */
using UnityEngine;
using DarkTonic.MasterAudio;

public class FrontEndMenuStarter : Menu
{
	public override void Start ( )
	{
		this.startOtherMenu ( "HelpOptionsMenu" );
	}
	
	public override void activate ( )
	{
		Application.LoadLevel( "TitleScreen" );
	}
}
