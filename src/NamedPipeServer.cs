/*
 * Runs an HTTP listener on a background thread that answers local requests with JSON about the
 * current song and the recent songs. Start launches the thread only when allowCommandServer is
 * true, and OnDestroy closes the listener so the blocked thread ends. Update copies the scene name
 * into a volatile static each frame so the thread can report whether gameplay is loaded. Every
 * request gets 503 until gameReady is set, which Music.SetCurrentSong does.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using UnityEngine;

public class NamedPipeServer : MonoBehaviour
{
	private static volatile NamedPipeServerStream server;
	private static volatile StreamReader reader;
	[System.NonSerialized]
	private static volatile StreamWriter writer;
	private static BackgroundWorker pipeServerBW;
	[System.NonSerialized]
	private static volatile Thread pipeServerThread = null;
	
	public static bool allowCommandServer = false;

	public static volatile NamedPipeServer instance;
	private static volatile System.Net.HttpListener listener;

	public static void ThreadListenForCommands()
	{
		try
		{
			listener = new System.Net.HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:"+commandServerPort+"/");
			listener.Prefixes.Add("http://localhost:"+commandServerPort+"/");
			listener.Start();

			Console.WriteLine("[HTTP Listener] Started listener");

			while (true)
			{
				Console.WriteLine("[HTTP Listener] Waiting for connection...");
				System.Net.HttpListenerContext context = listener.GetContext();
				System.Net.HttpListenerResponse response = context.Response;

				try
				{
					if (!gameReady) {
						response.StatusCode = 503;
						response.Close();
						continue;
					}

					response.StatusCode = 200;
					response.ContentType = "application/json";

					// The version headers come from AS2.Globals resources and are sent on every
					// successful response.
					response.Headers.Add("PatchVersion", AS2.Globals.GetResource<string>("Version"));
					response.Headers.Add("PatchBranch", AS2.Globals.GetResource<string>("DevBranch"));
				
					// Paths are compared lower-cased, so "/Songs/Current" also matches; the query
					// string is ignored here.
					if (context.Request.Url.AbsolutePath.ToLower() == "/songs/current") {
						var song = Music.Instance.GetCurrentSong();
						var isGameplayScene = loadedLevelName == "GameplayTricky";

						var result = new AS2.ExtendedEntities.CurrentSongResult() {
							IsGameplayScene = isGameplayScene,
							Song = song
						};
					
						// Disposing the writer flushes the JSON and closes the output stream
						// before response.Close runs.
						using (StreamWriter sw = new StreamWriter(response.OutputStream))
						{
							var json = Newtonsoft.Json.JsonConvert.SerializeObject(result);
							sw.WriteLine(json);
						}
					}
					else if (context.Request.Url.AbsolutePath.ToLower() == "/songs/recent") {
						var queryParams = ParseQueryString(context.Request.Url.Query);
					
						// Missing or non-numeric limit keeps 5, e.g. "?limit=abc" gives 5 and
						// "?limit=10" gives 10.
						int limit = 5;
						int parsedLimit;
						if (queryParams.Get("limit") != null && int.TryParse(queryParams.Get("limit"), out parsedLimit))
							limit = parsedLimit;

						var songs = ASDatabase.instance.GetRecentSongs(limit, false);
						var isGameplayScene = loadedLevelName == "GameplayTricky";

						var result = new AS2.ExtendedEntities.RecentSongsResult() {
							IsGameplayScene = isGameplayScene,
							Songs = songs.ToList()
						};
					
						using (StreamWriter sw = new StreamWriter(response.OutputStream))
						{
							var json = Newtonsoft.Json.JsonConvert.SerializeObject(result);
							sw.WriteLine(json);
						}						
					}

					// Any other path still gets status 200 with the JSON content type and headers
					// but an empty body.
					response.Close();
				}
				catch (Exception e)
				{
					Console.WriteLine("[HTTP Listener] "+e);
				}
			}
		}
		catch (Exception e)
		{
			Console.WriteLine("[HTTP Listener] "+e);
		}
	}

	// Stop the server, otherwise it becomes a zombie server that blocks port 53949
	void OnDestroy() 
	{
		Console.WriteLine("[HTTP Listener] Destroying");

		// The listener is closed only when Start created the thread.
		if (pipeServerThread != null)
		{
			Console.WriteLine("[HTTP Listener] Cancelling thread");
			// Closing the listener ends the GetContext wait with an exception, which ends the thread.
			if (listener != null)
				listener.Close();
		}
	}

	void Start()
	{
		Console.WriteLine("[HTTP Listener] Starting NamedPipe class");
		
		if (allowCommandServer) {
			pipeServerThread = new Thread(ThreadListenForCommands);
			pipeServerThread.IsBackground = true;
			pipeServerThread.Start();
		}

		// Keeps the component across scene loads, so the listener thread and the scene-name
		// updates continue.
		DontDestroyOnLoad(this);
	}
	
	// The scene's name, read on the main thread for the listener's thread.
	private static volatile string loadedLevelName;

	void Update()
	{
		loadedLevelName = Application.loadedLevelName;
	}

	private static volatile string threadCommand;
	private static volatile bool threadCommandIsWaiting = false;
	private static object lockOnMe = new object();

	/// <summary>
	/// Set by Music.SetCurrentSong; no shown code sets it back to false.
	/// </summary>
	public static bool gameReady = false;

	/// <summary>
	/// Read when the listener starts, so a change after Start does not affect a listener that is
	/// already running.
	/// </summary>
	[System.NonSerialized]
	public static volatile string commandServerPort = "53949";

	/// <summary>
	/// Splits on '&amp;', treats the first '=' in each pair as the separator, unescapes both sides
	/// and skips a leading '?'; a pair without '=' gets a null name. Example "?a=1&amp;b": the
	/// first pass adds ("a","1") and sets i to 5, and the second finds no '=' or '&amp;' and adds
	/// (null,"b"). A trailing '&amp;' adds (null,"").
	/// </summary>
	public static System.Collections.Specialized.NameValueCollection ParseQueryString(string query){
		System.Collections.Specialized.NameValueCollection result = new System.Collections.Specialized.NameValueCollection();
	    if (query.Length == 0)
	        return result;
	 
	    int q = query.Length;
	 
	    int l = q;
	    int i = 0;
	    bool firstChar = true;
	    while (i <= l)
	    {
	        int si = -1;
	        int ei = -1;
	        string name;
	        string value;
	 
	        for (int p = i; p < l; p++)
	        {
	            if (si == -1 && query[p] == '=') {
	                si = p + 1;
	            }
	            else if (query[p] == '&') {
	                ei = p;
	                break;
	            }
	        }
	     
	        if (firstChar)
	        {
	            firstChar = false;
	            if (query[i] == '?')
	                i++;
	        }
	     
	        if (si == -1)
	        {
	            name = null;
	            si = i;
	        }
	        else
	        {
	            name = WWW.UnEscapeURL(query.Substring(i, si-i-1));
	        }
	        // With no '&' left, the value runs to the end of the query and i becomes -1, which
	        // ends the loop after this pair.
	        if (ei < 0) {
	            i = -1;
	            ei = query.Length;
	        }
	        else {
	            i = ei + 1;
	        }
	        value = WWW.UnEscapeURL(query.Substring(si, ei - si));
	     
	        result.Add(name, value);
	        if (i == -1)
	            break;
	    }
		return result;
	}
}
