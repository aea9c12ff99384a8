/*
 * Holds per-song-list-entry data: an album art hash and two flags.
 */
using UnityEngine;


using System.Security.Cryptography;
using Ionic.Zlib;

public class SongListExtraInfo : MonoBehaviour
{
	public string localDatabaseAlbumArtHash;
	public bool bigImageTagFetchAlreadyTried;
	public bool webMusic;
}
