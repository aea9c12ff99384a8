/*
 * Loads a selected song until it can be played: it reacts to song-change messages, copies web
 * audio into a local cache, and gets a per-step spectral intensity sum array for the song. The
 * sums come from a stored ash file, a fresh decode on a BackgroundWorker, or, for youtube: songs,
 * from yash data found locally, fetched from the game server, or built by a live prescan in the
 * scene. The SongSelected coroutine drives this whole path, checks the song's duration, and
 * finally turns the launch button on or off. A shared busy flag makes a new load wait for a
 * running one, and OnSongChangedCO stops any running SongSelected and FastDecodeSong coroutines
 * before it starts another. Static fields guarded by lockOnMe_DecodeSums pass the sums from the
 * worker thread back to the coroutine. Prescan and PrescanFrequencyBins run the same FFT analysis
 * synchronously, without coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Net;
using UnityEngine;

/// <summary>
/// A single scene component: Awake stores it in instance, and the messages subscribed in Start
/// drive each load.
/// </summary>
public class SongLoaderLatest : MonoBehaviour
{
	/// <summary>Play button. Disabled during gameplay and while a song is loading.</summary>
	public GameObject launchButton;
	/// <summary>Shows song download and decode progress.</summary>
	public UISlider decodeProgressSlider;

	//only used for DiscreetSongLoading option
	public GUITextCoach songText;	
	//only used for discreet fnf
	public GUITextCoach artistText;
	
	public GUITextCoachComposer bottomTextComposer;

	public static bool busy;

	public static SongLoaderLatest instance;

	Song songHoldingToLoadAfterPlayClicked;

	/// <summary>
	/// Volatile because it is cleared by the WebClient completion handler and polled by the
	/// waitForDownload and cancelDownloading loops. SongSelected's own WWW download also sets and
	/// clears it.
	/// </summary>
	private volatile bool downloading = false;
	private float downloadProgress = 0f;
	/// <summary>
	/// Created with the component, and its events are hooked in the constructor.
	/// </summary>
	private WebClient client = new WebClient();
	public static string currentlySelectedSongStreamURL = null;

	public static bool didAbortLastSongLoad = false;

	//for decode sums only
	struct ThreadedDecodeParams
	{
		/// <summary>
		/// The audio file path handed to Music.Instance.StartPrescan on the worker thread.
		/// </summary>
		public string path;
		public float durationSeconds;

		public ThreadedDecodeParams(string filepath, float durSecs)
		{
			path = filepath;
			durationSeconds = durSecs;
		}
	}
	/// <summary>
	/// Created lazily by FastDecodeSong. The worker holds it for the whole decode, so taking it on
	/// the main thread waits until decoding has ended.
	/// </summary>
	private static object lockOnMe_DecodeSums;
	/// <summary>
	/// Replaced with a new list at the start of each decode and filled by DecodeSongSums on the
	/// worker thread. FastDecodeSong copies it out under lockOnMe_DecodeSums.
	/// </summary>
	private static List<float> threadAccessedDecodeSums;
	/// <summary>
	/// Set just before RunWorkerAsync and cleared by DoneDecodingSongSums or by FastDecodeSong's 20
	/// second timeout. A new decode waits while it is set.
	/// </summary>
	private static volatile bool threadIsBusyDecodeSumming = false;

	//using multithreading
	private BackgroundWorker fastDecoder;

    /// <summary>
    /// When true, AnalyzeYoutubeSong_GetYash skips the server download and UploadYash sends
    /// nothing.
    /// </summary>
    public static bool localYashFilesOnly = false;

	public SongLoaderLatest()
	{
		// Both handlers belong to this component's single WebClient for the component's whole
		// life.
		client.DownloadFileCompleted += new AsyncCompletedEventHandler(onDownloadFinish);
		client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(onDownloadProgress);
	}

	void Awake()
	{
		// Clears the shared load-in-progress flag, so the first SongSelected does not sit in its
		// wait loop.
		SongLoader.busy = false;
		// A second instance only logs an error, and the newest one still replaces instance below.
		if(SongLoaderLatest.instance != null)
		{
			Logger.LogError("second instance of SongLoader created. Oops");
		}

		SongLoaderLatest.instance = this;
	}

	void Start()
	{
		// Each subscription here has a matching RemoveListener in OnDisable, so the two lists must
		// be changed together.
		Messenger<Song>.AddListener("SongChanged", OnSongChanged);
		Messenger<Song>.AddListener("SongChangedDiscreetly", OnSongChangedDiscreetly);
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger.AddListener("SongEnded", OnSongEnded);
		Messenger<Song>.AddListener("AboutToChangeSong", OnAboutToChangeSong);
        Messenger<HubManager.HubState>.AddListener("ChangingHubState", OnChangingHubState);

		launchButton.SetActive(true);

		decodeProgressSlider.gameObject.SetActive(false);
	}

	void OnDisable()
	{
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
		if(theSong != null)
		{
			DisplaySongText(theSong);
		}
	}
	void OnSongChangedDiscreetly (Song theSong)
	{
		DisplaySongText(theSong);
	}

	void OnSongChanged(Song theSong)
	{
		// A load spans many frames (downloads, decodes, prescans), so it runs as a coroutine.
		StartCoroutine(OnSongChangedCO(theSong));
	}

	void DisplaySongText(Song theSong)
	{
		if (theSong != null)
		{
			// BroadcastMessage reaches every component under bottomTextComposer that has a
			// SetText4 method.
			bottomTextComposer.BroadcastMessage("SetText4", theSong.Name + " - " + theSong.artist.Name);
		}
	}

	public IEnumerator OnSongChangedCO(Song theSong)
	{
		songHoldingToLoadAfterPlayClicked = null;
		DisplaySongText(theSong);
		// StopCoroutine with a string only stops coroutines that were started with that string
		// name, which is why SongSelected and FastDecodeSong are started by name.
		StopCoroutine("SongSelected");
		StopCoroutine("FastDecodeSong");
		// A stopped coroutine never reaches its own reset, so busy is cleared here; otherwise the
		// new SongSelected would wait up to 60 seconds.
		SongLoader.busy = false;

		yield return StartCoroutine("SongSelected", theSong);		
	}

	private IEnumerator waitForDownload(WebClient client)
	{
		// Copies downloadProgress onto the slider each frame until onDownloadFinish or
		// cancelDownloading clears downloading.
		while (downloading == true)
		{
			decodeProgressSlider.Value = downloadProgress;
			yield return null;
		}
	}

	private void onDownloadFinish(object sender, AsyncCompletedEventArgs e)
	{
		if (e.Error != null)
		{
			print("Download error: " + e.Error.ToString());
		}
		// Cleared even on an error or a cancellation so that waiting loops end; the error is only
		// logged.
		downloading = false;
	}

	private void onDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
	{
		// ProgressPercentage runs from 0 to 100 and is scaled to the slider's 0 to 1 range, so 37
		// becomes 0.37.
		downloadProgress = (float)(((ProgressChangedEventArgs)e).ProgressPercentage) / 100.0f;
	}

	public void cancelDownloading()
	{
		if (downloading == true)
		{
			print("cancelDownloading");
			client.CancelAsync();
			// the web song fetch runs in the SongSelected coroutine on this thread, so stop it here
			StopCoroutine("SongSelected");
			// The flags are reset by hand because the stopped SongSelected never reaches its own
			// cleanup at the end.
			downloading = false;
			SongLoader.busy = false;
			while (downloading == true)
			{
				System.Threading.Thread.Sleep(10);
			}
		}
	}

	public void ReportSoundCloudSongStreamInitiated(string streamURL)
	{
		StartCoroutine(ReportSoundCloudSongStreamInitiatedCO(streamURL));
	}

	private IEnumerator ReportSoundCloudSongStreamInitiatedCO(string path)
	{
		yield return new WaitForEndOfFrame();

		//hash the steam username and steam id into one value
		var anonid = "s" + SteamUserFriends.instance.username + "a" + SteamUserFriends.instance.steamid.ToString() + "lt";
		// Only the hash of the combined name and id string goes into the form.
		anonid = ASDatabase.GetImageHash(System.Text.Encoding.UTF8.GetBytes(anonid));			

		// The API host prefix, http or https, becomes sc:/, and everything from the last
		// ?client_id onward is cut off, so the reported key has no client id.
		path = path.Replace("http://api.soundcloud.com", "sc:/");
		path = path.Replace("https://api.soundcloud.com", "sc:/");
		int plainPathIndex = path.LastIndexOf("?client_id");
		if (plainPathIndex >= 0)
		{
			path = path.Substring(0, plainPathIndex);
		}

		WWWForm form = new WWWForm();
		form.AddField("anonid", anonid,  System.Text.Encoding.UTF8);
		form.AddField("streamURL", path, System.Text.Encoding.UTF8);
		WWW www = new WWW(AS2.Globals.BaseUrl + @"/as/anonstreamcounter.php", form);

		yield return www;

		// Failures are only logged, and the load that started this report carries on regardless.
		if (String.IsNullOrEmpty(www.error))
		{
			string resultStr = www.text;
		}
		else
		{
			UnityEngine.Debug.Log("problem counting total soundcloud stream usage:" + www.error);
		}		
	}

	public static void DeleteCachedWebSongFiles()
	{
		var cacheDir = AshBank.Instance.GetCacheFolder();
		var dir = System.IO.Path.Combine(cacheDir, "songs");

		try
		{
			// Creating the folder first keeps GetFiles below from failing when it does not exist
			// yet; CreateDirectory does nothing if the folder is already there.
			Directory.CreateDirectory(dir);
		}
		catch (Exception e)
		{
			Debug.Log("DeleteCachedWebSongFiles:" + e.ToString());
		}

		var files = new DirectoryInfo(dir).GetFiles();
		foreach (var f in files)
		{
			// Each delete is tried on its own, so one locked file does not stop the rest.
			try
			{
				f.Delete();
			}
			catch (Exception e)
			{
			}
		}
	}

	/// <summary>
	/// Must be started by name so that OnSongChangedCO and cancelDownloading can stop it.
	/// </summary>
	IEnumerator SongSelected(Song theSong)
	{
		SongLoader.didAbortLastSongLoad = false;


        string youtQueueIdent = "youtube:";
        // The prefix test is case-insensitive because Path is lowered first, and the video id is
        // cut from the original string after the prefix length.
        bool isYoutubeSong = theSong.Path.ToLower().StartsWith(youtQueueIdent);
        if(isYoutubeSong)
        {
            string ytid = theSong.Path.Substring(youtQueueIdent.Length);
            CoherentYoutubeHandler.currentSongIsYoutube = true;
            CoherentYoutubeHandler.youtubeVideoID = ytid;
        }

        // Any previewer left from an earlier song is cleaned up, hidden and renamed, so a later
        // lookup by this name does not return it.
        GameObject youtubePreviewer = GameObject.Find("YoutubePrelistenScreenGO");
        if(youtubePreviewer != null)
        {
            youtubePreviewer.GetComponent<CoherentYoutubeHandler>().Cleanup();
            youtubePreviewer.SetActive(false);
            youtubePreviewer.name = "YoutubePrelistenScreenGO_Inactive";
        }

		// Waits for a previous load to clear busy, but gives up after 60 seconds of real time and
		// goes ahead anyway.
		float startTime = Time.realtimeSinceStartup;
		//wait to fnfload to stop for a bit
		while (SongLoader.busy && Time.realtimeSinceStartup - startTime < 60f)
		{
			yield return new WaitForEndOfFrame();
		}
		
		// busy stays set until the end of this coroutine, or until OnSongChangedCO or
		// cancelDownloading clears it when they interrupt it.
		SongLoader.busy = true;
		decodeProgressSlider.Value = 0.01f;
		decodeProgressSlider.enabled = true;
		decodeProgressSlider.gameObject.SetActive(true);
		launchButton.active = false;
		yield return new WaitForEndOfFrame();

		bool useASHfiles = true;

        //set this to null initially, and it will get set to a value after the song finishes loading
        SongLoader.currentlySelectedSongStreamURL = null;

		//make sure the previous played song is off
		Music.Instance.Stop();
		// Earlier web song downloads are wiped before this one is fetched, so this folder keeps
		// only the current song's file.
		SongLoader.DeleteCachedWebSongFiles();

        if(isYoutubeSong)
        {
            SongLoader.currentlySelectedSongStreamURL = theSong.Path;
        }

		//load song if this isn't youtube
		if (!isYoutubeSong)
		{
			// An http URL stored in iOS_uniqueID is moved into specialPath, and Path is
			// overwritten, before the special path is read.
			if (!string.IsNullOrEmpty(theSong.iOS_uniqueID) && theSong.iOS_uniqueID.ToLower().StartsWith("http"))
			{
				theSong.specialPath = theSong.iOS_uniqueID;
				theSong.Path = "sc:http://someurl";
			}

			string sp = theSong.getSpecialPath();


			//if this song is on the web, cache it temporarily so we don't have to stream it later
			if (!string.IsNullOrEmpty(sp) && 
				(sp.StartsWith("http://") ||
				sp.StartsWith("https://")
				)
			   )
			{
                SongLoader.currentlySelectedSongStreamURL = sp;

				SoundCloud.setCertificatePolicy ();

				string cacheFileFullPath = AshBank.Instance.GetCachePath(theSong, "songs");
				string cacheFileName = AshBank.Instance.GetCacheFileName(theSong);
				// Lookup order: the local cache file first, then SongFileCache, then a fresh
				// download.
				if (!File.Exists(cacheFileFullPath))
				{
					//if it is cached server-side, don't pull it down a 2nd time
					var cachedData = SongFileCache.GetCachedSongData(cacheFileName);
					if (cachedData != null)
					{
						File.WriteAllBytes(cacheFileFullPath, cachedData);
					}
					else
					{
						decodeProgressSlider.gameObject.SetActive(true);
						downloading = true;

						//if soundcloud do the stream report
						if (sp.ToLower().Contains("soundcloud"))
						{
							ReportSoundCloudSongStreamInitiated(sp);
						}

						float lastTimeDownloadProgressUpdated = 0f;
						var www = new WWW(sp);
						while(!www.isDone)
						{							
                            yield return new WaitForEndOfFrame();
							// Progress reaches the slider at most every 0.05 seconds (50/1000).
							// The timer starts at 0, so the first check passes.
							if (Time.realtimeSinceStartup - lastTimeDownloadProgressUpdated > 50f / 1000f)
							{
								downloadProgress = www.progress;
								decodeProgressSlider.Value = downloadProgress;
								lastTimeDownloadProgressUpdated = Time.realtimeSinceStartup;
							}
						}

						// On success the bytes go to both SongFileCache and the local file. On an
						// error nothing is written and the load carries on.
						if (string.IsNullOrEmpty(www.error))
						{
							SongFileCache.CacheSongData(cacheFileName, www.bytes);
							File.WriteAllBytes(cacheFileFullPath, www.bytes);
						}
						else
						{
							Debug.Log("error:problem downloading web music. " + www.error);
						}
						www.Dispose();

						downloading = false;
						decodeProgressSlider.gameObject.SetActive(false);
						www = null;
					}
					cachedData = null;

				}



				// Afterwards iOS_uniqueID keeps the web URL and specialPath points at the local
				// cache file, so the decode below reads from disk.
				theSong.iOS_uniqueID = theSong.specialPath;
				theSong.specialPath = cacheFileFullPath;
				cacheFileFullPath = null;
				cacheFileName = null;

			}
			sp = null;
		}
		

		{
			// Clears the previous song's sums, so the null checks below reflect only this song.
			AshBank.Instance.SetAshSums(null);
		
			//attempt source ash file
			if (!isYoutubeSong & useASHfiles)
			{
				yield return StartCoroutine(AshBank.Instance.AttemptLoadAsh(theSong));
			}

			decodeProgressSlider.gameObject.SetActive(true);

			if (AshBank.Instance.ashSums == null)
			{
                if(isYoutubeSong)
                {
                    //start genning yash
                    yield return StartCoroutine("AnalyzeYoutubeSong_GetYash", theSong);

                    //if we still can't access it, go with what we've got
                    if ((AshBank.Instance.ashSums == null) && (!this.shouldAbortVideoPrescan))
                    {
                        Debug.LogError("Failed getting web/locally decoed yash, looking locally");
                        yield return StartCoroutine(AshBank.Instance.AttemptLoadAsh(theSong));
                    }

                }
				else
				{
					// FastDecodeSong leaves its result in AshBank.Instance.ashSums, which SaveAsh
					// then stores. After its 20 second timeout that result is an empty array.
					yield return StartCoroutine("FastDecodeSong", theSong);

					//only save it if we did our own decode
					if (useASHfiles)
					{
						yield return StartCoroutine(AshBank.Instance.SaveAsh(theSong, AshBank.Instance.ashSums));
					}
				}
			}
		}



		bool corruptFile = false;
		int numSums = 0;
		if (AshBank.Instance.ashSums != null)
			numSums = AshBank.Instance.ashSums.Length;

		//load song if this isn't youtube
		if (!isYoutubeSong)
		{
			float duration = 0f;

			// A positive duration marks the file as loadable, and 183.5 s is stored as 183500 ms.
			// Zero or less marks it corrupt and keeps the launch button off.
			duration = Music.Instance.GetDuration(theSong);
			if (duration > 0f)
			{
				theSong.DurationSeconds = duration;
				theSong.durationMilliseconds = (uint)(theSong.DurationSeconds * 1000f);


			}
			else
			{
				corruptFile = true;

				Debug.LogError("error. unable to load song " + theSong.Name + " ,came back with zero duration at path:" + theSong.Path);
			}

			// Saved whether or not the file turned out to be readable.
			PlayerPrefs.SetString("Audiosurf2PreviousSong", theSong.Path);


        }
		else if(numSums == 0)
        {
            corruptFile = true;
        }

        CoherentYoutubeHandler.currentSongIsYoutube = isYoutubeSong;

        Game.Instance.playerCount = 1;

		float songLoadProgress = 1f;

		// songLoadProgress is fixed at 1, so the slider shows 0.99 for one frame before it reaches
		// 1 and is hidden.
		decodeProgressSlider.Value = songLoadProgress * 0.99f;

        //once more
        yield return new WaitForEndOfFrame();

        decodeProgressSlider.Value = 1f;
        decodeProgressSlider.enabled = false;
        decodeProgressSlider.gameObject.SetActive(false);
		SongLoader.busy = false;
		// Launch stays disabled for a corrupt or aborted load, and VideoPrescanAborted is
		// broadcast without needing a listener.
		if (!corruptFile)
		{
			launchButton.SetActive(true);
		}
		else
		{
			launchButton.SetActive(false);
            Messenger.Broadcast("VideoPrescanAborted", MessengerMode.DONT_REQUIRE_LISTENER);
		}
	
	}


	/// <summary>
	/// Prescans the frequency bins. The set of values in each frequency bin represents time slices throughout the song.
	/// </summary>
	/// <param name="theSong">The song to analyze</param>
	/// <param name="numBins">Number bins.</param>
	public List<List<float>> PrescanFrequencyBins(Song theSong, int numBins)
	{
		// Runs synchronously until GetFFT512KISS reports no more frames. Each frame adds one value
		// to every bin, so all the lists end up the same length, one entry per time slice.
		Music.Instance.StartPrescan(theSong.getSpecialPath());
		
		// Allocate test FFT data space.
		float[] fft = MediaPlayer.Instance.fft;
		
		List<List<float>> frequencyBins = new List<List<float>>();
		for (int i = 0; i < numBins; i++)
		{
			frequencyBins.Add (new List<float>());
		}

		// Linear mode splits FFT bins 1 to 511 into equal ranges, each summed as square roots.
		// With numBins 4 the interval is 128, giving the ranges [1,128), [128,256), [256,384) and
		// [384,512).
		int interval = 512/numBins;
		while (true)
		{
			if (MediaPlayer.Instance.GetFFT512KISS() < 1)
				break;

			int i0 = 1;
			int i1 = interval;

			int preIndex = 1; //index of previous exit

			//logarithmic one
			int[] logSpaced = Music.GenerateFFTLogSpace(1, 511, numBins);

			for (int index = 0; index < numBins; index++) 
			{
				// Log mode instead ends each range at logSpaced[index]+1, starts it where the
				// previous range ended, and averages the raw values; an empty range gives 0.
				if(Game.Instance.frequencyBinsLogSpaced)
				{
					i0 = preIndex;
					i1 = logSpaced[index] + 1;
				}

				float bass = 0;
				for (int j = i0; j < i1; j++)
				{
					if(Game.Instance.frequencyBinsLogSpaced)
					{						
						bass += Mathf.Max(0.0f, fft[j]);

					}else{
						bass += Mathf.Sqrt(Mathf.Max(0.0f, fft[j])); 
					}
				}
				if(Game.Instance.frequencyBinsLogSpaced && i1 > i0)
				{
					bass /= i1-i0;
				}

				frequencyBins[index].Add(bass);

				// In both modes the end of this range becomes the start of the next one.
				preIndex = i1;
				i0 = i1;
				i1 += interval;
			}
		}

		return frequencyBins;
	}

	/// <summary>
	/// For youtube, built-in or useAshFiles songs, a readable stored ash file is returned directly.
	/// Otherwise the song is decoded synchronously, the sums are passed to SetAshSums and, with
	/// useAshFiles, written out.
	/// </summary>
	public float[] Prescan(Song theSong, bool useAshFiles = false)
	{
		if (theSong.Path.ToLower().StartsWith("youtube:") | useAshFiles || theSong.isBuiltIn)
		{
			AshBank.Instance.ReadAshFile(theSong, false);
			if (AshBank.Instance.ashSums != null)
				return AshBank.Instance.ashSums;
		}

		var sums = FastDecodeSongSynchronous(theSong);
		AshBank.Instance.SetAshSums(sums);

		if(useAshFiles)
			AshBank.Instance.WriteAshFile(theSong);

		return sums;
	}

	/// <summary>
	/// Blocks the caller until the whole file is analysed, producing one sum per FFT frame.
	/// </summary>
	private float[] FastDecodeSongSynchronous(Song theSong)
	{
		Music.Instance.StartPrescan(theSong.getSpecialPath());
		
		List<float> sums = new List<float>();

		float[] fft = MediaPlayer.Instance.fft;

		// Prescan music to get dB sums
		while (true)
		{
			float prescanValue = FastDecodeStep(fft);

			// FastDecodeStep never returns a negative intensity, so -1 works only as the end
			// marker.
			if (prescanValue < 0)
				break;

			sums.Add(prescanValue);
		}

		return sums.ToArray();
	}

	/// <summary>
	/// The intensity of one frame is the sum of the square roots of FFT values 1 to 511, with bin 0
	/// left out and negative values clamped to 0.
	/// </summary>
	private float FastDecodeStep(float[] fft)
	{
		if (MediaPlayer.Instance.GetFFT512KISS() < 1)
			return -1;
		
		float intensity = 0.0f;
		for (int i = 1; i < 512; i++)
		{
			intensity += Mathf.Sqrt(Mathf.Max(0.0f, fft[i]));
		}

		return Mathf.Max(0.0f, intensity);
	}

	/// <summary>
	/// The same calculation as FastDecodeStep, but static so the worker thread can call it without
	/// an instance.
	/// </summary>
	private static float FastDecodeStepAsync(float[] fft)
	{
		if (MediaPlayer.Instance.GetFFT512KISS() < 1)
			return -1;
		
		// Analyze data
		float intensity = 0.0f;
		for (int i = 1; i < 512; i++)
		{
			intensity += Mathf.Sqrt(Mathf.Max(0.0f, fft[i]));
		}
		
		return Mathf.Max(0.0f, intensity);
	}

	/// <summary>
	/// The body of the worker thread: it holds lockOnMe_DecodeSums for the entire decode and fills
	/// threadAccessedDecodeSums. It stops at the end of the data or once CancelAsync has set
	/// CancellationPending.
	/// </summary>
	private static void DecodeSongSums(object sender, DoWorkEventArgs e)
	{
		// Only a ThreadedDecodeParams argument starts a decode; anything else leaves the list
		// untouched.
		if ((e.Argument as SongLoaderLatest.ThreadedDecodeParams?) != null)
		{
			lock(SongLoaderLatest.lockOnMe_DecodeSums)
			{
				SongLoaderLatest.ThreadedDecodeParams tParams = (SongLoaderLatest.ThreadedDecodeParams)e.Argument;
				string path = tParams.path;

				Music.Instance.StartPrescan(path);

				threadAccessedDecodeSums = new List<float>();

				// Allocate test FFT data space.
				float[] fft = MediaPlayer.Instance.fft;
					
				// Count number of non-zero entries
				float numNonZero = 0;

				bool keepGoing = true; 
				
				// Get dB sums
				while (keepGoing && !((BackgroundWorker)sender).CancellationPending)
				{
					float prescanVal = FastDecodeStepAsync(fft);
					if (prescanVal < 0)
					{
						keepGoing = false;
						// Returning inside the lock releases it, and RunWorkerCompleted then calls
						// DoneDecodingSongSums.
						return;
					}
					threadAccessedDecodeSums.Add(prescanVal);

					numNonZero += 1;
				}
			}
		}
	}

	/// <summary>
	/// Runs when the worker finishes, cancelled or not, and this lets FastDecodeSong's wait loop
	/// end.
	/// </summary>
	public static void DoneDecodingSongSums(object sender, RunWorkerCompletedEventArgs e)
	{
		SongLoaderLatest.threadIsBusyDecodeSumming = false;
	}


    private bool shouldAbortVideoPrescan = false;

    /// <summary>
    /// Leaving the youtube prescan hub state counts as an abort. The prescan loop in
    /// AnalyzeYoutubeSong_GetYash polls this flag every frame.
    /// </summary>
    private void OnChangingHubState(HubManager.HubState newState)
    {
        if(newState != HubManager.HubState.youtubeprescan)
        {
            shouldAbortVideoPrescan = true;
        }
    }

    /// <summary>
    /// Invoked by name from the Back button built during the prescan.
    /// </summary>
    public void AbortVideoPrescanButtonPressed()
    {
        shouldAbortVideoPrescan = true;
    }

    private bool shouldSpeedUpVideoPrescan = false;

    /// <summary>
    /// Invoked by name from the quick-process button, and read only when allowQuickProcess is on.
    /// </summary>
    public void SpeedUpVideoPrescanButtonPressed()
    {
        shouldSpeedUpVideoPrescan = true;
    }

    private IEnumerator AnalyzeYoutubeSong_GetYash(Song theSong)
    {
        this.bFastDecodingSongForNewASH = true;
        this.shouldAbortVideoPrescan = false;
        this.shouldSpeedUpVideoPrescan = false;

        // The metadata duration, used to vet both local and downloaded yash data; 0 or less means
        // it is unknown.
        var expectedDuration = theSong.DurationSeconds;

        float[] sums = null;
        float duration = -1f; 

        bool successfullyLoadedYashFromSomewhere = false;

        //first check local yash. if the ones on the web are the same duration/similar, just keep going

        var localYash = CoherentYoutubeHandler.ReadYashLocally(CoherentYoutubeHandler.youtubeVideoID);
        // Local data is accepted when its duration is within 1.05 s of the metadata: 180.0 against
        // 181.0 passes, but 179.9 against 181.0 fails.
        if ((localYash.sums != null) && (Mathf.Abs(localYash.duration - expectedDuration) <= 1.05f))
        {
            sums = localYash.sums;
            duration = localYash.duration;
            successfullyLoadedYashFromSomewhere = true;
        }

        if(!SongLoaderLatest.localYashFilesOnly)
        {
            string baseUrl = AS2.Globals.BaseUrl + "/shield/download_yash.php";
            WWWForm form = new WWWForm();
            form.AddField("id", CoherentYoutubeHandler.youtubeVideoID);
            WWW www = new WWW(baseUrl, form);
            yield return www;

            bool bIsLocalYashUsable = true;
            if (string.IsNullOrEmpty(www.error))
            {												
                var bytes = www.bytes;

                if (!string.IsNullOrEmpty(www.text))
                {
                    UnityEngine.Debug.Log("www2.text:" + www.text);
                }

                UnityEngine.Debug.Log("fetched yash byte length:" + bytes.Length);
                //only do this if we found a decent sized yash file on the server
                if (bytes.Length > 500)
                {		
                    var yashStream = new MemoryStream(www.bytes);
                    var yashReader = new BinaryReader(yashStream);

                    // The layout matches UploadYashCO: an int32 version, a float duration, an
                    // int32 count, then that many floats, all little-endian.
                    var version = yashReader.ReadInt32(); 
                    var dur = yashReader.ReadSingle();
                    var sumCount = yashReader.ReadInt32();
                    // The count must fit the bytes left after the 12-byte header. A 600-byte body
                    // leaves 588 bytes, so at most 147 sums. A bad count rejects the web data and
                    // reads nothing.
                    if (sumCount < 0 || sumCount > (yashStream.Length - yashStream.Position) / 4)
                    {
                        Debug.LogError("web yash sums count does not match its data length: " + sumCount);
                        bIsLocalYashUsable = false;
                        sumCount = 0;
                    }
                    var loadedSums = new float[sumCount];

                    UnityEngine.Debug.Log("web yash sums count:" + sumCount);

                    for (int i = 0; i < loadedSums.Length; i++)
                    {
                        loadedSums[i] = yashReader.ReadSingle();
                    }
                    yashReader.Close();
                    yashStream.Close();

                    UnityEngine.Debug.Log("Youtube duration check. Yash: " + dur + " metadata:" + expectedDuration);

                    // A duration mismatch over 1.05 s rejects the web data, but only when the
                    // metadata duration is known.
                    if ((expectedDuration > 0f) && (Mathf.Abs(dur - expectedDuration) > 1.05f))
                    {							
                        bIsLocalYashUsable = false;
                    }

                    if (bIsLocalYashUsable)
                    {
                        sums = loadedSums;
                        duration = dur;
                        successfullyLoadedYashFromSomewhere = true;

                        //if a usable local yash file with a close enough duration exists, prefer it
                        if (localYash.sums != null)
                        {
                            // If both are usable and their durations differ by less than 0.55 s,
                            // the local copy wins. Its sums and duration are taken together so
                            // that they stay consistent.
                            float durationBoundary = 0.55f;
                            if (Mathf.Abs(localYash.duration - dur) < durationBoundary)
                            {
                                Debug.Log("Prefer Using local yash. Yash: " + localYash.duration + " metadata:" + expectedDuration);
                                duration = localYash.duration;
                                sums = localYash.sums;
                            }
                        }
                    }
                }
            }
            else
            {
                Debug.LogError("Error downloading yash: " + www.error);
            }
            www.Dispose();
        }
			

		// Any accepted source ends the coroutine here. The data is written locally and pushed to
		// AshBank and to the song's three duration fields, and a fresh previewer replaces any old
		// one.
		if(successfullyLoadedYashFromSomewhere)
        { 
            CoherentYoutubeHandler.WriteYashLocally(sums, duration);
			AshBank.Instance.SetAshSums(sums);

			theSong.DurationSeconds = duration;
			theSong.specialDuration = duration;
			theSong.durationMilliseconds = (uint)(duration * 1000f);

            GameObject youtubePreviewer = GameObject.Find("YoutubePrelistenScreenGO");
            if (youtubePreviewer != null)
            {
                youtubePreviewer.GetComponent<CoherentYoutubeHandler>().Cleanup();
                youtubePreviewer.SetActive(false);
                youtubePreviewer.name = "YoutubePrelistenScreenGO_Inactive";
            }

            var previewerGO = (GameObject)UnityEngine.GameObject.Instantiate(Resources.Load("CoherentUI_YoutubePreviewer"));
            previewerGO.name = "YoutubePrelistenScreenGO";


            // Cleared because no live analysis is needed once sums exist.
            CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = false;
            previewerGO.GetComponent<CoherentYoutubeHandler>();
            previewerGO.GetComponent<CoherentAudioPlayerFilter>();

            yield break;
		}

        // With no usable yash, a live prescan runs in the scene. Its temporary UI is collected in
        // toDestroy and removed at the end.
        Messenger.Broadcast("VideoPrescanStartedAS2", MessengerMode.DONT_REQUIRE_LISTENER);

        List<GameObject> toDestroy = new List<GameObject>();

        // Reset again so that an abort flagged during the download wait does not end the live
        // prescan at once.
        this.shouldAbortVideoPrescan = false;
        CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = true;
        VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.videopreloading;

        var abortGO = (GameObject)GameObject.Instantiate(Resources.Load("VRButton"));
        abortGO.transform.localPosition = new Vector3(-1.01f, 2.15f, 1.95f);
        abortGO.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
        abortGO.layer = 10;

        UIButton uib = abortGO.GetComponentInChildren<UIButton>();
        // UIButton calls the method by name on this component, so renaming
        // AbortVideoPrescanButtonPressed breaks the Back button.
        uib.scriptWithMethodToInvoke = this;
        uib.methodToInvoke = "AbortVideoPrescanButtonPressed";

        abortGO.GetComponentInChildren<TextMesh>().text = "Back";

        toDestroy.Add(abortGO);

        bool allowQuickProcess = false;

        GameObject fasterButtonGO = null;
        if(allowQuickProcess)
        {
            fasterButtonGO = (GameObject)GameObject.Instantiate(Resources.Load("VRButton"));
            fasterButtonGO.transform.localPosition = new Vector3(0.0f, 0.35f, 2.05f);
            fasterButtonGO.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
        }

        if (fasterButtonGO != null)
        {
            fasterButtonGO.transform.localPosition = new Vector3(0.0f, -55.6f, 2.2921f);
            fasterButtonGO.transform.localScale = new Vector3(24.6124f, 24.6124f, 24.6124f);
        }
        if (allowQuickProcess)
        {
            //have to make the hubcardframe 2d in the z so it doesn't override the colliders
            for (int i = 0; i < fasterButtonGO.transform.childCount; i++)
            {
                GameObject child = fasterButtonGO.transform.GetChild(i).gameObject;
                if (child.name == "HubCardFrame")
                {
                    child.transform.localScale = new Vector3(2.09f, 0.32f, 1f);
                }

            }

            fasterButtonGO.layer = 10;

            UIButton uib2 = fasterButtonGO.GetComponentInChildren<UIButton>();
            uib2.scriptWithMethodToInvoke = this;
            uib2.methodToInvoke = "SpeedUpVideoPrescanButtonPressed";

            fasterButtonGO.GetComponentInChildren<TextMesh>().text = "Quick-process";

            toDestroy.Add(fasterButtonGO);
        }
        

        var explanationGO = (GameObject)UnityEngine.GameObject.Instantiate(Resources.Load("VideoPreloadExplanationText"));
        explanationGO.GetComponent<TextMesh>().text = "Audio synchronization processing...";                           
        explanationGO.transform.localPosition = new Vector3(0.00f, -65.2f, 1.98f);
        explanationGO.transform.localScale = new Vector3(2.76f, 2.76f, 2.76f);
        toDestroy.Add(explanationGO);


        var explanationGO2 = (GameObject)UnityEngine.GameObject.Instantiate(Resources.Load("VideoPreloadExplanationText"));
        explanationGO2.GetComponent<TextMesh>().text = "Building beatmap for this video.";        
        explanationGO2.transform.localPosition = new Vector3(explanationGO.transform.localPosition.x, 2.01f, explanationGO.transform.localPosition.z);
        explanationGO2.transform.localPosition = new Vector3(0.0f, 75.07f, 1.98f);
        explanationGO2.transform.localScale = new Vector3(2.76f, 2.76f, 2.76f);
        toDestroy.Add(explanationGO2);


        var explanationGO3 = (GameObject)UnityEngine.GameObject.Instantiate(Resources.Load("VideoPreloadExplanationText"));
        explanationGO3.GetComponent<TextMesh>().text = "This is only needed once per video.";        
        explanationGO3.transform.localPosition = new Vector3(explanationGO.transform.localPosition.x, 1.90f, explanationGO.transform.localPosition.z);
        explanationGO3.transform.localPosition = new Vector3(0.0f, 61.88f, 1.98f);
        explanationGO3.transform.localScale = new Vector3(2.76f, 2.76f, 2.76f);
        toDestroy.Add(explanationGO3);


        var backGroundThing = (GameObject)UnityEngine.GameObject.Instantiate(Resources.Load("YoutubePreviewBackground"));
        toDestroy.Add(backGroundThing);        

        ProgressBar.ProgressBarBehaviour ytpBehaviour = null;

        // The progress bar is built only when the duration is known, because its value divides by
        // DurationSeconds.
        if (theSong.DurationSeconds > 0)
        {
            var progressBarGO = (GameObject)GameObject.Instantiate(Resources.Load("ProgressBar_VR"));
            ytpBehaviour = progressBarGO.GetComponentInChildren<ProgressBar.ProgressBarBehaviour>();
            progressBarGO.GetComponent<RectTransform>().localScale = new Vector3(0.393f, 0.393f, 0.393f);
            progressBarGO.GetComponent<RectTransform>().localPosition = new Vector3(0.0f, -78.23f, 0.0f);
            toDestroy.Add(progressBarGO);
        }

        var pb2 = ytpBehaviour;

        var CoherentPrescannerGO = (GameObject)UnityEngine.GameObject.Instantiate(Resources.Load("CoherentUI_YoutubePrescanner"));
        CoherentPrescannerGO.layer = 10;
        CoherentPrescannerGO.transform.localPosition = new Vector3(0.75f, 1f, 2.11f);
        CoherentPrescannerGO.transform.localScale = new Vector3(1.5f, 0.84f, 1.0f);

        var cyh = CoherentPrescannerGO.GetComponent<CoherentYoutubeHandler>();
        var capf = CoherentPrescannerGO.GetComponent<CoherentAudioPlayerFilter>();


        bool hasToldVideoToSpeedUp = false;
        // Polled once per frame. The prescanner ends the loop by clearing
        // youtubeInitialAnalysisInProgress; the user or a hub state change ends it by setting
        // shouldAbortVideoPrescan.
        while ((CoherentYoutubeHandler.youtubeInitialAnalysisInProgress == true) && (this.shouldAbortVideoPrescan == false))
        {
            if(allowQuickProcess && !hasToldVideoToSpeedUp && this.shouldSpeedUpVideoPrescan)
            {
                fasterButtonGO.SetActive(false);

                capf.ScanFaster();
            }
            if (pb2 != null)
            {
                // A position of 45 s in a 180 s song shows 25.
                pb2.Value = 100f * Mathf.Clamp01((float)CoherentAudioPlayerFilter.youtubeSongPosPublic / theSong.DurationSeconds);
            }
            yield return null;
        }

        //clean up Ash gen related content
        if (this.shouldAbortVideoPrescan == true)
        {
            SongLoader.didAbortLastSongLoad = true;
            CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = false;
        }
        else
        {            
            // The durations come from the values the prescanner left in CoherentYoutubeHandler.
            theSong.DurationSeconds = CoherentYoutubeHandler.lastCalculatedDuration;
            theSong.specialDuration = CoherentYoutubeHandler.lastCalculatedDuration;
            theSong.durationMilliseconds = (uint)(CoherentYoutubeHandler.lastCalculatedDuration*1000f);

            //upload yash only if the audio stream was created correctly
            if (CoherentAudioPlayerFilter.audioStreamCreatedAllGood)
            {
                yield return StartCoroutine(this.UploadYashCO(CoherentYoutubeHandler.lastCalculatedSums, CoherentYoutubeHandler.lastCalculatedDuration, CoherentYoutubeHandler.youtubeVideoID));
            }
            else
            {
                Debug.LogError("not uploading yash, bad audiostream creation detected.");
            }

            yield return new WaitForSeconds(1f);
        }

        // Cleanup runs on both paths: every object in toDestroy is destroyed, while the prescanner
        // is only deactivated.
        cyh.Cleanup();


        foreach(var item in toDestroy)
        {
            GameObject.Destroy(item);
        }
        CoherentPrescannerGO.SetActive(false);



        VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.modesskins;
    }


	/// <summary>
	/// The public entry does nothing when localYashFilesOnly is set.
	/// </summary>
	public void UploadYash(float[] sums, float songDuration, string youtubeVideoID)
    {
        if (!SongLoaderLatest.localYashFilesOnly)
        {
            StartCoroutine(UploadYashCO(sums, songDuration, youtubeVideoID));
        }
    }

    private IEnumerator UploadYashCO(float[] sums, float songDuration, string youtubeVideoID)
    {
        //server will obviously crash trying to parse this if the version saved is wrong
        const int theVersion = 1;

        // The exact size of the serialized form is three 4-byte header values plus 4 bytes per
        // sum. 3000 sums give 12012 bytes, so the writer fills the array exactly.
        var byteLength = 4 + 4 + 4 + (sums.Length * 4);
        var bytes = new byte[byteLength];
        var yashStream = new MemoryStream(bytes);
        var yashWriter = new BinaryWriter(yashStream);
        yashWriter.Write(theVersion);
        yashWriter.Write(songDuration);
        yashWriter.Write(sums.Length);

        for (int i = 0; i < sums.Length; i++)
        {
            yashWriter.Write(sums[i]);
        }
        yashWriter.Close();
        yashStream.Close();


        //talk to server
        string steamTicket = SteamUserFriends.instance.GetLatestSteamSessionTickett();
        string baseUrl = AS2.Globals.BaseUrl + "/shield/upload_yashW.php";
        WWWForm form = new WWWForm();
        form.AddField("id", youtubeVideoID);
        form.AddBinaryData("yash", bytes);
        form.AddField("username", SteamUserFriends.instance.username, System.Text.Encoding.UTF8);
        form.AddField("steamid", SteamUserFriends.instance.steamid.ToString(), System.Text.Encoding.UTF8);
        form.AddField("session", SteamUserFriends.instance.sessionToken, System.Text.Encoding.UTF8);
        // A missing ticket is sent as an empty field rather than left out.
        form.AddField("steamticket", !string.IsNullOrEmpty(steamTicket) ? steamTicket : string.Empty, System.Text.Encoding.UTF8);

        WWW www = new WWW(baseUrl, form);
        yield return www;

        // Upload failures are only logged; the local yash is not affected.
        if (string.IsNullOrEmpty(www.error))
        {
            Debug.Log("uploaded yash:" + www.text);
        }
        else
        {
            Debug.LogError("Error uploading yash: " + www.error);
        }
        www.Dispose();
    }

    private bool bFastDecodingSongForNewASH = false;
	/// <summary>
	/// Runs DecodeSongSums on the BackgroundWorker and waits frame by frame. It must be started by
	/// name so that OnSongChangedCO can stop it.
	/// </summary>
	private IEnumerator FastDecodeSong(Song theSong)
	{
        this.bFastDecodingSongForNewASH = true;

		//do thread init if not already done
		if (fastDecoder == null)
		{			
			fastDecoder = new BackgroundWorker();
			fastDecoder.WorkerReportsProgress = false;
			fastDecoder.WorkerSupportsCancellation = true;
			fastDecoder.DoWork += SongLoaderLatest.DecodeSongSums;
			fastDecoder.RunWorkerCompleted += SongLoaderLatest.DoneDecodingSongSums;
		}

        //initialize things for multithreaded execution made static
		if (SongLoaderLatest.lockOnMe_DecodeSums == null)
			SongLoaderLatest.lockOnMe_DecodeSums = new object();

		//the thread can be running in another class, so make sure each frame that it isn't running

		bool threwError = false;
		// A decode that is still running delays this one, and the error is logged once rather than
		// every frame.
		while (SongLoaderLatest.threadIsBusyDecodeSumming == true)
		{
			if (!threwError)
			{
				threwError = true;
				Debug.LogError("Error. tried to decode song while thread was already busy");
			}
			yield return new WaitForEndOfFrame();
		}
		SongLoaderLatest.threadIsBusyDecodeSumming = true;

		float decodeWaitStartTime = Time.realtimeSinceStartup;
		bool abortedDecode = false;

		string path = theSong.getSpecialPath();

		fastDecoder.RunWorkerAsync(new SongLoaderLatest.ThreadedDecodeParams(path, theSong.DurationSeconds));

		//wait for decode to finish
		while(SongLoaderLatest.threadIsBusyDecodeSumming)
		{
			// After 20 s of real time the worker is asked to cancel, and the busy flag is cleared
			// here instead of waiting for DoneDecodingSongSums.
			if((Time.realtimeSinceStartup - decodeWaitStartTime) > 20f)
			{
				abortedDecode = true;
				fastDecoder.CancelAsync();
				SongLoaderLatest.threadIsBusyDecodeSumming = false;

				break;
			}
			yield return null;
		}

		float[] newSums = null;
		// Skipping the lock on timeout matters: the worker may still hold it, and taking it would
		// stall the main thread.
		if (abortedDecode)
		{
			Debug.LogError("Aborted fast decode in separate thread");
			// A timed-out decode gives an empty array, which SongSelected still saves.
			newSums = new float[0];
		}
		else
		{
			//in any case, transfer over the ttadecodesums in one clean no-deadlock move and unlock this
			lock(SongLoaderLatest.lockOnMe_DecodeSums)
			{
				// Blocks until the worker releases the lock, which happens once its loop has
				// returned.
				newSums = SongLoaderLatest.threadAccessedDecodeSums.ToArray();
			}			
		}
		

        this.bFastDecodingSongForNewASH = false;

        float tot = 0f;
        for (int i = 0; i < newSums.Length; i++)
        {
            tot += newSums[i];
        }

        // The result goes to AshBank, and SongSelected reads it back from ashSums.
        AshBank.Instance.SetAshSums(newSums);
	}
}
