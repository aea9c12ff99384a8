/*
 * Start finds extras.xml, parses it once and publishes its settings through static fields and a
 * broadcast message. Nodes that are absent leave the current values unchanged.
 */
using UnityEngine;
using System.IO;
using System.Xml;
 
public class Extras : MonoBehaviour
{
	public static bool autocenterVehicle = true;
	public static bool allowhowtoplay_usingembeddedbrowser = true;
	public static string lastfmUsername = null;
	
	void Start()
	{
		string parentDir = Directory.GetParent(Application.dataPath).FullName;
		string path = parentDir + Path.DirectorySeparatorChar + "extras.xml";
		// The saved choice is read first so the file, when present, can override it; 1 is the
		// default.
		autocenterVehicle = PlayerPrefs.GetInt ("AutoCenterVehicle", 1) > 0;
		// macOS players try the data folder, then its parent, then the grandparent; the last path
		// is kept even if missing.
		if (Application.platform == RuntimePlatform.OSXPlayer) {
			path = Application.dataPath + "/extras.xml";
			if(!File.Exists(path)) {
				path = Directory.GetParent(Application.dataPath).FullName + "/extras.xml";
				if(!File.Exists(path)) {
					path = Directory.GetParent(Directory.GetParent(Application.dataPath).FullName).FullName + "/extras.xml";
				}
			}
		}
		if(File.Exists(path)) {
			string xmlTextRes = File.ReadAllText(path);
			XmlDocument doc = new XmlDocument();
			// A null resolver stops external DTDs and entities from being fetched.
			doc.XmlResolver = null;
			doc.LoadXml(xmlTextRes);
			
			XmlNode lastfmUsernameNode = doc.SelectSingleNode("/extras/lastfm/username");
			XmlNode lastfmPasswordNode = doc.SelectSingleNode("/extras/lastfm/password");
			if(lastfmUsernameNode!=null && lastfmPasswordNode!=null){
				string username = lastfmUsernameNode.InnerText;
				string password = lastfmPasswordNode.InnerText;
				// Placeholder values clear both fields, so null credentials are still broadcast.
				if (username == "username" || password == "password" || username == "yourusername" || password == "yourpassword") {
					username = null;
					password = null;
				}

				lastfmUsername = username;
				Messenger<string, string>.Broadcast("SetLastfmCredentials", username, password);
			}

			XmlNode autocenterVehicleNode = doc.SelectSingleNode("/extras/controls/autocentervehicle");
			if(autocenterVehicleNode!=null){
				// Only "false", in any case, disables it; any other text saves 1 but leaves the
				// field as loaded.
				if (autocenterVehicleNode.InnerText.ToLower() == "false")
				{
					autocenterVehicle = false;
					PlayerPrefs.SetInt("AutoCenterVehicle", 0);
				}
				else
				{
					PlayerPrefs.SetInt("AutoCenterVehicle", 1);
				}
			}

			// Reset on every load, so only a false node disables it.
			allowhowtoplay_usingembeddedbrowser = true;
			XmlNode allowhowtoplay_usingembeddedbrowserNode = doc.SelectSingleNode("/extras/loading/allowhowtoplayusingembeddedbrowser");
			if(allowhowtoplay_usingembeddedbrowserNode!=null)
			{
				if (allowhowtoplay_usingembeddedbrowserNode.InnerText.ToLower() == "false")
				{
					allowhowtoplay_usingembeddedbrowser = false;
				}
			}
		}
	}
}
