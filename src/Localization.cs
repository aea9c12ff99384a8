/*
 * Holds one static string table. In the editor, localize returns its input unchanged and records
 * every new non-empty string as an identity pair. It tries a file write at most every five
 * seconds. In a build, localize looks the string up in a table filled by LoadLanguage and returns
 * the input when no entry exists.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

class Localization
{
    private static Dictionary<string, string> localMap = new Dictionary<string, string>();

    private static float lastTimeWroteToFile = 0f;
    private static string standin = "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx"; 
    public static void WriteToXMLFile()
    {

    	// EncodeName makes each key a valid element name; "Loading..." stays as it is, but a space
    	// becomes "_x0020_".
    	XElement localizationXML = new XElement("root", localMap.Select(kv => new XElement(System.Xml.XmlConvert.EncodeName(kv.Key), kv.Value)));
    	File.WriteAllText(Application.dataPath + "/as2loc.xml", localizationXML.ToString());

    }
    public static void WriteToPOFile()
    {
    }

    public static string localize(string s)
    {
        string result = s;

        if (Application.isEditor)
        {
            if (!string.IsNullOrEmpty(s))
            {
                if (!localMap.ContainsKey(s))
                {
                    localMap.Add(s, s);
                }
            }
            // Throttled by real time to one attempt every five seconds, however often localize is
            // called.
            if (Time.realtimeSinceStartup - lastTimeWroteToFile > 5)
            {
                lastTimeWroteToFile = Time.realtimeSinceStartup;
                WriteToPOFile();
            }

            result = s;
        }
        else
        {
            // In builds s must be non-null, because a Dictionary lookup throws on a null key.
            if (!localMap.TryGetValue(s, out result))
            {
                result = s;
            }
        }
        return result;

    }

    public static bool LoadLanguage(string filename)
    {

        string filepath = "Languages/" + filename + ".po";

        TextAsset ta = (TextAsset)Resources.Load(filepath, typeof(TextAsset));

        if (ta == null)
        {
            Debug.LogError("[TextManager] " + filepath + " file not found.");
            return false;
        }

        Debug.Log("[TextManager] loading: " + filepath);

        if (localMap == null) localMap = localMap = new Dictionary<string, string>();

        // Clears the previous language so strings missing from the new file fall back to their
        // source text.
        localMap.Clear();

        StringReader sr = new StringReader(ta.text);

        string msgid = null;
        string msgstr = null;

        string line;
        while ((line = sr.ReadLine()) != null)
        {
            if (line.StartsWith("msgid \""))
            {
                // Strips the 'msgid "' prefix and the closing quote: 'msgid "Loading..."' gives
                // "Loading...". Only single-line entries are read, and escape sequences are kept
                // as typed.
                msgid = line.Substring(7, line.Length - 8);
            }
            else if (line.StartsWith("msgstr \""))
            {
                msgstr = line.Substring(8, line.Length - 9);
            }
            else if (msgid != null && msgstr != null)
            {
                localMap.Add(msgid, msgstr);
                msgstr = null;
                msgid = null;
            }
        }
        if (msgid != null && msgstr != null)
        {
            localMap.Add(msgid, msgstr);
        }
        sr.Close();

        return true;
    }
}
