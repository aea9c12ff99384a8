/*
 * Sits on a scoreboard row and remembers whose row it is (Steam ID) and whether that user's avatar
 * has been put on it yet.
 */
using UnityEngine;

public class SteamidHolder : MonoBehaviour
{
	public ulong steamid;
	public bool avatarUpdated;
}
