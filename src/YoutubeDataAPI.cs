/*
 * Exposes two static fields; Start is a coroutine that ends immediately, doing nothing.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using System.Security.Cryptography;
using AS2;

public class YoutubeDataAPI : MonoBehaviour {
	public static bool busyGettingSongs;
	public static Song[] songResults;
	
	IEnumerator Start () {
		yield break;
	}
}
