/*
 * Wraps the SoundCloud web API for a Unity player. It shows an in-game web login view, keeps the
 * token that results, then builds an in-memory tree of Folder and Track items from the user's own
 * tracks, followings, playlists, groups and activity feed. Search results go into a separate flat
 * folder. Callers run login first, then getMyContent or getSearchContent as coroutines on any
 * MonoBehaviour; after that getFolder, getSong, getSearchResults and getSearchSong read the trees
 * by path or by index. Folders for followed users, playlists and groups carry a populateItems
 * closure, so their tracks are fetched synchronously only when findItem first walks into them. The
 * single WebClient, the downloading flag and downloadedString are shared by every asynchronous
 * fetch, so downloadString calls must not overlap.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;

public class SoundCloud
{
    /// <summary>
    /// Sent as the client_id query value on public stream URLs, on the search request and on the
    /// connect page opened by login.
    /// </summary>
    public static string clientIDToken = "YOUR_SOUNDCLOUD_CLIENT_ID";

    /// <summary>
    /// Null until the login catcher reports a token; getLoggedIn tests only this, and
    /// fakeHandleException clears it again.
    /// </summary>
    public string token;
    /// <summary>
    /// One instance serves both the blocking DownloadString in getTracks and the async
    /// DownloadStringAsync in downloadString; WebClient refuses a second operation while one is
    /// still running.
    /// </summary>
    WebClient client = new WebClient();
    public static bool ShowingLoginWindow = false;
    /// <summary>
    /// getTrack rejects any track whose duration in milliseconds is at or above this value.
    /// </summary>
    int maxTrackDuration = 1200000; //20 min = 1200sec * 1000ms/sec
    /// <summary>
    /// 123000 ms is 123 seconds; getTrack also rejects durations at or below it, so 123000 is
    /// dropped and 123001 is kept.
    /// </summary>
    int minTrackDuration = 123000;
    /// <summary>
    /// Set once the first profile fetch in getMyContent returns a non-null response.
    /// </summary>
    static bool unityWWWHasDownloadedFromSoundcloud=false;

    /// <summary>
    /// Decodes responses as UTF-8 and routes async completions to onDownloadFinish, which clears
    /// the downloading flag that waitForDownload polls.
    /// </summary>
    public SoundCloud()
    { 
        client.Encoding = Encoding.UTF8;
        client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(onDownloadFinish);
    }

    /// <summary>
    /// Strips the first and last character, which turns a JSON string field's ToString output such
    /// as "abc" with quotes into abc; input shorter than two characters makes Substring throw.
    /// </summary>
    public static string chopQuotes(string s)
    { 
        return s.Substring(1,s.Length-2);
    }

    /// <summary>
    /// Removes every occurrence of each listed character, so a title can serve as one path segment;
    /// for example "AC/DC: Live?" becomes "ACDC Live". Dropping / and \ keeps findItem's separator
    /// split from cutting a title in two.
    /// </summary>
    string exterminateBadPathChars(string s)
    {
        string chars = @"<>:""/\|?*";
        for (int i = 0; i < chars.Length; i++)
        { 
            char cc = chars[i];
            while (s.IndexOf(cc) >= 0)
            {
                int index = s.IndexOf(cc);
                s = s.Remove(index, 1);
            }
        }
        return s;
    }

    /// <summary>
    /// Re-encodes the text as UTF-8 bytes, converts those bytes from UTF-8 to Latin-1, then reads
    /// the result as UTF-8. For example, the two characters "Ã©" become the UTF-8 bytes C3 83 C2
    /// A9, Latin-1 reduces them to C3 A9, and decoding gives "é".
    /// </summary>
    public static string FixDoubleEncodedUTF8String(string utf8Str)
    {
        System.Text.Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
        var encoding8 = Encoding.UTF8;
        byte[] originalBytes = encoding8.GetBytes(utf8Str);
        // Convert from UTF-8 to payload encoding
        byte[] convertedBytes = Encoding.Convert(encoding8, latin1, originalBytes);
        return new System.Text.UTF8Encoding().GetString(convertedBytes);
    }

    public static string undoUnicodeEscapes(string value)
    {
        return Regex.Replace(value, @"\\u(?<Value>[a-fA-F0-9]{4})", m =>
        {
            return ((char)int.Parse(m.Groups["Value"].Value,
            System.Globalization.NumberStyles.HexNumber)).ToString();
        });
    }

    /// <summary>
    /// Static so the static certificate callback and the instance code can share one logging
    /// helper.
    /// </summary>
    public static void print(string s)
    { 
        UnityEngine.Debug.Log(s);
    }

    /// <summary>
    /// Logged in only means a token is held; its validity is not checked here.
    /// </summary>
    public bool getLoggedIn()
    {
        return token != null;
    }

    /// <summary>
    /// Activates the first child of Web_Coherent before the lookup because GameObject.Find returns
    /// only active objects; that child stays active until hideLoginWindow turns it off.
    /// </summary>
    UnityEngine.GameObject getLoginCamera()
    { 
        GameObject.Find("Web_Coherent").transform.GetChild(0).gameObject.SetActive(true);
        return GameObject.Find("WebViewCamera");
    }

    /// <summary>
    /// Tears down the web view and the catcher on the login camera, then hides the Web_Coherent
    /// child and clears the static flag. Busy channel 1 is hidden only when a view was present.
    /// Destroying the catcher also runs its OnDestroy, which gives gamepad focus back.
    /// </summary>
    public void hideLoginWindow()
    {
        GameObject wc = getLoginCamera();
        CoherentUIView c = wc.GetComponent<CoherentUIView>();
        if (c != null)
        {
            UnityEngine.GameObject.Destroy(c);
            Messenger<int>.Broadcast("HideBusyAnimation", 1);
        }

        SoundCloudLoginCatcher scc = wc.GetComponent<SoundCloudLoginCatcher>();
        if (scc != null)
        {
            UnityEngine.GameObject.Destroy(scc);
        }
        GameObject.Find("Web_Coherent").transform.GetChild(0).gameObject.SetActive(false);
        ShowingLoginWindow = false;
    }

/// <summary>
/// Accepts any certificate that has no policy errors. Otherwise it accepts only requests whose URI
/// holds ?oauth_token=, whose certificate subject names a wildcard sndcdn.com or soundcloud.com
/// host, and whose only error kind is chain errors. Each chain status must then be either
/// RevocationStatusUnknown, NoError, or UntrustedRoot on an element with one pinned thumbprint.
/// </summary>
private static bool CertificateValidationCallBack(
	object sender,
	System.Security.Cryptography.X509Certificates.X509Certificate certificate,
	System.Security.Cryptography.X509Certificates.X509Chain chain,
	System.Net.Security.SslPolicyErrors sslPolicyErrors)
{
    // If the certificate is a valid, signed certificate, return true.
    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
    {
        return true;
    }

    WebRequest request = sender as WebRequest;
    // A sender that is not a WebRequest, or a URL without an oauth token query, fails right away
    // whenever any policy error exists.
    if (request == null || !request.RequestUri.OriginalString.Contains("?oauth_token="))
    {
        return false;
    }

    
    if (!certificate.Subject.Contains("CN=*.sndcdn.com") && !certificate.Subject.Contains("CN=*.soundcloud.com"))
    {
        print("Reject unknown certificate:" + certificate.Subject);
        return false;
    }



    // If there are errors in the certificate chain, look at each error to determine the cause.
    if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
    {
        if (chain != null && chain.ChainStatus != null)
        {
            // Pairs each status entry with the chain element at the same index.
            for (int i=0;i<chain.ChainStatus.Length;i++)
            {
                System.Security.Cryptography.X509Certificates.X509ChainStatus status = chain.ChainStatus[i];
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = chain.ChainElements[i].Certificate;
                if (status.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.RevocationStatusUnknown)
                {
                    continue;
                }
                else
                {
                    if (status.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot)
                    {
                        // Compares the element's thumbprint, as the uppercase hex string from
                        // GetCertHashString, with one fixed value; a match lets this
                        // untrusted-root entry pass.
                        if (cert.GetCertHashString() == "2A3CF4BDDC74CCAA480558F9D8D1D2A084F34B31")
                            continue;
                    }
                    if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
                    {
                        // If there are any other errors in the certificate chain, the certificate is invalid,
                        // so the method returns false.
                        print("No like this certificate:");
                        print(certificate.Subject);
                        print(status.StatusInformation);
                        return false;
                    }
                }
            }
        }

        // Reached only when every chain status was tolerated, or when no chain status array was
        // available.
        return true;
    }

    // Errors other than chain errors, such as a name mismatch on its own, end here as a rejection.
    return false;
}

    static bool haveSet = false; 
    /// <summary>
    /// ServicePointManager's callback is process-wide and affects every later .NET web request;
    /// haveSet makes sure it is installed only once.
    /// </summary>
    public static void setCertificatePolicy()
    {
        if (!haveSet)
        {
            haveSet = true;
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
        }
    }

    /// <summary>
    /// Opens the connect page in a fresh web view on the login camera and attaches a
    /// SoundCloudLoginCatcher. When the catcher invokes its loggedInCallback, the token is stored
    /// before the caller's callback runs. Any exception while building the view reports failure
    /// synchronously through failedLogInCallback. ShowingLoginWindow stays true until
    /// hideLoginWindow.
    /// </summary>
    public void login(System.Action loggedInCallback, System.Action failedLogInCallback)
    {
        setCertificatePolicy();
        ShowingLoginWindow = true;
        GameObject wc = getLoginCamera();//This was created in soundcloud helper...

        wc.GetComponent<Camera>().depth = 58;//Needs to be in front of everything because we're a login dialog! don't want anyone to click on a non login dialog whil you're logging in!
        CoherentUIView c = wc.GetComponent<CoherentUIView>();
        if (c != null)
        {
            UnityEngine.GameObject.Destroy(c);//So we can relog even though we're already mid login.
        }


        try
        {
            CoherentUIView cuiv = wc.AddComponent<CoherentUIView>();
            // Flips the view vertically only for OpenGL on Linux and macOS players.
            if (SystemInfo.graphicsDeviceVersion.ToLower().Contains("opengl"))
            {
                if (Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.OSXPlayer)
                {
                    cuiv.FlipY = true;
                }
            }
            wc.AddComponent<SoundCloudLoginCatcher>();
            c = cuiv;
            // Asks for a non-expiring scope with response_type code_and_token; the redirect target
            // is a URL-encoded custom scheme, and the catcher turns on URL request interception
            // for the view.
            c.Page = "https://soundcloud.com/connect?client_id="+clientIDToken+"&redirect_uri=qq%3A%2F%2Fq&scope=non-expiring&response_type=code_and_token&display=popup";
            SoundCloudLoginCatcher scc = wc.GetComponent<SoundCloudLoginCatcher>();
            scc.loggedInCallback = (string token) => { this.token = token; loggedInCallback(); };
            scc.failedLogInCallback = failedLogInCallback;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("failed to launch soundcloud login page with error:" + e.ToString());
            failedLogInCallback();
        }
    }

    /// <summary>
    /// Cache from user id to avatar URL, filled while followings are read and consulted by getTrack
    /// when artwork is missing; null until the first store, and a repeated id overwrites the
    /// earlier entry.
    /// </summary>
    Dictionary<ulong, string> useridAvatarURLs = null;

    void StoreAvatarURL(ulong id, string avatarURL)
    {
        if (useridAvatarURLs == null)
            useridAvatarURLs = new Dictionary<ulong, string>();

        useridAvatarURLs[id] = avatarURL;
    }

    /// <summary>
    /// Returns null for an unknown id or before anything has been cached.
    /// </summary>
    string GetAavatarURL(ulong id)
    {
        if (useridAvatarURLs != null && useridAvatarURLs.ContainsKey(id))
        {
            return useridAvatarURLs[id];
        }
        return null;
    }
    
    /// <summary>
    /// Base of the tree; title is the folder name for folders and the display title for tracks.
    /// </summary>
    public class Item
    {
        public string title;
    }

    /// <summary>
    /// duration is in milliseconds, url is the stream address with its query already appended, and
    /// filename is the sanitized title used as the path segment.
    /// </summary>
    public class Track : Item
    {
        public string filename;
        public string url;
        public string artist;
        public long duration;
        public string pictureUrl;
        public string ownerAvatarUrl;
        public UInt64 soundCloudOwnerID=0;

        public string linkUrl;

        public long id;
    }

    /// <summary>
    /// items stays null until populateItems fills it, if one is set; getFolder reports false for a
    /// folder that has not been loaded.
    /// </summary>
    public class Folder : Item
    {
        public List<Item> items;

        public string avatarURL;

        public UInt64 soundCloudUserID;

        public System.Action populateItems;
    }

    /// <summary>
    /// root is built by getMyContent; rootSearch is a flat folder rebuilt on every search.
    /// </summary>
    public Folder root;
    public Folder rootSearch;

    /// <summary>
    /// Throws a bare Exception when the condition is false.
    /// </summary>
    static void assert(bool condition)
    {
        if (!condition)
            throw new Exception();
    }

    /// <summary>
    /// Walks root one separator-delimited segment at a time, skipping empty and "sc:" segments. The
    /// first child whose track filename or folder title matches is taken, and an unloaded folder is
    /// populated on the way. For example, on Windows "sc:\Playlists\Mix\Intro" passes through the
    /// Playlists and Mix folders and returns the track Intro. A track match returns at once, even
    /// with segments left. An empty path returns root, and an unmatched segment returns null.
    /// </summary>
    Item findItem(string path)
    {
        if (root == null)
            return null;

        Folder folder = root;

        foreach (string part in path.Split(Path.DirectorySeparatorChar))
        {
            if (part == string.Empty || part == "sc:")
                continue;

            bool found = false;
            foreach (Item item in folder.items)
            {
                if (item is Track && ((Track)item).filename == part)
                {
                    return item;
                }
                else if (item is Folder && item.title == part)
                {
                    Folder f = (Folder)item;
                    // populateItems runs a blocking network fetch here, on the caller's thread.
                    if (f.items == null && f.populateItems != null)
                    {
                        f.populateItems();
                        assert(f.items != null);
                    }
                    found = true;
                    folder = f;
                    break;
                }
            }
            if (!found)
                return null;
        }
        return folder;
    }

    public Song getSearchSong(int songid)
    {
        if (rootSearch != null && rootSearch.items.Count > songid)
        {
            Item item = rootSearch.items[songid];
            if (!(item is Track))
                return null;

            assert(item != null);
            Track track = (Track)item;
            Song song = new Song("sc://", null);
            song.specialPath = track.url;
            song.Name = track.title;
            song.artist.Name = track.artist;
            song.durationMilliseconds = (uint)track.duration;
            song.specialDuration = song.DurationSeconds = (float)song.durationMilliseconds / 1000;
            song.pictureUrl = track.pictureUrl;
            song.ownerAvatarUrl = track.ownerAvatarUrl;
            song.Link = track.linkUrl;
            return song;
        }
        return null;
    }

    /// <summary>
    /// Same conversion as getSearchSong, but the track is found by path through findItem, so
    /// walking the path may load folders lazily.
    /// </summary>
    public Song getSong(string path)
    {
        Item item = findItem(path);
        if (!(item is Track))
            return null;

        assert(item != null);
        Track track = (Track)item;
        Song song = new Song(path, null);
        song.specialPath = track.url;
        song.Name = track.title;
        song.artist.Name = track.artist;
        song.durationMilliseconds = (uint)track.duration;
        song.specialDuration = song.DurationSeconds = (float)song.durationMilliseconds / 1000;
        song.pictureUrl = track.pictureUrl;
        song.Link = track.linkUrl;
        return song;
    }
     
    /// <summary>
    /// Folders go to dirList and track filenames to fileList; because getSearchContent adds only
    /// tracks, dirList stays empty for search results. Returns false when the items list is null.
    /// </summary>
    public bool getSearchResults(List<string> dirList, List<string> fileList)
    {
        Folder folder =rootSearch;
        
        if (folder.items != null)
        {
            foreach (Item item in folder.items)
            {
                if (item is Folder)
                {
                    dirList.Add(item.title);
                }
                else if (item is Track)
                {
                    fileList.Add(((Track)item).filename);
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Lists direct children only; returns false when the path does not end at a folder or the
    /// folder's items are still null.
    /// </summary>
    public bool getFolder(string path, List<string> dirList, List<string> fileList)
    {
        Item item = findItem(path);
        if (!(item is Folder))
            return false;
        assert(item != null);
        Folder folder = (Folder)item;
        if (folder.items != null)
        {
            foreach (Item i in folder.items)
            {
                if (i is Folder)
                {
                    dirList.Add(i.title);
                }
                else if (i is Track)
                {
                    fileList.Add(((Track)i).filename);
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a Track from one JSON object, or returns null. Reasons for null: title, id, duration
    /// or stream_url is missing; sharing is not "public"; streamable is explicitly false; the title
    /// is empty; or the duration is outside the open range 123000 to 1200000 ms. With
    /// allowAvatarUseIfArtMissing set, missing artwork falls back to the owner's cached avatar.
    /// </summary>
    Track getTrack(JSONObject j, bool allowAvatarUseIfArtMissing=true)
    {
        Track track = new Track();
        if (!j.HasField("title") || !j.HasField("id") || !j.HasField("duration") || !j.HasField("stream_url"))
        {
            UnityEngine.Debug.Log("track missing fields");
            return null;
        }

        track.title = undoUnicodeEscapes(SoundCloud.chopQuotes(j["title"].ToString()));

        bool trackIsPublic = false;


        if (!j.HasField("sharing") || SoundCloud.chopQuotes(j.GetField("sharing").ToString()) != "public")
        {
            print("Reject track not public:" + track.title);
            return null;
        }
        else
        {
            trackIsPublic = true;
        }

        if (j.HasField("streamable") && !(bool)j.GetField("streamable"))
        {
            print("Reject track, not streamable:" + track.title);
            return null;
        }


        if (track.title == string.Empty)
        {
            UnityEngine.Debug.Log("track title empty");
            return null;
        }

        if (j.HasField("user") && j["user"].HasField("username"))
        {
            track.artist = undoUnicodeEscapes(SoundCloud.chopQuotes(j["user"]["username"].ToString()));
        }

        if (j.HasField("user") && j["user"].HasField("avatar_url"))
        {
            track.ownerAvatarUrl = SoundCloud.chopQuotes(j["user"]["avatar_url"].ToString());
        }

        // id and duration come from the parser's numeric value and are cast through int; duration
        // is milliseconds.
        track.id = (int)j["id"].n;
        track.duration = (int)j["duration"].n;
        if (trackIsPublic)
        { 
            // The stream URL gets the client id as its query, so ".../stream" becomes
            // ".../stream?client_id=" followed by the id.
            track.url = SoundCloud.chopQuotes(j["stream_url"].ToString()) + "?client_id=" + clientIDToken;
        }
        else
            track.url = SoundCloud.chopQuotes(j["stream_url"].ToString()) + "?oauth_token=" + token;
        track.filename = exterminateBadPathChars(track.title);
        if (j.HasField("artwork_url"))
        {
            track.pictureUrl = SoundCloud.chopQuotes(j["artwork_url"].ToString());
        }
        if(j.HasField("user_id"))
            UInt64.TryParse(j["user_id"].ToString(),out track.soundCloudOwnerID);

        if (allowAvatarUseIfArtMissing)
        {
            // An artwork URL that is null or shorter than 7 characters counts as missing; with no
            // cached avatar the literal "ul" is stored instead.
            if (track.pictureUrl == null || track.pictureUrl.Length < 7)
            {
                UnityEngine.Debug.Log("NO image for " + track.title + " seeking avatar at id:" + track.soundCloudOwnerID.ToString());
                track.pictureUrl = GetAavatarURL(track.soundCloudOwnerID);
                if (track.pictureUrl == null)
                    track.pictureUrl = "ul";
                UnityEngine.Debug.Log("imageURL is now:" + track.pictureUrl);
            }
        }

        if(j.HasField("permalink_url"))
            track.linkUrl=SoundCloud.chopQuotes(j["permalink_url"].ToString());

        // For example, 90000 ms and 1500000 ms are rejected here, while 300000 ms is kept.
        if (track.duration >= maxTrackDuration || track.duration<=minTrackDuration)
        {
            UnityEngine.Debug.Log("track bad length" + track.duration);
            return null;
        }
        return track;
           
    }

    /// <summary>
    /// Blocks the calling thread while it fetches a JSON array of tracks, through the shared
    /// WebClient or Loader's synchronous text call. It keeps only the entries getTrack accepts and
    /// returns null for an empty response. The WebClient path must not run while downloadString has
    /// a fetch in flight.
    /// </summary>
    List<Item> getTracks(string url, bool useUnityWWW=false)
    {
        string text = null;
        if(!useUnityWWW)
            text = client.DownloadString(url);
        else
            text = Loader.instance.SyncGetText(url);
        if (!string.IsNullOrEmpty(text))
        {
            JSONObject j = new JSONObject(text,false);
            List<Item> items = new List<Item>();
            for (int i = 0; i < j.list.Count; i++)
            {
                Track track = getTrack(j[i]);
                if(track!=null)
                    items.Add(track);
            }
            return items;
        }
        UnityEngine.Debug.Log("soundcloud tracks came back empty");
        return null;
    }

    /// <summary>
    /// Yields one frame at a time until onDownloadFinish clears downloading.
    /// </summary>
    IEnumerator waitForDownload(WebClient client)
    {
        while (downloading)
        {
            yield return null;
        }
    }
    /// <summary>
    /// Written by the completion handler and read by coroutines after waiting; volatile keeps those
    /// reads current across threads.
    /// </summary>
    volatile string downloadedString;

    /// <summary>
    /// Cancel and error both leave downloadedString null, which downloadString set before starting,
    /// so callers treat null as failure. On success the result is stored before downloading is
    /// cleared, so a waiter never sees the flag drop ahead of the data.
    /// </summary>
    void onDownloadFinish(object sender, DownloadStringCompletedEventArgs e)
    {
        if (e.Cancelled)
        {
            downloading = false;
        }
        else if (e.Error != null)
        {
            if (e.Error != null)
            {
                print("download error:" + e.Error.ToString());
            }
            downloading = false;
        }
        else
        {
            downloadedString = e.Result;
            downloading = false;
        }
    }


    /// <summary>
    /// Clears the previous result, starts the async fetch and waits for it on anyMB; the caller
    /// reads downloadedString afterwards.
    /// </summary>
    IEnumerator downloadString(MonoBehaviour anyMB, string url)
    {
        downloadedString = null;
        downloading = true;
        client.DownloadStringAsync(new System.Uri(url));
        yield return anyMB.StartCoroutine(waitForDownload(client));
    }

    volatile bool downloading = false;

    /// <summary>
    /// Builds the lambda in its own method so each folder captures its own index and folder, not a
    /// loop variable shared across iterations; the user's track list URL is built from the numeric
    /// id when populateItems runs.
    /// </summary>
    System.Action closureCaptureMakesNoSense(JSONObject j, Folder t, int ii)
    {
        return () => t.items = getTracks("https://api.soundcloud.com/users/" + j[ii]["id"].n.ToString() + "/tracks.json?oauth_token=" + token, false);

    }


    /// <summary>
    /// Same per-entry capture, for a group's track list.
    /// </summary>
    System.Action closureCaptureMakesNoSense2(JSONObject jgroups, Folder t, int ii)
    {
        return () => t.items = getTracks("https://api.soundcloud.com/groups/" + jgroups[ii]["id"].n.ToString() + "/tracks.json?oauth_token=" + token, false);

    }

    /// <summary>
    /// Same per-entry capture, for a playlist's track list.
    /// </summary>
    System.Action closureCaptureMakesNoSensePlaylists(JSONObject jplaylists, Folder t, int ii)
    {
        return () => t.items = getTracks("https://api.soundcloud.com/playlists/" + jplaylists[ii]["id"].n.ToString() + "/tracks.json?oauth_token=" + token, false);

    }

    /// <summary>
    /// Replaces every backslash-quote escape in the raw text with two single quotes before parsing,
    /// so a JSON value written as say \"hi\" reads as say ''hi''; this changes every string field
    /// that contained escaped quotes.
    /// </summary>
    public static string HelpThisPoorLittleBrokenJSONParser(string str)//NOTE, only use this when you know the single quotes are not important at all, in descriptions are very irritating
    {
        StringBuilder strSB = new StringBuilder(str);
        string stringToReplace = @"\" + '"';
        string stringToSubstitute = @"''";
        strSB.Replace(stringToReplace, stringToSubstitute);

        return strSB.ToString();
    }

    /// <summary>
    /// Drops the tree and the token, so getLoggedIn turns false, and hides the channel 2 busy
    /// animation that getMyContent showed.
    /// </summary>
    void fakeHandleException()
    {
        root = null;
        token = null;
        Messenger<int>.Broadcast("HideBusyAnimation", 2);
    }

    /// <summary>
    /// Replaces rootSearch with an empty folder, fetches matching tracks through Loader, and adds
    /// each one getTrack accepts without the avatar fallback. The server filter asks for 120000 to
    /// 900000 ms, but getTrack's own lower limit still applies, so a 121 second track is returned
    /// and then dropped. The result is read from Loader's results dictionary under the same URL
    /// key.
    /// </summary>
    public IEnumerator getSearchContent(string searchString, MonoBehaviour anyMB)
    {
        rootSearch = new Folder();
        Messenger<int>.Broadcast("ShowBusyAnimation", 2);
        rootSearch.items = new List<Item>();
        string url = "https://api.soundcloud.com/tracks?q=" + WWW.EscapeURL(searchString) + "&duration[from]=120000&duration[to]=900000&client_id=" + clientIDToken;

        if (Application.isEditor)
        {
            UnityEngine.Debug.Log("search url:" + url);
        }

        yield return anyMB.StartCoroutine(Loader.instance.GetTextCo(url));
        String text = Loader.instance.getTextCoResults[url];
        if (Application.isEditor)
        {
            UnityEngine.Debug.Log("search result:" + text);
        }

        // In the editor only, and only when that folder exists, the raw response is dumped for
        // inspection.
        if (Application.isEditor && Directory.Exists("c:/crap"))
        {
            File.WriteAllText("c:/crap/scsearchresults.json", text);
        }

        if (!string.IsNullOrEmpty(text))
        {
            JSONObject j = new JSONObject(SoundCloud.HelpThisPoorLittleBrokenJSONParser(text), false);
            for (int i = 0; i < j.list.Count; i++)
            {
                Track track = getTrack(j[i], false);
                if (track != null)
                    rootSearch.items.Add(track);
            }
        }

        Messenger<int>.Broadcast("HideBusyAnimation", 2);
    }

    /// <summary>
    /// Builds root after login. A loading page goes on the login camera first. Then the profile is
    /// fetched, and its counts decide which folders are built: own tracks, followings (paged),
    /// playlists, groups, and finally activity tracks placed directly in root. Any later fetch that
    /// returns null calls fakeHandleException and stops. hasCompletedLogin is set only after every
    /// step succeeds.
    /// </summary>
    public IEnumerator getMyContent(MonoBehaviour anyMB)
    {
        GameObject wc = getLoginCamera();//This was created in soundcloud helper...
        print("loading start");
        CoherentUIView cuiv = wc.AddComponent<CoherentUIView>();
        cuiv.Page = "coui://uiresources/html/loading.html";
        if (SystemInfo.graphicsDeviceVersion.ToLower().Contains("opengl"))
        {
            if (Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.OSXPlayer)
            {
                cuiv.FlipY = true;
            }
        }

        // root is replaced before the login check, so a call without a token leaves a root whose
        // items are null.
        root = new Folder();
        if (!getLoggedIn())
            yield break;


        Messenger<int>.Broadcast("ShowBusyAnimation", 2);


        root.items = new List<Item>();
        string url = "https://api.soundcloud.com/me.json?oauth_token=" + token;

        yield return anyMB.StartCoroutine(Loader.instance.GetTextCo(url));
        // The profile is fetched through Loader, while later requests use the shared WebClient.
        downloadedString = Loader.instance.getTextCoResults[url];

        if (downloadedString == null)
        {
            UnityEngine.Debug.Log("soundcloud first fetch came back null");
            fakeHandleException();
            yield break;
        }

        unityWWWHasDownloadedFromSoundcloud = true;

        if (Application.isEditor && Directory.Exists("c:/crap"))
        {
            File.WriteAllText("c:/crap/sctext.json", downloadedString);
        }
        JSONObject me = new JSONObject(SoundCloud.HelpThisPoorLittleBrokenJSONParser(downloadedString), false);
        int trackCount = (int)me["track_count"].n;
        UnityEngine.Debug.Log("sound cloud track count: " + trackCount);
        if (trackCount > 0)
        {
            // Own tracks are fetched synchronously, blocking this frame.
            List<Item> mytracks = getTracks("https://api.soundcloud.com/me/tracks.json?oauth_token=" + token, false);
            Folder f = new Folder();
            f.title = "Tracks";
            f.items = mytracks;
            root.items.Add(f);
        }
    
        int followingsCount = (int)me["followings_count"].n;
        
        UnityEngine.Debug.Log("Followings count: " + followingsCount);

        if (followingsCount > 0)
        {
            List<Item> followings = new List<Item>();
            // Pages by offset until the reported count is reached or ten pages are done. If each
            // page returned 50 entries and the count were 120, the offsets would be none, 50 and
            // 100. A page with no entries does not move the offset, so only the page cap ends the
            // loop.
            int maxPages = 10;
            int pagesFetched = 0;
            int fetchedCount = 0;
            while (fetchedCount < followingsCount && pagesFetched < maxPages)
            {
                url = "https://api.soundcloud.com/me/followings.json?oauth_token=" + token;
                if (fetchedCount > 0)
                {
                    url = url + "&offset=" + fetchedCount;
                }

                yield return anyMB.StartCoroutine(downloadString(anyMB, url));
                if (downloadedString == null)
                {
                    fakeHandleException();
                    yield break;
                }

     
                if (Application.isEditor && Directory.Exists("c:/crap"))
                {
                    File.WriteAllText("c:/crap/sctextfollowings.json", downloadedString);
                }
                JSONObject j = new JSONObject(SoundCloud.HelpThisPoorLittleBrokenJSONParser(downloadedString), false);
                for (int i = 0; i < j.list.Count; i++)
                {
                    Folder f = new Folder();

                    // Only entries that carry full_name become folders; the username is preferred,
                    // full_name is used when the username is empty, and entries still empty after
                    // sanitizing are skipped.
                    if (j[i].HasField("full_name"))
                    {

                        f.title = SoundCloud.chopQuotes(j[i]["username"].ToString());
                        if (f.title == string.Empty)
                            f.title = SoundCloud.chopQuotes(j[i]["full_name"].ToString());
                        f.title = exterminateBadPathChars(undoUnicodeEscapes(f.title));

                        if (f.title == string.Empty)
                            continue;
                        f.title = undoUnicodeEscapes(f.title);

                        f.avatarURL = SoundCloud.chopQuotes(j[i]["avatar_url"].ToString());
                        // The avatar is cached only when the id parses, so getTrack's fallback can
                        // use it for this user's tracks.
                        if (UInt64.TryParse(j[i]["id"].ToString(), out f.soundCloudUserID))
                        {
                            StoreAvatarURL(f.soundCloudUserID, f.avatarURL);
                        }
                        f.populateItems = closureCaptureMakesNoSense(j,f, i);
                        followings.Add(f);
                    }
                }
                fetchedCount += j.list.Count;
                pagesFetched++;
            }
            
            if (followings.Count > 0)
            {
                // Sorts followed users by title with the default string comparer before the
                // Following folder is added.
                followings = (from x in followings orderby x.title select x).ToList<Item>();
                Folder f = new Folder();
                f.title = "Following";
                f.items = followings;
                root.items.Add(f);
            }
        }

        int playlistTrackCount = (int)me["playlist_count"].n;
           UnityEngine.Debug.Log("public playlists count:" + playlistTrackCount);
        if (playlistTrackCount > 0)
        {
            url = "https://api.soundcloud.com/me/playlists.json?oauth_token=" + token;
            yield return anyMB.StartCoroutine(downloadString(anyMB, url));
            if (downloadedString == null)
            {
                fakeHandleException();
                yield break;
            }

      
            if (Application.isEditor && Directory.Exists("c:/crap"))
            {
                File.WriteAllText("c:/crap/sctextplaylists.json", downloadedString);
            }
            JSONObject j = new JSONObject(SoundCloud.HelpThisPoorLittleBrokenJSONParser(downloadedString), false);

            List<Item> playlists = new List<Item>();
           
      
            UnityEngine.Debug.Log("num json playlists parsed:" + j.list.Count);
            for (int i = 0; i < j.list.Count; i++)
            {
                Folder playlistFolder = new Folder();
                if (!j[i].HasField("title"))
                {
                    // An untitled playlist takes its 1-based position, so the third one becomes
                    // "playlist3".
                    playlistFolder.title = "playlist" + (i + 1).ToString();
                }
                else
                {
                    string thetitle = j[i]["title"].ToString();
                    UnityEngine.Debug.Log("playlist title before chop: " + thetitle);
                    playlistFolder.title = SoundCloud.chopQuotes(thetitle);

                    UnityEngine.Debug.Log("playlist title post chop: " + playlistFolder.title);
                      
                }
                UnityEngine.Debug.Log("playlist title before unicode fix: " + playlistFolder.title);
                playlistFolder.title = exterminateBadPathChars(undoUnicodeEscapes(playlistFolder.title));
                playlistFolder.title = undoUnicodeEscapes(playlistFolder.title);
                    
                UnityEngine.Debug.Log("playlist title after unicode fix: " + playlistFolder.title);

                UnityEngine.Debug.Log("populate playlist items for playlist "+playlistFolder.title);
                playlistFolder.populateItems = closureCaptureMakesNoSensePlaylists(j, playlistFolder, i);
                playlists.Add(playlistFolder);
            }

            if (playlists.Count > 0)
            {
                Folder f = new Folder();
                f.title = "Playlists";
                f.items = playlists;
                root.items.Add(f);
            }
        }

        // Groups are fetched without a count check, using the profile id formatted from its
        // numeric value.
        url = "https://api.soundcloud.com/users/" + me["id"].n + "/groups.json?oauth_token=" + token;
        yield return anyMB.StartCoroutine(downloadString(anyMB, url));
        if (downloadedString == null)
        {
            fakeHandleException();
            yield break;
        }


        
        if (Application.isEditor && Directory.Exists("c:/crap"))
        {
            File.WriteAllText("c:/crap/sctextgroups.json", downloadedString);
        }
        JSONObject jgroups = new JSONObject(SoundCloud.HelpThisPoorLittleBrokenJSONParser(downloadedString), false);
        // Only entries with a name become group folders, and names that are empty after sanitizing
        // are skipped.
        if (jgroups != null && jgroups.list.Count > 0)
        {
            List<Item> groups = new List<Item>();
            for (int i = 0; i < jgroups.list.Count; i++)
            {
                if (jgroups[i].HasField("name"))
                {
                    Folder group = new Folder();
                    group.title = SoundCloud.chopQuotes(jgroups[i]["name"].ToString());
                    group.title = exterminateBadPathChars(undoUnicodeEscapes(group.title));
                    if (group.title == string.Empty)
                        continue;

                        
                    group.populateItems = closureCaptureMakesNoSense2(jgroups, group, i);
                    groups.Add(group);
                }
            }
            if (groups.Count > 0)
            {
                Folder fgroups = new Folder();
                fgroups.title = "Groups";
                fgroups.items = groups;
                root.items.Add(fgroups);
            }
        }



        //start activities here
        url = "https://api.soundcloud.com/me/activities.json?oauth_token=" + token;
        yield return anyMB.StartCoroutine(downloadString(anyMB, url));
        if (downloadedString == null)
        {
            fakeHandleException();
            yield break;
        }

        
        if (Application.isEditor && Directory.Exists("c:/crap"))
        {
            File.WriteAllText("c:/crap/sctextactivities.json", downloadedString);
        }
        // Activity items sit under collection. A favoriting entry keeps the track inside its
        // origin; track and track-repost entries use origin itself.
        JSONObject jactivities = new JSONObject(SoundCloud.HelpThisPoorLittleBrokenJSONParser(downloadedString), false);
        if (jactivities != null && jactivities.list.Count > 0)
        {
            jactivities = jactivities["collection"];
            if (jactivities != null && jactivities.list!=null)
            {
                for (int i = 0; i < jactivities.list.Count; i++)
                {
                    if (jactivities[i].HasField("type"))
                    {
                        string typeField = SoundCloud.chopQuotes(jactivities[i]["type"].ToString());
                        JSONObject actualObject = null;
                        if (typeField == "favoriting")
                        {
                            actualObject = jactivities[i]["origin"]["track"];
                        }
                            
                        if (typeField == "track")
                        {
                            actualObject = jactivities[i]["origin"];
                        }
                        if (typeField == "track-repost")
                        {
                            actualObject = jactivities[i]["origin"];
                        }

                        if (actualObject != null)
                        {
                            JSONObject field = actualObject["kind"];
                            // Keeps the object only when kind is present and equals track;
                            // accepted tracks sit in root next to the folders.
                            if ((field) && SoundCloud.chopQuotes(field.ToString()) == "track")
                            {
                                Track track = getTrack(actualObject);
                                if (track != null)
                                    root.items.Add(track);
                            }
                        }
                    }
                }
            }
        }
        // Static, so it stays true for later instances once any full load has finished.
        hasCompletedLogin = true;
        Messenger<int>.Broadcast("HideBusyAnimation", 2);
        yield return null;
    }

    public static bool hasCompletedLogin = false;

    static int fakeSpinner = 0;
    static int fakeError = 0;
}

/// <summary>
/// Added to the login camera by login, which fills both callbacks. Start runs on a later frame, so
/// they are already set by then. Start claims gamepad focus, turns on focus and URL request
/// interception when the view is created, and mirrors page loading onto busy channel 1, provided
/// the view has a listener.
/// </summary>
public class SoundCloudLoginCatcher : MonoBehaviour
{
    public Action<string> loggedInCallback;
    public Action failedLogInCallback;

    void Start()
    {
        UIGamepadManager.somethingElseHasFocus = true;
        CoherentUIView cherent = GetComponent<CoherentUIView>();
        if (cherent != null)
        {
            if (cherent.Listener != null)
            {
                // The handlers are attached only when the view already has a Listener; otherwise
                // only the focus flag is set.
                cherent.OnViewCreated += (Coherent.UI.View view) =>
                {
                    view.SetFocus();
                     view.InterceptURLRequests(true);
                };

                cherent.Listener.StartLoading += ()=>
                {
                    Messenger<int>.Broadcast("ShowBusyAnimation", 1);
                };

                cherent.Listener.StopLoading += () =>
                {
                    Messenger<int>.Broadcast("HideBusyAnimation", 1);
                };
            }
        }
    }

    /// <summary>
    /// Releases the gamepad focus claimed in Start; hideLoginWindow triggers this by destroying the
    /// component.
    /// </summary>
    void OnDestroy()
    {
        UIGamepadManager.somethingElseHasFocus = false;
    }
}
