/*
 * Forwards this camera's pre-render event to the shared SkyscreenSetter, which skips repeat
 * updates within one frame.
 */
using UnityEngine;
using static SongSync;

public class SkyScreenSetter_ExtraCam : MonoBehaviour 
{

	public SkyscreenSetter skyscreenSetter;

	private void OnPreRender()
	{
		
		skyscreenSetter.UpdateShadersIfNeeded();

	}

}
