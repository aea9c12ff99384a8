/*
 * Runs at start-up: judges the machine (system and video memory) so that art caches, the social
 * lists and album art sizes can be cut down on small machines, and says whether YouTube songs may
 * be fetched at all.
 */
using UnityEngine;

public class Start_GetActiveController : MonoBehaviour
{
	public static bool allowYoutube = true;
	public static bool lowSystemMem;
	public static bool lowVideoMem;

	public int lowSystemMemMB = 4000;
	public int lowVideoMemMB = 1000;

	void Start()
	{
		lowSystemMem = SystemInfo.systemMemorySize < lowSystemMemMB;
		lowVideoMem = SystemInfo.graphicsMemorySize < lowVideoMemMB;
		Debug.Log("system memory " + SystemInfo.systemMemorySize + " MB, video memory " + SystemInfo.graphicsMemorySize + " MB");
	}
}
