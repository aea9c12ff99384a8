/*
 * Prepares a selected song for play. It finds where the song's audio lives, downloads and caches
 * web audio, and gets a per-frame loudness sum array from saved files, the server or local
 * decoding. It then sets the song's duration and re-enables the launch button. Control enters
 * through the "SongChanged" message, which runs the SongSelected coroutine. That coroutine calls
 * FastDecodeSong (a BackgroundWorker) for files or AnalyzeYoutubeSong_GetYash for "youtube:"
 * paths, and the resulting sums are stored with AshBank.Instance.SetAshSums. The static busy flag
 * keeps loads one at a time, the volatile threadIsBusyDecodeSumming flag and a lock hand data from
 * the worker thread to the coroutine, and shouldAbortVideoPrescan lets UI and hub-state changes
 * end a server render wait.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Net;							// used for soundcloud
using System;								// for actually getting song length
using System.IO;
using System.ComponentModel;				// doing decoding in background thread
using System.Linq;
using System.Text;
using System.Threading;
using AS2;

public class SongLoader : MonoBehaviour {

	/// <summary>
	/// Hidden while a song is loading or playing, and shown again when loading succeeds or a song
	/// ends. SongSelected also invokes its UIButton method to start playlist songs without a click.
	/// </summary>
	public GameObject launchButton;
	/// <summary>
	/// Shows download progress and then decode progress as a 0 to 1 value. It is activated at the
	/// start of SongSelected and deactivated when loading finishes.
	/// </summary>
	public UISlider decodeProgressSlider;
	public GUITextCoach songText;
	public GUITextCoach artistText;
	public GUITextCoachComposer bottomTextComposer;
	
	/// <summary>
	/// Set by SongSelected once it owns the load. Cleared when that load finishes, by
	/// cancelDownloading, by OnSongChangedCO and in Awake. A new SongSelected waits up to 60
	/// seconds for it to drop, then takes over anyway.
	/// </summary>
	public static bool busy;            // so we can't start playing a song if a song is already in progress
	/// <summary>
	/// The last SongLoader to run Awake; Awake logs an error but still replaces an earlier one.
	/// </summary>
	public static SongLoader instance;
	private Song songHoldingToLoadAfterPlayClicked;

    // anybody can use this
    public static string currentlySelectedSongStreamURL;

    /// <summary>
    /// Cleared at the start of every SongSelected and set only when a YouTube server render wait is
    /// aborted, so callers can tell an abort from a failed load.
    /// </summary>
    public static bool didAbortLastSongLoad;
	
	// -- members for downloading soundcloud song binary data

	// create a separate webclient for Restful interface 
	WebClient client;
	
	/// <summary>
	/// Volatile because onDownloadFinish can run on a WebClient callback thread while coroutines on
	/// the main thread poll it.
	/// </summary>
	private volatile bool downloading = false;
	private float downloadProgress;

	// used to lock on song data while decoding in thread
	private static System.Object lockOnMe_DecodeSums;
	/// <summary>
	/// Filled by DecodeSongSums on the worker thread while it holds lockOnMe_DecodeSums.
	/// FastDecodeSong copies it to an array under the same lock after the worker finishes.
	/// </summary>
	private static List<float> threadAccessedDecodeSums;
	/// <summary>
	/// True from the moment FastDecodeSong starts the worker until DoneDecodingSongSums runs or the
	/// 300 second timeout clears it. It is the only signal the coroutine uses to know the worker
	/// has finished.
	/// </summary>
	private static volatile bool threadIsBusyDecodeSumming = false;

    // background thread worker to do the decoding
    BackgroundWorker fastDecoder;

    /// <summary>
    /// Set by the abort button and by any hub state other than youtubeprescan.
    /// AnalyzeYoutubeSong_GetYash resets it before its waits and stops polling the server once it
    /// turns true.
    /// </summary>
    bool shouldAbortVideoPrescan;
    bool shouldSpeedUpVideoPrescan;
    /// <summary>
    /// Set to true when FastDecodeSong or the YouTube analysis starts; FastDecodeSong clears it
    /// after collecting its sums.
    /// </summary>
    bool bFastDecodingSongForNewASH;
    /// <summary>
    /// Reset at the start of AnalyzeYoutubeSong_GetYash and set only when a pre-rendered yash from
    /// the server passes its checks. That lets the coroutine skip the server render request.
    /// </summary>
    bool yashWebDownloadSuccess;

    public static bool localYashFilesOnly = false;

    /// <summary>
    /// Bundles the two worker inputs into one object because RunWorkerAsync takes a single
    /// argument; DecodeSongSums ignores arguments of any other type.
    /// </summary>
    struct ThreadedDecodeParams
    {
        public string path;
        public float durationSeconds;

        public ThreadedDecodeParams(string filepath, float durSecs)
        {
            path = filepath;
            durationSeconds = durSecs;
        }
    }
    
    /// <summary>
    /// Runs when Unity creates the component, so the WebClient and its handlers exist before any
    /// lifecycle method. onDownloadFinish clears downloading, and onDownloadProgress feeds
    /// downloadProgress.
    /// </summary>
    public SongLoader()
    {
        client = new WebClient();
        // Register for `DownloadFileCompleted` and `DownloadProgressChanged`.
        client.DownloadFileCompleted += new AsyncCompletedEventHandler(onDownloadFinish);
        client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(onDownloadProgress);
    }

	private void Awake()
    {
		// Reset here so a value left by a previous instance does not make the next SongSelected
		// wait out its 60 second timeout.
		busy = false;
		
		if(instance != null) {
            Logger.LogError("second instance of SongLoader created. Oops");
		}
		instance = this;
	}

    void Start()
    {
        // SongChanged starts a full load, while SongChangedDiscreetly and AboutToChangeSong only
        // update the bottom text. Each listener added here is removed in OnDisable with the same
        // name and delegate.
        Messenger<Song>.AddListener("SongChanged", OnSongChanged);
        Messenger<Song>.AddListener("SongChangedDiscreetly", OnSongChangedDiscreetly);

        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger.AddListener("SongEnded", OnSongEnded);
        Messenger<Song>.AddListener("AboutToChangeSong", OnAboutToChangeSong);

        // Any hub state other than youtubeprescan aborts a pending YouTube render wait.
        Messenger<HubManager.HubState>.AddListener("ChangingHubState", OnChangingHubState);

        launchButton.SetActive(true);
        decodeProgressSlider.gameObject.SetActive(false);
    }

    void OnDisable()
    {
        // Removes exactly the listeners Start added, with the same names and generic types.
        Messenger<Song>.RemoveListener("SongChanged", OnSongChanged);
        Messenger<Song>.RemoveListener("SongChangedDiscreetly", OnSongChangedDiscreetly);

        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger.RemoveListener("SongEnded", OnSongEnded);
        Messenger<Song>.RemoveListener("AboutToChangeSong", OnAboutToChangeSong);

        Messenger<HubManager.HubState>.RemoveListener("ChangingHubState", OnChangingHubState);
    }

    void OnGameplayStart()
    {
        launchButton.SetActive(false);
    }

    void OnSongEnded()
    {
        launchButton.SetActive(true);
    }

    void OnAboutToChangeSong(Song theSong)
    {
        if (theSong != null)
        {
            DisplaySongText(theSong);
        }
    }

    void OnSongChangedDiscreetly(Song theSong)
    {
        DisplaySongText(theSong);
    }

    void OnSongChanged(Song theSong)
    {
        // Goes through a coroutine wrapper so the previous load can be stopped before the new one
        // begins.
        StartCoroutine(OnSongChangedCO(theSong));
    }

    void DisplaySongText(Song theSong)
    {
        if (theSong != null)
        {
            // BroadcastMessage calls SetText4 on the composer and its children. The text reads
            // song name, " - ", artist name, for example "Song - Artist".
            bottomTextComposer.BroadcastMessage("SetText4", theSong.Name + " - " + theSong.artist.Name);
        }
    }

	/// <summary>
	/// Loads one song per call, cancelling any load in progress first.
	/// </summary>
	public IEnumerator OnSongChangedCO(Song theSong) {
        songHoldingToLoadAfterPlayClicked = null;
        {
            DisplaySongText(theSong);
            // StopCoroutine with a string only stops coroutines started by the same string, so
            // SongSelected and FastDecodeSong are started by name. Stopping them here is what lets
            // busy be cleared on the next line without two loads running.
            StopCoroutine("SongSelected");
            StopCoroutine("FastDecodeSong");
            // Cleared after the stops so the new SongSelected takes busy at once instead of
            // waiting for the stopped load.
            busy = false;
            yield return StartCoroutine("SongSelected", theSong);
        }
    }

    

	///////////////////////////////////// web song callbacks

	private IEnumerator waitForDownload(WebClient client) {
		// Copies progress onto the slider each frame until onDownloadFinish clears downloading.
		while(downloading) {
			decodeProgressSlider.Value = downloadProgress;
			yield return null;
		}
	}

	private void onDownloadFinish(object sender, AsyncCompletedEventArgs e)
	{		
		// Errors are only logged; downloading is cleared either way so waiting loops end.
		if(e.Error != null)
		{
			MonoBehaviour.print("Download error: " + e.Error);
		}
		
		downloading = false;
	}

	void onDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
	{
		// ProgressPercentage runs 0 to 100; for example 45 becomes 0.45, the range the slider
		// uses.
		downloadProgress = e.ProgressPercentage/100.0f;
	}

	// call this when transitioning into maingame scene
	public void cancelDownloading()
	{
		// Only acts during a download; otherwise the running load is left alone.
		if(downloading) {
			MonoBehaviour.print("cancelDownloading");
			
			// CancelAsync stops the WebClient transfer and StopCoroutine ends the WWW download
			// loop in SongSelected. Both flags are then cleared so the next load can start without
			// waiting.
			client.CancelAsync();
			// the web song fetch runs in the SongSelected coroutine on this thread, so stop it here
			StopCoroutine("SongSelected");
			downloading = false;
			busy = false;
			while(downloading) {
				Thread.Sleep(10);
			}
		}
	}

    public void ReportSoundCloudSongStreamInitiated(string streamURL)
    {
        // Runs as a coroutine so the report's web request happens without blocking the caller.
        StartCoroutine(ReportSoundCloudSongStreamInitiatedCO(streamURL));
    }

    IEnumerator ReportSoundCloudSongStreamInitiatedCO(string path)
    {
        yield return new WaitForEndOfFrame();

        // Builds an identifier from the Steam username and id, then replaces it with a hash so
        // only the hash is sent.
        string anonid = "s" + SteamUserFriends.instance.username + "a" +
            SteamUserFriends.instance.steamid.ToString() + "lt";

        anonid = ASDatabase.GetImageHash(System.Text.Encoding.UTF8.GetBytes(anonid));

        path = path.Replace("http://api.soundcloud.com", "sc:/");
        path = path.Replace("https://api.soundcloud.com", "sc:/");

        int i = path.LastIndexOf("?client_id");
        if (i >= 0)
        {
            path = path.Substring(0, i);
        }

        // report to server that we're counting a soundcloud stream from this unique anon person
        {
            var form = new WWWForm();
            form.AddField("anonid", anonid, System.Text.Encoding.UTF8);
            form.AddField("streamURL", path, System.Text.Encoding.UTF8);
			var anonWD = new WWW(Globals.BaseUrl + "/as/anonstreamcounter.php", form);
            yield return anonWD;

            // Only failures are logged; a successful response is ignored.
            if (string.IsNullOrEmpty(anonWD.error))
            {
            }
            else
            {
                Debug.Log("problem counting total soundcloud stream usage:" + anonWD.error);
            }
        }
    }

    public static void DeleteCachedWebSongFiles()
    {
        // Empties the "songs" folder under the AshBank cache folder.
        string path = Path.Combine(AshBank.Instance.GetCacheFolder(), "songs");

        try
        {
            // Creates the folder first so GetFiles below finds a directory even on a first run; a
            // failure here is only logged.
            Directory.CreateDirectory(path);
        }
        catch (System.Exception ex)
        {
            Debug.Log("DeleteCachedWebSongFiles:" + ex.ToString());
        }
        DirectoryInfo di = new DirectoryInfo(path);
        foreach (FileInfo file in di.GetFiles())
        {
            try
            {
                // Each file is deleted on its own, so one file that cannot be deleted does not
                // stop the rest; such failures are swallowed.
                file.Delete();
            }
            catch { }
        }
    }

    /// <summary>
    /// Steps run in order: detect YouTube songs, tear down the old previewer, wait for busy, clear
    /// the stream URL and cached songs, and download web audio into the cache. It then finds or
    /// computes sums, reads the duration, and finally enables launch or broadcasts
    /// VideoPrescanAborted. Failures set corruptFile rather than throwing.
    /// </summary>
    IEnumerator SongSelected(Song theSong) {
        // wait till we decode
        launchButton.SetActive(false);

        didAbortLastSongLoad = false;

        string youtubePrefix = "youtube:";
        // The prefix test ignores case, so "YouTube:abc" matches. The video id is taken from the
        // original path after the eight-character prefix, here "abc".
        bool isYoutubeSong = theSong.Path.ToLower().StartsWith(youtubePrefix);

        if (isYoutubeSong)
        {
            string vid = theSong.Path.Substring(youtubePrefix.Length);
            CoherentYoutubeHandler.currentSongIsYoutube = true;
            CoherentYoutubeHandler.youtubeVideoID = vid;
        }

        // A previewer left from an earlier song is cleaned up, hidden and renamed, so later
        // GameObject.Find calls by the active name do not return it.
        GameObject inst = GameObject.Find("YoutubePrelistenScreenGO");
        if (inst != null)
        {
            inst.GetComponent<CoherentYoutubeHandler>().Cleanup();
            inst.SetActive(false);
            inst.name = "YoutubePrelistenScreenGO_Inactive";
        }

        float startTime = Time.realtimeSinceStartup;
        // wait for other songload to finish
        while (SongLoader.busy && Time.realtimeSinceStartup - startTime < 60f)
        {
            yield return new WaitForEndOfFrame();
        }
        // now we're busy
        SongLoader.busy = true;

		decodeProgressSlider.Value = 0.01f;
		decodeProgressSlider.enabled = true;
		decodeProgressSlider.gameObject.SetActive(true);
		yield return new WaitForEndOfFrame();

		// delete soundcloud cached song
        bool useASHfiles = true;

		{
			
            currentlySelectedSongStreamURL = null;
			
			// clear out any music in memory so cleaning out songs folder is safe
            Music.Instance.Stop();

            // DeleteCachedWebSongFiles swallows delete errors, so a file the player still held
            // would silently remain; stopping music first avoids that.
            DeleteCachedWebSongFiles();
        }

        if (isYoutubeSong)
        {
            // Only YouTube songs keep their path as the stream URL here. Web songs set it to their
            // http URL below, and other songs leave it null.
            currentlySelectedSongStreamURL = theSong.Path;
        }

        // DECODING
        if (!isYoutubeSong)
		{
            // An iOS_uniqueID starting with "http" in any case is treated as a web song: the URL
            // moves into specialPath and Path is set to a fixed "sc:" value.
            if (!string.IsNullOrEmpty(theSong.iOS_uniqueID))
            {
                // special type of soundcloudish case
                if (theSong.iOS_uniqueID.ToLower().StartsWith("http"))
                {
                    theSong.specialPath = theSong.iOS_uniqueID;
                    theSong.Path = "sc:http://someurl";
                }
            }
            string currentPath = theSong.getSpecialPath();
			
			if (! string.IsNullOrEmpty(currentPath)) {
				
				// web song, so we need to download it first
				if(currentPath.StartsWith("http://") || currentPath.StartsWith("https://")) {
					// Only http and https paths are downloaded; anything else is used as a local
					// file as it is.
					currentlySelectedSongStreamURL = currentPath;
					SoundCloud.setCertificatePolicy();
								
					// The cache path and file name come from AshBank for this song; specialPath
					// points at this full path once the block ends.
					string cacheFileFullPath = AshBank.Instance.GetCachePath(theSong, "songs");
					string cacheFileName = AshBank.Instance.GetCacheFileName(theSong);
					
					// Lookup order is the local cache file, then SongFileCache data written to
					// that file, then a fresh download.
					if(!System.IO.File.Exists(cacheFileFullPath)) {
						// try to fetch it from Steam Cloud first, that's what we use for web songs
						byte[] data = SongFileCache.GetCachedSongData(cacheFileName);
						if (data != null) {
							System.IO.File.WriteAllBytes(cacheFileFullPath, data);
						} else {
							decodeProgressSlider.gameObject.SetActive(true);
							downloading = true;
							
							// SoundCloud downloads are also reported to the stream counter, which
							// runs alongside the download.
							if(currentPath.ToLower().Contains("soundcloud")) {
								ReportSoundCloudSongStreamInitiated(currentPath);
							}
							
							float lastTimeDownloadProgressUpdated = 0;
							var www = new WWW(currentPath);
							
							while(!www.isDone) {
								yield return new WaitForEndOfFrame();
								// The slider and downloadProgress change at most once per 0.05
								// seconds of real time, even though the loop checks every frame.
								if(Time.realtimeSinceStartup - lastTimeDownloadProgressUpdated > 0.05f)
								{
									// update every 50ms or less updates
									downloadProgress = www.progress;
									decodeProgressSlider.Value = downloadProgress;
									lastTimeDownloadProgressUpdated = Time.realtimeSinceStartup;
								}
							}
							
							// A successful download is stored both in SongFileCache under the file
							// name and as the local file; a failed one is only logged and leaves
							// no file.
							if (string.IsNullOrEmpty(www.error)) {
								// back it up in the cloud
								SongFileCache.CacheSongData(cacheFileName, www.bytes);
								// cache it in a localfile just cuz
								System.IO.File.WriteAllBytes(cacheFileFullPath, www.bytes);
							} else {
								Debug.Log("error:problem downloading web music. " + www.error);
							}
							www.Dispose();
							downloading = false;
							decodeProgressSlider.gameObject.SetActive(false);
						}
					}
					
					// switch over from web format to proper format, and get length
					theSong.iOS_uniqueID = theSong.specialPath;
					// The web URL moves into iOS_uniqueID and specialPath points at the cached
					// file, so the decoding steps below read local data.
					theSong.specialPath = cacheFileFullPath;
				}
			}
		}
		
		// -- ash sums ----
		AshBank.Instance.SetAshSums(null);
        // Sums were cleared just above, so a null check later means AttemptLoadAsh found nothing
        // for this song. YouTube songs skip this local lookup and go to the server first.
        if (!isYoutubeSong & useASHfiles)
        {
            yield return StartCoroutine(AshBank.Instance.AttemptLoadAsh(theSong));
        }

        {

            
            
            decodeProgressSlider.gameObject.SetActive(true);
            
            // DECODE SONG SUMS
            if (AshBank.Instance.ashSums == null)
            {
                if (isYoutubeSong)
                {
                    // Started by name; when it returns, sums are set if a yash was downloaded or
                    // rendered.
                    yield return StartCoroutine("AnalyzeYoutubeSong_GetYash", theSong);

                    // Falls back to locally stored sums only when the server gave nothing and the
                    // user did not abort. An abort leaves sums null, which later marks the load as
                    // failed.
                    if(AshBank.Instance.ashSums == null && !shouldAbortVideoPrescan)
                    {
                        Debug.LogError("Failed getting web/locally decoed yash, looking locally");

                        // just get ones locally then...
                        yield return StartCoroutine(AshBank.Instance.AttemptLoadAsh(theSong));
                    }
                }
                else
                {
                    // Decoded sums are saved with SaveAsh so AttemptLoadAsh finds them for this
                    // song next time.
                    yield return StartCoroutine("FastDecodeSong", theSong);
                    if (useASHfiles)
                    {
                        yield return StartCoroutine(AshBank.Instance.SaveAsh(theSong, AshBank.Instance.ashSums));
                    }
                }
            }
        }

        // Set when the song cannot be played: a non-positive duration for files, or zero sums for
        // YouTube songs. It decides between enabling launch and broadcasting VideoPrescanAborted.
        bool corruptFile = false;

        int numSums = 0;
        if (AshBank.Instance.ashSums != null)
        {
            numSums = AshBank.Instance.ashSums.Length;
        }

        // GET SONG LENGTH - NON-YOUTUBE ONLY
        if (!isYoutubeSong)
		{
			// The duration is converted to whole milliseconds by truncation; for example 183.5 s
			// gives 183500 ms.
			float len = Music.Instance.GetDuration(theSong);
			
			if (len > 0) {
				theSong.DurationSeconds = len;
				theSong.durationMilliseconds = (uint)(theSong.DurationSeconds*1000f);
			} else {
				corruptFile = true;
				Debug.LogError("error. unable to load song " + theSong.Name + " ,came back with zero duration at path:" + theSong.Path);
			}
			
			// permit autoplay of this song now upon exit
			PlayerPrefs.SetString("Audiosurf2PreviousSong", theSong.Path);
		}
        else // youtube song
        {
            // YouTube durations come from the yash data, so here only the sums count decides
            // whether the load failed.
            if(numSums == 0)
            {
                corruptFile = true;
            }
        }

        CoherentYoutubeHandler.currentSongIsYoutube = isYoutubeSong;

        Game.Instance.playerCount = 1;
		
		// The slider goes to 0.99 for one frame, then to 1, and is then hidden.
		float t = 1.0f;
		
		decodeProgressSlider.Value = (t * 0.99f);

		// let render catch up
		yield return new WaitForEndOfFrame();

        decodeProgressSlider.Value = 1f;
        decodeProgressSlider.enabled = false;
        decodeProgressSlider.gameObject.SetActive(false);

		// at this point we're done.

		// allow load song to execute upon exit
		busy = false;
		// busy is already cleared above, so a failed load does not block the next selection.
		if(!corruptFile) {
			// and it's time to play
			launchButton.SetActive(true);

            // auto next
            {
                // The bottom playlist button shows only when auto song change is enabled and the
                // playlist has at least one song.
                bool disableAutoSongChange = (PlayerPrefs.GetInt("Disable Auto Song Change", 0) > 0);
                NavFrame navFrame = GameObject.FindObjectOfType<NavFrame>();

                // this shouldn't happen, but for some reason occasionally the playlist seems to get badly disposed, so we don't find it here.
                if (disableAutoSongChange || Playlist.songs == null || !Playlist.songs.Any())
                {
                    navFrame.bottomPlaylistButton.gameObject.SetActive(false);
                }
                else
                {
                    navFrame.bottomPlaylistButton.gameObject.SetActive(true);
                }
                // With playlist play on, waits for the leaderboard in 0.1 second steps. It then
                // calls the launch button's configured method after 0.1 seconds, starting the song
                // without a click.
                if (Globals.PlaylistGo)
                {
                    while (Globals.LeaderboardIsBusy)
                    {
                        yield return new WaitForSeconds(0.1f);
                    }
                    UIButton bUIb = launchButton.GetComponentInChildren<UIButton>();
                    bUIb.scriptWithMethodToInvoke.Invoke(bUIb.methodToInvoke, 0.1f);
                }
			}
		} else {
            launchButton.SetActive(false);

            // Sent with DONT_REQUIRE_LISTENER, so the broadcast is allowed even with no
            // subscribers.
            Messenger.Broadcast("VideoPrescanAborted", MessengerMode.DONT_REQUIRE_LISTENER);
			
			// welp, redo song selection
		}
	}

    /// <summary>
    /// Returns numBins lists that each grow by one value per FFT frame, so all lists end with the
    /// same length. With linear spacing, bins are 512/numBins wide from index 1: numBins 8 covers
    /// [1,64) through [448,512), and numBins 3 covers [1,170), [170,340), [340,510), leaving 510
    /// and 511 out. Linear bins sum square roots; log bins average raw values.
    /// </summary>
    public List<List<float>> PrescanFrequencyBins(Song theSong, int numBins)
    {
        Music.Instance.StartPrescan(theSong.getSpecialPath());

        float[] fft = MediaPlayer.Instance.fft;

        List<List<float>> bins = new List<List<float>>();
        for (int i = 0; i < numBins; i++)
        {
            bins.Add(new List<float>());
        }
        
        int regularBinSize = 512 / numBins;

        // Upper edges for log spacing between indices 1 and 511. Each log bin runs from the
        // previous edge up to this edge plus one.
        int[] logFFTIndices = Music.GenerateFFTLogSpace(1, 511, numBins);

        while (true)
        {
            // A return below 1 is taken as the end of the prescan stream.
            if (MediaPlayer.Instance.GetFFT512KISS() < 1)
            {
                break;
            }


            

            int fstart = 1;
            int fend = regularBinSize;

            int prevEnd = 1;

            for (int binNum = 0; binNum < numBins; binNum++)
            {
                if (Game.Instance.frequencyBinsLogSpaced)
                {
                    fstart = prevEnd;
                    fend = (int)(logFFTIndices[binNum] + 1);
                }

                float binSum = 0;
                for (int i = fstart; i < fend; ++i)
                {
                    if (Game.Instance.frequencyBinsLogSpaced)
                    {
                        binSum += Mathf.Max(0, fft[i]);
                    }
                    else
                    {
                        binSum += Mathf.Sqrt(Mathf.Max(0, fft[i]));
                    }
                }
                // Averages only when the bin is non-empty, so an edge equal to the previous one
                // gives 0 instead of dividing by zero.
                if (Game.Instance.frequencyBinsLogSpaced && fend > fstart)
                {
                    binSum /= (fend - fstart);
                }

                bins[binNum].Add(binSum);

                // finish up this bin and set us up for next iteration of loop
                prevEnd = fend;
                fstart = fend;
                fend += regularBinSize;
            }
            
        }


        return bins;
    }

    // optional second parameter to prescan using ash files
    // useAshFiles means that songs are loaded from or saved to the ash files
    public float[] Prescan(Song theSong, bool useAshFiles = false)
    {
        // YouTube songs, built-in songs and calls with useAshFiles try the saved ash file first
        // and return its sums when present. All other songs always decode.
        if (theSong.Path.ToLower().StartsWith("youtube:") | (useAshFiles || theSong.isBuiltIn))
        {
            AshBank.Instance.ReadAshFile(theSong, false);
            if (AshBank.Instance.ashSums != null)
            {
                return AshBank.Instance.ashSums;
            }
        }
        // Reached when no saved sums exist. The decoded sums also become AshBank's current sums,
        // and are written back only when useAshFiles is set.
        float[] sums = FastDecodeSongSynchronous(theSong);
        AshBank.Instance.SetAshSums(sums);
        if (useAshFiles)
            AshBank.Instance.WriteAshFile(theSong);

        return sums;
    }

    /// <summary>
    /// Runs on the calling thread until FastDecodeStep reports the end, producing one value per FFT
    /// frame.
    /// </summary>
    private float[] FastDecodeSongSynchronous(Song theSong)
    {
        Music.Instance.StartPrescan(theSong.getSpecialPath());

        List<float> songData = new List<float>();

        float[] fft = MediaPlayer.Instance.fft;

        while (true)
        {
            float val = FastDecodeStep(fft);
            // Any negative value is the end marker, since real step values are clamped to zero or
            // more.
            if (val < 0f)
            {
                break;
            }
            songData.Add(val);
        }
        

        return songData.ToArray();
    }

    /// <summary>
    /// Sums square roots of FFT indices 1 to 511, skipping index 0, with negative bins counted as
    /// 0. For example, two bins holding 4 and 9 with the rest 0 give 2 + 3 = 5.
    /// </summary>
    float FastDecodeStep(float[] fft)
    {
        float binSum = 0;
        if (MediaPlayer.Instance.GetFFT512KISS() < 1)
        {
            return -1f;
        }
        for (int i = 1; i < 512; ++i)
        {
            binSum += Mathf.Sqrt(Mathf.Max(0, fft[i]));
        }
        
        return Mathf.Max(0, binSum);
    }

    /// <summary>
    /// Same computation as FastDecodeStep, but static so the worker thread can call it without the
    /// component instance.
    /// </summary>
    static float FastDecodeStepAsync(float[] fft)
    {
        float binSum = 0;
        if (MediaPlayer.Instance.GetFFT512KISS() < 1)
        {
            return -1f;
        }
        for (int i = 1; i < 512; ++i)
        {
            binSum += Mathf.Sqrt(Mathf.Max(0, fft[i]));
        }

        return Mathf.Max(0, binSum);
    }

    /// <summary>
    /// Runs on the BackgroundWorker thread. It holds lockOnMe_DecodeSums for the whole decode, so
    /// FastDecodeSong cannot read the list until decoding ends. It starts a new list each time so
    /// an earlier song's values are not kept.
    /// </summary>
    private static void DecodeSongSums(object sender, DoWorkEventArgs e)
    {
        if (e.Argument is ThreadedDecodeParams)
        {
            lock (lockOnMe_DecodeSums)
            {
                string path = ((ThreadedDecodeParams)e.Argument).path;

                Music.Instance.StartPrescan(path);
                
                threadAccessedDecodeSums = new List<float>();

                float[] fft = MediaPlayer.Instance.fft;

                float sumNum = 0;
                float backgroundSumNum = ((ThreadedDecodeParams)e.Argument).durationSeconds
                    * 44100f / 1024;

                bool keepWorking = true;
                // Stops at the end of the stream, or when CancelAsync has set CancellationPending
                // after the 300 second timeout.
                while (keepWorking && !((BackgroundWorker)sender).CancellationPending)
                {
                    // get next sum of stream
                    float val = FastDecodeStepAsync(fft);

                    // check for dead end
                    if (val < 0)
                    {
                        // Returning releases the lock; the worker then completes and
                        // DoneDecodingSongSums clears the busy flag.
                        keepWorking = false;

                        // send back to processing thread
                        return;
                    }

                    threadAccessedDecodeSums.Add(val);

                    ++sumNum;
                }
            }
        }
    }


    /// <summary>
    /// RunWorkerCompleted handler; clearing the flag is what ends the wait loop in FastDecodeSong.
    /// </summary>
    public static void DoneDecodingSongSums(object sender, RunWorkerCompletedEventArgs e)
    {
        threadIsBusyDecodeSumming = false;
    }

    void OnChangingHubState(HubManager.HubState newState)
    {
        // Changing to any state other than the YouTube prescan state aborts the render wait.
        if (newState != HubManager.HubState.youtubeprescan)
        {
            shouldAbortVideoPrescan = true;
        }
    }

    public void AbortVideoPrescanButtonPressed()
    {
        shouldAbortVideoPrescan = true;
    }

    public void SpeedUpVideoPrescanButtonPressed()
    {
        shouldSpeedUpVideoPrescan = true;
    }

    IEnumerator AnalyzeYoutubeSong_GetYash2(Song theSong)
    {
        bFastDecodingSongForNewASH = true;

        shouldAbortVideoPrescan = false;
        shouldSpeedUpVideoPrescan = false;

        yashWebDownloadSuccess = false;

        string url = Globals.BaseUrl + "/shield/download_yash.php";
        var wwwform = new WWWForm();
        wwwform.AddField("id", CoherentYoutubeHandler.youtubeVideoID);

        using (var web = new WWW(url, wwwform))
        {
            yield return web;

            if (string.IsNullOrEmpty(web.error) && !string.IsNullOrEmpty(web.text) && web.bytes.Length > 500)
            {
                using (MemoryStream mstream = new MemoryStream(web.bytes))
                using (BinaryReader binReader = new BinaryReader(mstream))
                {
                    binReader.ReadInt32(); // version

                    float yashDuration = binReader.ReadSingle();
                    int numSums = binReader.ReadInt32();
                    if (numSums < 0 || numSums > (mstream.Length - mstream.Position) / sizeof(float))
                    {
                        numSums = 0;
                    }
                    float[] sums = new float[numSums];
                    for (int i = 0; i < numSums; i++)
                    {
                        sums[i] = binReader.ReadSingle();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gets sums for the current YouTube video. It first asks download_yash.php for a finished
    /// yash; if one passes the checks, sums, durations and a fresh previewer are set and the
    /// coroutine ends. Otherwise it shows VR info text and a cancel button and asks /api/yashgen to
    /// render the song. It then polls every 3 seconds until data arrives or an abort is flagged,
    /// and finally removes the info objects and returns the hub to its main state.
    /// </summary>
    IEnumerator AnalyzeYoutubeSong_GetYash(Song theSong)
    {
        bFastDecodingSongForNewASH = true;

        shouldAbortVideoPrescan = false;
        shouldSpeedUpVideoPrescan = false;

        launchButton.SetActive(false);

        // Metadata duration used to check the downloaded yash; a value of 0 or less disables that
        // check.
        float expectedDuration = theSong.DurationSeconds;

        yashWebDownloadSuccess = false;
        var form3 = new WWWForm();
        form3.AddField("id", CoherentYoutubeHandler.youtubeVideoID);
        var www2 = new WWW(Globals.BaseUrl + "/shield/download_yash.php", form3);
        yield return www2;
        bool success = true;

        if (string.IsNullOrEmpty(www2.error))
        {
            byte[] potentialYash = www2.bytes;
            if (!string.IsNullOrEmpty(www2.text))
            {
                Debug.Log("www2.text:" + www2.text);
                
            }
            Debug.Log("fetched yash byte length:" + potentialYash.Length.ToString());
            // Responses of 500 bytes or fewer are not parsed and lead to the server render path.
            if (potentialYash.Length > 500)
            {
                MemoryStream mstream = new MemoryStream(www2.bytes);
                BinaryReader binReader = new BinaryReader(mstream);

                // The layout read here matches UploadYashCO: Int32 version, Single duration, Int32
                // count, then count Single values, all little endian as BinaryReader reads them.
                binReader.ReadInt32(); // version

                float yashDuration = binReader.ReadSingle();
                int numSums = binReader.ReadInt32();
                // A count above the remaining bytes divided by 4 is rejected. For example, a 600
                // byte response leaves 588 bytes after the 12 byte header, so more than 147 sums
                // sets the count to 0 and marks failure.
                if (numSums < 0 || numSums > (mstream.Length - mstream.Position) / sizeof(float))
                {
                    Debug.LogError("fetched yash has invalid sums count:" + numSums.ToString());
                    numSums = 0;
                    success = false;
                }
                float[] sums = new float[numSums];
                Debug.Log("sums count:" + numSums.ToString());
                for (int i = 0; i < sums.Length; i++)
                {
                    sums[i] = binReader.ReadSingle();
                }

                binReader.Close();
                mstream.Close();

                Debug.Log("Youtube duration check. Yash: " + yashDuration.ToString() + " metadata:" + expectedDuration.ToString());
                // Rejects the yash when its duration differs from the metadata by more than 1.05
                // seconds. For example, metadata of 200 s and a yash of 201.5 s differ by 1.5 and
                // fall through to the server render.
                if (expectedDuration > 0 && Mathf.Abs(yashDuration - expectedDuration) > 1.05f)
                {
                    success = false;
                }

                if (success)
                {
                    // Sums are written locally and made current in AshBank, and the yash duration
                    // replaces the song's durations.
                    CoherentYoutubeHandler.WriteYashLocally(sums, yashDuration);

                    AshBank.Instance.SetAshSums(sums);

                    theSong.DurationSeconds = yashDuration;
                    theSong.specialDuration = yashDuration;
                    theSong.durationMilliseconds = (uint)(yashDuration * 1000f);

                    yashWebDownloadSuccess = true;

                    // cleanup visual video player
                    GameObject inst = GameObject.Find("YoutubePrelistenScreenGO");
                    // The previewer is rebuilt from the CoherentUI_YoutubePreviewer resource under
                    // the active name, replacing any existing one, and starts autoplay.
                    if (inst != null)
                    {
                        inst.GetComponent<CoherentYoutubeHandler>().Cleanup();
                        inst.SetActive(false);
                        inst.name = "YoutubePrelistenScreenGO_Inactive";
                    }

                    var go = (GameObject)GameObject.Instantiate(Resources.Load("CoherentUI_YoutubePreviewer"));
                    go.name = "YoutubePrelistenScreenGO";

                    CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = false;
                    CoherentYoutubeHandler yth = go.GetComponent<CoherentYoutubeHandler>();
                    CoherentAudioPlayerFilter caud = go.GetComponent<CoherentAudioPlayerFilter>();
                    yth.AutoplayVideo(true);
                   
                }
            }
        }
        else
        {
            Debug.LogError("Error downloading yash: " + www2.error);
        }

        www2.Dispose();
        // Launch is re-enabled and the render request skipped only when the downloaded yash was
        // accepted.
        if (yashWebDownloadSuccess)
        {
            launchButton.SetActive(true);
            yield break;
        }

        // continue with server-based analysis begin song iterator
        
        Messenger.Broadcast("VideoPrescanStartedAS2", MessengerMode.DONT_REQUIRE_LISTENER);

        launchButton.SetActive(false);

        // ------------ VR stuff---------------
        List<GameObject> toDestroy = new List<GameObject>();
        // Reset again so only aborts raised during the render wait end the polling.
        shouldAbortVideoPrescan = false;

        CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = true;

        VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.videopreloading;
        UnityEngine.Object.FindObjectOfType<HubManager>().backButton.SetActive(true);

        // cancel button
        GameObject goCancel = (GameObject)GameObject.Instantiate(Resources.Load("VRButton"));
        goCancel.transform.localPosition = new Vector3(-1.01f, 2.15f, 1.95f);
        goCancel.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
        goCancel.layer = 10;
        toDestroy.Add(goCancel);

        // "sending request" sign
        GameObject goInfo = (GameObject)GameObject.Instantiate(Resources.Load("VideoPreloadExplanationText"));
        goInfo.GetComponent<TextMesh>().text = ("Sending request to render the song...");
        goInfo.transform.localPosition = new Vector3(0, 75.07f, 1.98f);
        goInfo.transform.localScale = new Vector3(2.76f, 2.76f, 2.76f);
        toDestroy.Add(goInfo);

        // "cancel option" sign
        GameObject goInfoCancel = (GameObject)GameObject.Instantiate(Resources.Load("VideoPreloadExplanationText"));
        goInfoCancel.GetComponent<TextMesh>().text = ("If this takes too long then cancel it");
        goInfoCancel.transform.localPosition = new Vector3(goCancel.transform.localPosition.x, 1.9f, goCancel.transform.localPosition.z);
        goInfoCancel.transform.localPosition = new Vector3(0, 61.88f, 1.98f);
        goInfoCancel.transform.localScale = new Vector3(2.76f, 2.76f, 2.76f);
        toDestroy.Add(goInfoCancel);

        // "check youtube yash page" sign
        GameObject goInfoCheckYash = (GameObject)GameObject.Instantiate(Resources.Load("VideoPreloadExplanationText"));
        goInfoCheckYash.GetComponent<TextMesh>().text = ("and look at the Yash Renderer page of the website");
        goInfoCheckYash.transform.localPosition = new Vector3(goInfoCancel.transform.localPosition.x, 1.9f, goInfoCancel.transform.localPosition.z);
        goInfoCheckYash.transform.localPosition = new Vector3(0, 50.88f, 1.98f);
        goInfoCheckYash.transform.localScale = new Vector3(2.76f, 2.76f, 2.76f);
        toDestroy.Add(goInfoCheckYash);

        // end vr stuff

        launchButton.SetActive(false);

        // get POST form
        var form = new WWWForm();
        // The render request carries the full watch URL for the video and the community API key.
        form.AddField("youtube", "https://www.youtube.com/watch?v=" + CoherentYoutubeHandler.youtubeVideoID);

        form.AddField("apiKey", SteamUserFriends.instance.as2CommunityApiKey.ToString());

        var www = new WWW(Globals.BaseUrl + "/api/yashgen", form);
        yield return www; // this just waits until progress initiated, then we switch to another way of checking progress

        string url = Globals.BaseUrl + "/shield/download_yash.php";

        var wwwform = new WWWForm();
        wwwform.AddField("id", CoherentYoutubeHandler.youtubeVideoID);

        var web = new WWW(url, wwwform);
        yield return web;
        Debug.Log("www initial " + web.text);
        // Keeps polling while the response has an error or fewer than 500 bytes. Each retry
        // disposes the old request and waits 3 seconds, and an abort ends the loop at the next
        // check.
        while ((!string.IsNullOrEmpty(web.error) || web.bytes.Length < 500) && !shouldAbortVideoPrescan)
        {
            web.Dispose();

            // purposefully not doing this in an incremental way because you're getting
            // to the point where the old version of Yash backend is just broke
            yield return new WaitForSeconds(3f);

            web = new WWW(url, wwwform);
            yield return web;
            Debug.Log(web.text);
        }

        // On abort, sums stay as they were (null when called from SongSelected),
        // didAbortLastSongLoad is set and launch stays hidden.
        if (shouldAbortVideoPrescan)
        {
            web.Dispose();
            didAbortLastSongLoad = true;

            CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = false;

            launchButton.SetActive(false);

            // didn't get the ash and it never showed up
        }
        else
        {
            MemoryStream mstream = new MemoryStream(web.bytes);
            BinaryReader binReader = new BinaryReader(mstream);

            binReader.ReadInt32(); // version

            float yashDuration = binReader.ReadSingle();
			int numSums = binReader.ReadInt32();
			if (numSums < 0 || numSums > (mstream.Length - mstream.Position) / sizeof(float))
			{
				Debug.LogError("fetched yash has invalid sums count:" + numSums.ToString());
				numSums = 0;
			}
			float[] sums = new float[numSums];
			for (int i = 0; i < sums.Length; i++)
			{
				sums[i] = binReader.ReadSingle();
			}

            binReader.Close();
            mstream.Close();

            // Rendered results are also kept in CoherentYoutubeHandler's last calculated fields,
            // besides the local yash file and AshBank.
            CoherentYoutubeHandler.lastCalculatedSums = sums;
            CoherentYoutubeHandler.lastCalculatedDuration = yashDuration;
            CoherentYoutubeHandler.WriteYashLocally(sums, yashDuration);

            AshBank.Instance.SetAshSums(sums);

            theSong.DurationSeconds = yashDuration;
            theSong.specialDuration = yashDuration;
            theSong.durationMilliseconds = (uint)(yashDuration * 1000f);

            CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = false;
            launchButton.SetActive(true);
        }
        
        Debug.Log("destroy");
        // Info objects are destroyed in both outcomes, then the VR state and hub return to the
        // main hub.
        foreach (GameObject go in toDestroy)
        {
            Destroy(go);
        }
        VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.modesskins;
        FindObjectOfType<HubManager>().ChangeState(HubManager.HubState.hub, false);
    }

    public void UploadYash(float[] sums, float songDuration, string youtubeVideoID)
    {
        StartCoroutine(UploadYashCO(sums, songDuration, youtubeVideoID));
    }

    IEnumerator UploadYashCO(float[] sums, float songDuration, string youtubeVideoID)
    {
        // The buffer holds 12 header bytes plus 4 per sum; 1000 sums give 4012 bytes, the exact
        // length BinaryWriter fills.
        byte[] foo = new byte[sums.Length * 4 + 12];
        MemoryStream mstream = new MemoryStream(foo);
        BinaryWriter binWriter = new BinaryWriter(mstream);

        // Writes version 1, the duration, the count and the sums, the same layout
        // AnalyzeYoutubeSong_GetYash reads.
        binWriter.Write((Int32)1);

        binWriter.Write(songDuration);
        binWriter.Write((Int32)sums.Length);
		for (int i = 0; i < sums.Length; i++)
		{
			binWriter.Write(sums[i]);
		}

        binWriter.Close();
        mstream.Close();

        string steamticket = SteamUserFriends.instance.GetLatestSteamSessionTickett();

        string url = Globals.BaseUrl + "/shield/upload_yashW.php";

        // upload the wave
        WWWForm wwwform = new WWWForm();
        wwwform.AddField("id", youtubeVideoID);
        wwwform.AddBinaryData("yash", foo);

        wwwform.AddField("username", SteamUserFriends.instance.username, Encoding.UTF8);
        wwwform.AddField("steamid", SteamUserFriends.instance.steamid.ToString(), Encoding.UTF8);
        wwwform.AddField("session", SteamUserFriends.instance.sessionToken, Encoding.UTF8);
        // A null or empty ticket is sent as an empty string.
        wwwform.AddField("steamticket", !string.IsNullOrEmpty(steamticket) ? steamticket : string.Empty, Encoding.UTF8);

        var web = new WWW(url, wwwform);
        yield return web;

        // The result is only logged; nothing is retried.
        if (string.IsNullOrEmpty(web.error))
            Debug.Log("uploaded yash:" + web.text);
        else
            Debug.LogError("Error uploading yash: " + web.error);

        web.Dispose();
    }

    /// <summary>
    /// Decodes a local song's sums on the BackgroundWorker and hands them to AshBank. It waits for
    /// any earlier decode to end, starts the worker, polls the busy flag each frame for up to 300
    /// seconds, and copies the list under the lock. On timeout it cancels the worker and stores an
    /// empty array.
    /// </summary>
    IEnumerator FastDecodeSong(Song theSong)
    {
        bFastDecodingSongForNewASH = true;

        // make sure worker exists
        if (fastDecoder == null)
        {
            // Created once and reused; handlers are attached only here, so they are never added
            // twice.
            fastDecoder = new BackgroundWorker();
            fastDecoder.WorkerReportsProgress = false;
            fastDecoder.WorkerSupportsCancellation = true;
            fastDecoder.DoWork += DecodeSongSums;
            fastDecoder.RunWorkerCompleted += DoneDecodingSongSums;
        }

        // Created before the first RunWorkerAsync, since DecodeSongSums locks on it.
        if (lockOnMe_DecodeSums == null)
        {
            lockOnMe_DecodeSums = new System.Object();
        }

        // initially wait until thread is done decoding a song
        bool threwError = false;
        // Logs only once per call, however long the earlier decode takes.
        while (SongLoader.threadIsBusyDecodeSumming)
        {
            if (!threwError)
            {
                threwError = true;

                Debug.LogError("Error. tried to decode song while thread was already busy");
            }

            yield return new WaitForEndOfFrame();
        }

        SongLoader.threadIsBusyDecodeSumming = true;

        float decodeWaitStartTime = Time.realtimeSinceStartup;
        bool abortedDecode = false;

        // decode track into background thread
        string path = theSong.getSpecialPath();
        fastDecoder.RunWorkerAsync(new ThreadedDecodeParams(path, theSong.DurationSeconds));

        // while background thread is decoding the song then do stuff and wait
        // if busy keep waiting, if we overtime then freak out
        while (SongLoader.threadIsBusyDecodeSumming)
        {
            // After 300 real seconds the worker is asked to cancel and the flag is cleared by
            // hand, so this coroutine continues with no data.
            if (Time.realtimeSinceStartup - decodeWaitStartTime > 300f)
            {
                abortedDecode = true;

                // break out early
                fastDecoder.CancelAsync();
                SongLoader.threadIsBusyDecodeSumming = false;
                break;
            }
            yield return null;
        }

        float[] accessedSums = null;

        if (abortedDecode)
        {
            Debug.LogError("Aborted fast decode in separate thread");

            accessedSums = new float[0];
        }
        else
        {
            // get data back from background thread
            lock (lockOnMe_DecodeSums)
            {
                // Taking the lock waits until the worker has released it, so the copy never sees
                // the list mid-append.
                accessedSums = threadAccessedDecodeSums.ToArray();
            }
        }

        bFastDecodingSongForNewASH = false;

        float totalSongSquareSum = 0;
		for (int i = 0; i < accessedSums.Length; i++)
		{
			totalSongSquareSum += accessedSums[i];
		}

		// An empty array on timeout, otherwise one value per decoded frame.
		AshBank.Instance.SetAshSums(accessedSums);
    }
	
}
