/*
 * Waits until Steam setup has been tried and the user-friends object is ready, then loads the
 * cached yash file for the current video ID. It reads a few header values, then reopens the file
 * and reads it whole into a byte array. It uploads that array with the player's Steam account
 * fields, downloads the file stored under the same ID, and compares the two byte by byte. The
 * results are written to the log.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

using AS2;

//TESTING VALIDATION YASH UPLOADS AND DOWNLOADS!

public class YashTEST : MonoBehaviour {
	/// <summary>
	/// Unity runs an IEnumerator Start as a coroutine, so each yield return null resumes on the
	/// next frame.
	/// </summary>
	IEnumerator Start () {
		while(!SteamManagerAS2.hasFinishedAttemptingInit) {
			yield return null;
		}
		
		// The upload form below reads username, steamid and sessionToken from this instance, so
		// they must be ready first.
		while(!SteamUserFriends.instance.ready) {
			yield return null;
		}
		
		string correctYashPath=Application.dataPath+"/cache/yash/youtube_"+CoherentYoutubeHandler.youtubeVideoID+".yash";
		FileStream yashFStream;
		if(!File.Exists(correctYashPath)) {
			yield break;
		}
		yashFStream=File.Open(correctYashPath, FileMode.Open, FileAccess.Read);
		if(yashFStream == null) {
			yield break;
		}
		BinaryReader yashBStream=new BinaryReader(yashFStream);
		// BinaryReader reads the header in this order: an int32, a float, then another int32.
		int yashVersion=yashBStream.ReadInt32();
		float yashOffset=yashBStream.ReadSingle();
		int yashSecondaryOffsetCount=yashBStream.ReadInt32();
		yashBStream.Close();
		yashFStream.Dispose();
		// The file is reopened so that the full read begins at byte 0 and includes the header.
		yashFStream=File.Open(correctYashPath, FileMode.Open, FileAccess.Read);
		yashBStream=new BinaryReader(yashFStream);
		byte[] correctYash=new byte[yashFStream.Length];
		Debug.Log("correct yash bytesize:"+yashFStream.Length);
		yashBStream.Read(correctYash, 0, correctYash.Length);
		yashBStream.Close();
		yashFStream.Dispose();
		
		//UPLOAD:
		string steamTicket=SteamUserFriends.instance.GetLatestSteamSessionTickett();
		string uploadURL=Globals.BaseUrl+"/shield/upload_yash.php";
		WWWForm uploadForm=new WWWForm();
		uploadForm.AddField("id", CoherentYoutubeHandler.youtubeVideoID);
		uploadForm.AddBinaryData("yash", correctYash);
		uploadForm.AddField("username", SteamUserFriends.instance.username, System.Text.Encoding.UTF8);
		uploadForm.AddField("steamid", SteamUserFriends.instance.steamid.ToString(), System.Text.Encoding.UTF8);
		uploadForm.AddField("session", SteamUserFriends.instance.sessionToken, System.Text.Encoding.UTF8);
		uploadForm.AddField("steamticket", string.IsNullOrEmpty(steamTicket)?string.Empty:steamTicket, System.Text.Encoding.UTF8);
		// Passing a WWWForm makes this a POST request, and yield return suspends until the
		// response arrives.
		WWW uploadWWW=new WWW(uploadURL, uploadForm);
		yield return uploadWWW;
		//Get the result -----
		if( string.IsNullOrEmpty( uploadWWW.error ) ) {
			Debug.Log("uploaded yash:"+uploadWWW.text);
		}
		else {
			Debug.LogError("Error uploading yash: "+uploadWWW.error);
		}
		uploadWWW.Dispose();
		
		//DOWNLOAD:
		string downloadURL=Globals.BaseUrl+"/shield/download_yash.php";
		WWWForm downloadForm=new WWWForm();
		downloadForm.AddField("id", CoherentYoutubeHandler.youtubeVideoID);
		// The download request sends only the video ID, so it fetches whatever is stored under
		// that ID.
		WWW downloadWWW=new WWW(downloadURL, downloadForm);
		yield return downloadWWW;
		//Get the result -----
		if( string.IsNullOrEmpty( downloadWWW.error ) ) {
			Debug.Log("downloaded yash");
			byte[] downloadedYash=downloadWWW.bytes;
			//COMPARING FILES:
			bool good=true;
			// Bytes are compared only when the lengths match, and every index that differs is
			// logged, not just the first.
			if(downloadedYash.Length==correctYash.Length) {
				for(int i=0; i<downloadedYash.Length; i++) {
					if(correctYash[i] != downloadedYash[i]) {
						good=false;
						Debug.LogError("Yash mismatch at index:"+i);
					}
				}
			}
			else {
				good=false;
				Debug.LogError("yash files not same size. downloaded one is:"+downloadWWW.bytes.Length);
			}
			// Success is reported only if the sizes matched and no byte differed.
			if(good) {
				Debug.Log("Yash match verified!");
			}
		}
		else {
			Debug.LogError("Error downloading yash: "+downloadWWW.error);
		}
		downloadWWW.Dispose();
	}
}
