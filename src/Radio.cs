/*
 * Downloads a radio XML from the base URL once at start and fills two static lists. Songs come
 * from deserializing each Song element, and featured leaderboard entries are built field by field
 * from each Leaderboard element. The object survives scene loads. If the request reports an error,
 * neither list is touched, so both keep whatever they held before.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

public class Radio : MonoBehaviour
{
	public static List<Song> radioSongs;

	public static List<FeaturedScoreboard.FeaturedBoard> radioBoards;

	public static Radio instance;

	private void Awake()
	{
		Object.DontDestroyOnLoad(this);
	}

	private IEnumerator Start()
	{
		string xmlURL = AS2.Globals.BaseUrl + "/as/as2radio.xml";
		WWW www = new WWW(xmlURL);
		while (!www.isDone)
		{
			// Polls once per frame until the request completes.
			yield return new WaitForEndOfFrame();
		}
		if (string.IsNullOrEmpty(www.error))
		{
			radioSongs = new List<Song>();
			radioBoards = new List<FeaturedScoreboard.FeaturedBoard>();
			XmlDocument xmlDocument = new XmlDocument();
			// With no resolver set, external DTDs or entities named in the document are not
			// fetched.
			xmlDocument.XmlResolver = null;
			xmlDocument.LoadXml(www.text);
			foreach (XmlNode item in xmlDocument.GetElementsByTagName("Song"))
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(Song));
				// Each Song element is prefixed with an XML declaration and deserialized on its
				// own, so one serializer call reads exactly one song.
				using (StringReader input = new StringReader("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + item.OuterXml))
				{
					Song song = (Song)xmlSerializer.Deserialize(input);
					// The client id token is appended to each song's path as a query parameter.
					song.specialPath = song.specialPath + "?client_id=" + SoundCloud.clientIDToken;
					radioSongs.Add(song);
				}
			}
			foreach (XmlNode item2 in xmlDocument.GetElementsByTagName("Leaderboard"))
			{
				// Fields whose child element is absent keep their default values.
				FeaturedScoreboard.FeaturedBoard item = default(FeaturedScoreboard.FeaturedBoard);
				foreach (XmlNode childNode in item2.ChildNodes)
				{
					// Child elements with any other name are ignored.
					switch (childNode.Name)
					{
					case "modDir":
						item.modDir = childNode.InnerText;
						break;
					case "modName":
						item.modName = childNode.InnerText;
						break;
					case "workshopID":
						// A value that fails to parse leaves the field at 0, because TryParse
						// writes the default on failure.
						ulong.TryParse(childNode.InnerText, out item.workshopID);
						break;
					case "songName":
						item.songName = childNode.InnerText;
						break;
					case "artistName":
						item.artistName = childNode.InnerText;
						break;
					case "songDurationMS":
						int.TryParse(childNode.InnerText, out item.songDurationMS);
						break;
					case "modeid":
						int.TryParse(childNode.InnerText, out item.modeid_asdatabase);
						break;
					}
				}
				radioBoards.Add(item);
			}
		}
		www.Dispose();
	}
}
