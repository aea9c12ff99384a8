/*
 * Handles song selection and builds the per-frame spectrum sums ("ash" sums) that gameplay reads
 * from AshBank. Song-change messages update the song text, stop any running name-started
 * coroutines and restart SongSelected, which records a YouTube video id and sets the static busy
 * flag. Sums come from one of three places: a synchronous FFT loop, a BackgroundWorker that fills
 * a shared list under lockOnMe_DecodeSums, or, for YouTube, a cached or downloaded "yash" blob and
 * otherwise a live VR prescan whose result is uploaded. The same class also counts SoundCloud
 * streams on a server and tracks WebClient downloads through the volatile downloading flag.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using Ionic.Zip;

// loads songs from file and streams in song data
public class SongLoader2 : MonoBehaviour {

	public GameObject launchButton = null;
    public UISlider decodeProgressSlider = null;
    public GUITextCoach songText, artistText;
    public GUITextCoachComposer bottomTextComposer = null;
	/// <summary>
	/// Reset by Awake and by every real song change, and set to true once SongSelected has run.
	/// </summary>
	public static bool busy = false;
	
	/// <summary>
	/// Singleton reference that Awake assigns; a second instance logs an error and replaces the
	/// first.
	/// </summary>
	public static SongLoader2 instance = null;
	
	Song songHoldingToLoadAfterPlayClicked = null;
	
	// custom song downloading
	public volatile bool downloading = false;
	
	/// <summary>
	/// Progress as a fraction from 0 to 1, written by the WebClient progress callback and copied to
	/// the slider by waitForDownload.
	/// </summary>
	float downloadProgress = 0;
	WebClient client;

    public static string currentlySelectedSongStreamURL;
	
	
	/// <summary>
	/// Set to true when the user aborts a video prescan.
	/// </summary>
	public static bool didAbortLastSongLoad = false;
	/// <summary>
	/// Created lazily by FastDecodeSong; both the worker's whole decode and the main thread's copy
	/// of the results lock on it.
	/// </summary>
	static object lockOnMe_DecodeSums = null;
	/// <summary>
	/// Replaced with a new list at the start of each worker decode and filled one value per FFT
	/// frame.
	/// </summary>
	static List<float> threadAccessedDecodeSums= null;
	/// <summary>
	/// Set by FastDecodeSong before starting the worker, and cleared by the completion handler or
	/// by the 20-second timeout.
	/// </summary>
	static volatile bool threadIsBusyDecodeSumming = false;
    /// <summary>
    /// Created on first use and reused for later decodes, so its event handlers are attached only
    /// once.
    /// </summary>
    BackgroundWorker fastDecoder; // fast decoder
    bool shouldAbortVideoPrescan = false;
    bool shouldSpeedUpVideoPrescan = false;
    bool bFastDecodingSongForNewASH = false;
    /// <summary>
    /// When true, yash files are neither downloaded nor uploaded through UploadYash.
    /// </summary>
    public static bool localYashFilesOnly = false;


    /// <summary>
    /// BackgroundWorker passes DoWork a single object argument, so the path and duration travel
    /// together in this struct.
    /// </summary>
    struct ThreadedDecodeParams {
        public string path;
        public float durationSeconds;
        public ThreadedDecodeParams(string filepath, float durSecs) {
            path = filepath;
            durationSeconds = durSecs;
        }
    }
	
    /// <summary>
    /// The handlers are attached once here, so every download on this client reports through
    /// onDownloadProgress and onDownloadFinish.
    /// </summary>
    public SongLoader2() {
        client = new WebClient();
        client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(this.onDownloadFinish);
        client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.onDownloadProgress);
    }
	
	void Awake() {
		busy = false;
		if(instance != null) {
			Logger.LogError("second instance of SongLoader created. Oops");
		}
		
		instance = this;
	}
	
	/// <summary>
	/// Each listener added here is removed in OnDisable under the same message name and handler.
	/// </summary>
	void Start() { 
		Messenger<Song>.AddListener("SongChanged", OnSongChanged);
        Messenger<Song>.AddListener("SongChangedDiscreetly", OnSongChangedDiscreetly);
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger.AddListener("SongEnded", OnSongEnded);
		Messenger<Song>.AddListener("AboutToChangeSong", OnAboutToChangeSong);
        Messenger<HubManager.HubState>.AddListener("ChangingHubState", OnChangingHubState);

        launchButton.SetActive(true);
        decodeProgressSlider.gameObject.SetActive(false);
		
	}
	
	void OnDisable() {
		Messenger<Song>.RemoveListener("SongChanged", OnSongChanged);
        Messenger<Song>.RemoveListener("SongChangedDiscreetly", OnSongChangedDiscreetly);
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger.RemoveListener("SongEnded", OnSongEnded);
		Messenger<Song>.RemoveListener("AboutToChangeSong", OnAboutToChangeSong);
        Messenger<HubManager.HubState>.RemoveListener("ChangingHubState", OnChangingHubState);
    }

	void OnGameplayStart() {
		launchButton.SetActive(false);
	}

	void OnSongEnded() {
		launchButton.SetActive(true);
	}
	
	/// <summary>
	/// Shows the title as soon as a change is announced, before the full change coroutine runs.
	/// </summary>
	void OnAboutToChangeSong(Song theSong) { // for quick visual responses
		if(theSong != null) {
			DisplaySongText(theSong);
		}
	}

    void OnSongChangedDiscreetly(Song theSong) {
        DisplaySongText(theSong);
    }

    void OnSongChanged(Song theSong) {// for real song changed. this one is already quenched and triggered by changesong's coroutine
        StartCoroutine(OnSongChangedCO(theSong));
    }
    
    void DisplaySongText(Song theSong) {
        if(theSong != null) {
            bottomTextComposer.BroadcastMessage("SetText4", theSong.Name + " - " + theSong.artist.Name);
        }
    }
	
	/// <summary>
	/// The string-based StopCoroutine only stops coroutines started by name, which is why
	/// SongSelected is started by name below; clearing busy first means other code sees a load in
	/// progress until SongSelected finishes.
	/// </summary>
	public IEnumerator OnSongChangedCO(Song theSong) {
		songHoldingToLoadAfterPlayClicked = null;
        DisplaySongText(theSong);

        StopCoroutine("SongSelected");

        StopCoroutine("FastDecodeSong");
		busy = false;
		
        yield return StartCoroutine("SongSelected", theSong);
	}

    /// <summary>
    /// Polls once per frame until onDownloadFinish clears downloading, pushing the latest progress
    /// into the slider.
    /// </summary>
    IEnumerator waitForDownload(WebClient client) {
        while (downloading) {
            decodeProgressSlider.Value = downloadProgress;
            yield return null;
        }
    }

    /// <summary>
    /// Runs on success, error and cancellation alike, so clearing the flag here is what ends the
    /// wait loops.
    /// </summary>
    void onDownloadFinish(object sender, AsyncCompletedEventArgs e) {
        if (e.Error != null) {
            print("Download error: " + e.Error);
        }
        downloading = false;
    }

    void onDownloadProgress(object sender, DownloadProgressChangedEventArgs e) {
        // Converts the 0–100 percentage to a fraction, so 45 becomes 0.45.
        downloadProgress = (float)e.ProgressPercentage / 100f;
    }


    /// <summary>
    /// Blocks the calling thread, polling every 10 ms, until the completion handler clears
    /// downloading after the cancel request.
    /// </summary>
    public void cancelDownloading() {
        if (downloading) {
            print("cancelDownloading");
            client.CancelAsync();
            while (downloading) {
                Thread.Sleep(10);
            }
        }
    }

    // assumes url = song.selectedSong.Path (which is a soundcloud streamable URL)
	public void ReportSoundCloudSongStreamInitiated(string streamURL) {
        StartCoroutine(ReportSoundCloudSongStreamInitiatedCO(streamURL));

    }

    IEnumerator ReportSoundCloudSongStreamInitiatedCO(string path) {
        // Defers the report to the end of the current frame.
        yield return new WaitForEndOfFrame();

        // make anonymous id based on name and id
        string anonid = "s" + SteamUserFriends.instance.username + "a" + SteamUserFriends.instance.steamid.ToString() + "lt";// s for steam, a for anon, l for login, t for yesteam
        anonid = ASDatabase.GetImageHash(UTF8Encoding.UTF8.GetBytes(anonid));

        path = path.Replace("http://api.soundcloud.com", "sc:/");
        path = path.Replace("https://api.soundcloud.com", "sc:/");
        int indexOfClientID = path.LastIndexOf("?client_id");
        path = path.Substring(0, indexOfClientID);

        WWWForm wwwForm = new WWWForm();
        wwwForm.AddField("anonid", anonid, System.Text.Encoding.UTF8);
        wwwForm.AddField("streamURL", path, System.Text.Encoding.UTF8);

        WWW www = new WWW(AS2.Globals.BaseUrl + "/as/anonstreamcounter.php", wwwForm);
        yield return www;

        // A failed request is only logged and has no other effect.
        if (!string.IsNullOrEmpty(www.error)) {
            UnityEngine.Debug.Log("problem counting total soundcloud stream usage:" + www.error);
        }
    }

    /// <summary>
    /// Creates the folder first so GetFiles does not throw on a missing directory; each delete
    /// failure is swallowed so one locked file does not stop the rest, and subdirectories are left
    /// alone.
    /// </summary>
    public static void DeleteCachedWebSongFiles() {
        string folderPath = Path.Combine(AshBank.Instance.GetCacheFolder(), "songs");
        try {
            System.IO.Directory.CreateDirectory(folderPath);
        } catch(System.Exception ex) {
            Debug.Log("DeleteCachedWebSongFiles:" + ex.ToString());
        }

        DirectoryInfo zipFolder = new DirectoryInfo(folderPath);
        foreach (FileInfo file in zipFolder.GetFiles()) {
            try { file.Delete(); } catch { /* eat */ }
        }
    }

    IEnumerator SongSelected(Song theSong) {

        string youtubePrefix = "youtube:";
        // The match ignores case, and everything after the prefix is the video id, so
        // "youtube:abc123" gives "abc123".
        if (theSong.Path.ToLower().StartsWith(youtubePrefix)) {
            string passedYoutubeID = theSong.Path.Substring(youtubePrefix.Length);
            CoherentYoutubeHandler.currentSongIsYoutube = true;
            CoherentYoutubeHandler.youtubeVideoID = passedYoutubeID;
        }

        // Any active prelisten object is cleaned up, deactivated and renamed, so later lookups by
        // the active name cannot return it.
        GameObject youtubeGO = GameObject.Find("YoutubePrelistenScreenGO");
        if (youtubeGO != null) {
            youtubeGO.GetComponent<CoherentYoutubeHandler>().Cleanup();
            youtubeGO.SetActive(false);
            youtubeGO.name = "YoutubePrelistenScreenGO_Inactive";
        }

        // Finishes in the same frame it starts, so busy is set as soon as the caller's yield
        // resumes.
        busy = true;
        yield break;
    }

    /// <summary>
    /// Prescans the song and collects the frequency bin sums of every FFT frame.
    /// </summary>
    /// <param name="theSong"></param>
    /// <param name="numBins"></param>
    /// <returns>list of bins. each bin is a list of averages of frequencies within that bin.</returns>
    public List<List<float>> PrescanFrequencyBins(Song theSong, int numBins) {
        // returns list of bins. each bin is a list of averages of frequencies within that bin.


        Music.Instance.StartPrescan(theSong.getSpecialPath());

        // This array is refilled by each GetFFT512KISS call, so the loop reads one new frame per
        // iteration; a return value below 1 means no frame is left.
        float[] fft = MediaPlayer.Instance.fft;
        List<List<float>> result = new List<List<float>>();
        for (int i = 0; i < numBins; i++) result.Add(new List<float>());


        // Linear mode gives equal-width bins; with 8 bins the spacing is 64, so bin 0 sums indices
        // 1–63, bin 1 64–127, and the last 448–511.
        int spacing = 512 / numBins;
        while (true) {

            if (MediaPlayer.Instance.GetFFT512KISS() < 1) {
                break;
            }
            int boon = 1;
            int boffer = spacing;

            int newcstart = 1;

            // for log spacing
            int[] logSpaceValues = Music.GenerateFFTLogSpace(1, 512 - 1, numBins);

            for (int j = 0; j < numBins; j++) {

                // Log mode averages raw magnitudes over the bin width, while linear mode sums
                // square roots without averaging; Max(0, …) keeps negative values out of the
                // square root.
                if (Game.Instance.frequencyBinsLogSpaced) {
                    boon = newcstart; // redundant
                    boffer = logSpaceValues[j] + 1;
                }

                float sums = 0;

                for (int i = boon; i < boffer; i++) {
                    if (Game.Instance.frequencyBinsLogSpaced) {
                        sums += Mathf.Max(0, fft[i]);
                    } else {
                        sums += Mathf.Sqrt(Mathf.Max(0, fft[i]));
                    }
                }
                // The width check avoids dividing by zero or by a negative width when two log
                // bounds collide.
                if (Game.Instance.frequencyBinsLogSpaced && boffer > boon) {
                    sums /= (boffer - boon); // average the boins
                }

                // Every bin gets exactly one value per frame, so all inner lists end with the same
                // length, one entry per frame.
                result[j].Add(sums);

                // for log spacing
                newcstart = boffer;
                boon = boffer;
                // In log mode boffer is overwritten at the start of the next bin, so this
                // increment matters only in linear mode.
                boffer += spacing; // adding a constant offset each iter, which is less phat than logarithmic spacing...     but whatever.
            }

            
        }

        return result;
    }


	/// <summary>
	/// YouTube, built-in and ash-file songs first try the cached ash file; if that leaves ashSums
	/// null, the song is decoded synchronously, stored in AshBank, and written to disk only when
	/// useAshFiles is set.
	/// </summary>
	public float[] Prescan(Song theSong, bool useAshFiles = false)	{ // public wrapper for threaded decode method
		if(theSong.Path.ToLower().StartsWith("youtube:") || useAshFiles || theSong.isBuiltIn) {			
			AshBank.Instance.ReadAshFile(theSong);
			if(AshBank.Instance.ashSums != null) {
				return AshBank.Instance.ashSums;
			}
		}
		
        float[] result = FastDecodeSongSynchronous(theSong);

        AshBank.Instance.SetAshSums(result);
        if(useAshFiles) {
            AshBank.Instance.WriteAshFile(theSong);
        }
		
		
		return result;
	}

    /// <summary>
    /// Blocks the caller until the whole song has been stepped through, collecting one sum per FFT
    /// frame.
    /// </summary>
    private float[] FastDecodeSongSynchronous(Song theSong) {
        Music.Instance.StartPrescan(theSong.getSpecialPath());
        List<float> result = new List<float>();

        float[] fft = MediaPlayer.Instance.fft;

        while (true) {
            float val = FastDecodeStep(fft);
            // Step results are clamped to zero or more, so a negative value can only be the
            // end-of-audio sentinel.
            if (val < 0) break;

            result.Add(val);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Sums the square roots of indices 1 to 511 of the current frame; for example, if each of
    /// those bins held 4, the result would be 511 × 2 = 1022.
    /// </summary>
    private float FastDecodeStep(float[] fft) {
        if (MediaPlayer.Instance.GetFFT512KISS() < 1) {
            return -1;
        }
        float sums = 0;

        for (int i = 1; i < 512; i++) {
            sums += Mathf.Sqrt(Mathf.Max(0, fft[i]));
        }

        return Mathf.Max(0, sums);
    }


    /// <summary>
    /// A static copy of FastDecodeStep, because the static worker method cannot call the instance
    /// version.
    /// </summary>
    private static float FastDecodeStepAsync(float[] fft) {
        if (MediaPlayer.Instance.GetFFT512KISS() < 1) {
            return -1;
        }
        float sums = 0;

        for (int i = 1; i < 512; i++) {
            sums += Mathf.Sqrt(Mathf.Max(0, fft[i]));
        }

        return Mathf.Max(0, sums);
    }

    /// <summary>
    /// Runs on the worker thread and ignores arguments of any other type. The lock is held for the
    /// whole decode, so FastDecodeSong's copy under the same lock waits until the decode ends or is
    /// cancelled; returning from inside the lock still releases it.
    /// </summary>
    private static void DecodeSongSums(object sender, DoWorkEventArgs e) {

        if (e.Argument is SongLoader2.ThreadedDecodeParams) {

            // MUTEX LOCK
            lock (lockOnMe_DecodeSums) {

                string path = ((SongLoader2.ThreadedDecodeParams)e.Argument).path;

                Music.Instance.StartPrescan(path);
                threadAccessedDecodeSums = new List<float>();

                float[] fft = MediaPlayer.Instance.fft;

                float asSeen = 0;
                float effDur = ((SongLoader2.ThreadedDecodeParams)e.Argument).durationSeconds;
                // Duration times 44100 / 1024; for example, 180 seconds gives about 7752.
                float expectedLength = effDur * 44100 / 1024;
                while (!((BackgroundWorker)sender).CancellationPending) {
                    float val = FastDecodeStepAsync(fft);
                    if (val < 0) {
                        return;
                    } else {
                        threadAccessedDecodeSums.Add(val);
                        asSeen++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Raised after normal completion and after cancellation, so the busy flag is cleared either
    /// way.
    /// </summary>
    public static void DoneDecodingSongSums(object sender, RunWorkerCompletedEventArgs e) {
        threadIsBusyDecodeSumming = false;
    }

    /// <summary>
    /// Leaving the youtubeprescan hub state ends the live prescan loop through the abort flag.
    /// </summary>
    void OnChangingHubState(HubManager.HubState newState) {
        if(newState != HubManager.HubState.youtubeprescan) {
            shouldAbortVideoPrescan = true;
        }
    }

    /// <summary>
    /// Button callbacks, invoked by name through UIButton.methodToInvoke.
    /// </summary>
    public void AbortVideoPrescanButtonPressed() {
        shouldAbortVideoPrescan = true;
    }
    public void SpeedUpVideoPrescanButtonPressed() {
        shouldSpeedUpVideoPrescan = true;
    }

    IEnumerator AnalyzeYoutubeSong_GetYash(Song theSong) {
        

        // Both flags are reset so that a press left over from an earlier prescan cannot end this
        // one.
        bFastDecodingSongForNewASH = true;

		shouldAbortVideoPrescan = false;
        shouldSpeedUpVideoPrescan = false;

        float expectedDuration = theSong.DurationSeconds;

        // try local yash file
        float[] fetchedSums = null;
        float fetchedDuration = -1;
        bool successfullyLoadedYashFromSomewhere = false;
        // A local yash is used only if its duration is within 1.05 s of the song's metadata
        // duration; unlike the web check, this test also applies when the metadata duration is
        // zero or unknown.
        CoherentYoutubeHandler.Yash localYash = CoherentYoutubeHandler.ReadYashLocally(CoherentYoutubeHandler.youtubeVideoID);
        if(localYash.sums != null && Mathf.Abs(localYash.duration - expectedDuration) <= 1.05f) {
            fetchedSums = localYash.sums;
            fetchedDuration = localYash.duration;
            successfullyLoadedYashFromSomewhere = true;
        }

        if(!localYashFilesOnly) {
            string site = AS2.Globals.BaseUrl + "/shield/download_yash.php";
            WWWForm form = new WWWForm();
            form.AddField("id", CoherentYoutubeHandler.youtubeVideoID);
            WWW www = new WWW(site, form);
            yield return www;
            bool shouldUseYashFromWeb = true;
            if(string.IsNullOrEmpty(www.error)) {
                byte[] bytes = www.bytes;
                if(!string.IsNullOrEmpty(www.text)) {
                    Debug.Log("www2.text:" + www.text);
                }
                Debug.Log("fetched yash byte length:" + bytes.Length);
                // Responses of 500 bytes or fewer are treated as having no yash.
                if(bytes.Length > 500) {
                    MemoryStream ms = new MemoryStream(www.bytes);
                    BinaryReader br = new BinaryReader(ms);
                    // The layout is an int32 version (read but not checked), a float duration, an
                    // int32 count and then count floats, the same format UploadYashCO writes.
                    int version = br.ReadInt32(); // version
                    float length = br.ReadSingle();
                    int count = br.ReadInt32();
                    // The count is bounded by the bytes left after the 12-byte header, so a
                    // 1012-byte response allows at most 250 floats; a bad count rejects the web
                    // copy and reads nothing.
                    if(count < 0 || count > (bytes.Length - 12) / 4) {
                        shouldUseYashFromWeb = false;
                        count = 0;
                    }
                    float[] web_ash = new float[count];
                    Debug.Log("web yash sums count:" + count);
                    for(int i = 0; i < web_ash.Length; i++) {
                        web_ash[i] = br.ReadSingle();
                    }
                    br.Close();
                    ms.Close();


                    // duration safety check
                    Debug.Log("Youtube duration check. Yash: " + length + " metadata:" + expectedDuration);
                    // The check is skipped when the metadata duration is zero or negative.
                    if(expectedDuration > 0 && Mathf.Abs(length - expectedDuration) > 1.05f) {
                        shouldUseYashFromWeb = false;
                    }

                    if(shouldUseYashFromWeb) {
                        fetchedSums = web_ash;
                        fetchedDuration = length;
                        successfullyLoadedYashFromSomewhere = true;

                        // higher quality check
                        if(localYash.sums != null) {
                            float qualityDurationFloat = 0.55f;
                            if(Mathf.Abs(localYash.duration - length) < qualityDurationFloat) {
                                Debug.Log("Prefer Using local yash. Yash: " + localYash.duration + " metadata:" + expectedDuration);
                                fetchedDuration = localYash.duration;
                                fetchedSums = localYash.sums;
                            }
                        }
                    }
                }
            } else {
                Debug.LogError("Error downloading yash: " + www.error);
            }
            www.Dispose();
        }
        
        // The chosen copy is rewritten locally and installed as the ash sums, and all three
        // duration fields take its length; 212.4 s becomes 212400 ms.
        if(successfullyLoadedYashFromSomewhere) {
            CoherentYoutubeHandler.WriteYashLocally(fetchedSums, fetchedDuration);
            AshBank.Instance.SetAshSums(fetchedSums);
            theSong.DurationSeconds = fetchedDuration;
            theSong.specialDuration = fetchedDuration;
            theSong.durationMilliseconds = (uint)(fetchedDuration * 1000);

            // Any old previewer is retired as in SongSelected, and a fresh one is given the active
            // name so later lookups find it.
            var previouslyExistingYoutubePrelistenScreenGO = GameObject.Find("YoutubePrelistenScreenGO");
            if(previouslyExistingYoutubePrelistenScreenGO != null) {
                previouslyExistingYoutubePrelistenScreenGO.GetComponent<CoherentYoutubeHandler>().Cleanup();
                previouslyExistingYoutubePrelistenScreenGO.SetActive(false);
                previouslyExistingYoutubePrelistenScreenGO.name = "YoutubePrelistenScreenGO_Inactive";
            }

            GameObject recreated = (GameObject)Instantiate(Resources.Load("CoherentUI_YoutubePreviewer"));
            recreated.name = "YoutubePrelistenScreenGO";



            CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = false;
                
            CoherentYoutubeHandler cyh = recreated.GetComponent<CoherentYoutubeHandler>();
            CoherentAudioPlayerFilter capf = recreated.GetComponent<CoherentAudioPlayerFilter>();

        } else {


            // No yash was found, so the video is analysed live while a VR screen with a Back
            // button and progress is shown.
            Messenger.Broadcast("VideoPrescanStartedAS2", MessengerMode.DONT_REQUIRE_LISTENER); // AS2 hides world127s

            List<GameObject> toDestroy = new List<GameObject>();

            // Cleared again just before the loop; the Back button and the hub-state handler are
            // the two things that set it.
            shouldAbortVideoPrescan = false;
            CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = true;
            VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.videopreloading;

            GameObject back = (GameObject)Instantiate(Resources.Load("VRButton"));
            back.transform.localPosition = new Vector3(-1.01f, 2.15f, 1.95f);
            back.transform.localScale = new Vector3(.4f, .4f, .4f);
            back.layer = 10;
            var backButton = back.GetComponentInChildren<UIButton>();
            backButton.scriptWithMethodToInvoke = this;
            backButton.methodToInvoke = "AbortVideoPrescanButtonPressed";
            back.GetComponentInChildren<TextMesh>().text = "Back";
            // Everything added to toDestroy is destroyed once the loop ends, whether the prescan
            // was aborted or finished.
            toDestroy.Add(back);

            bool allowQuickProcess = false;
            GameObject fasterButtonGO = null;
            if(allowQuickProcess) {
                fasterButtonGO = (GameObject)Instantiate(Resources.Load("VRButton"));
                fasterButtonGO.transform.localPosition = new Vector3(0f, .35f, 2.05f);
                fasterButtonGO.transform.localScale = new Vector3(.4f, .4f, .4f);
            }

            if(fasterButtonGO != null) {
                fasterButtonGO.transform.localPosition = new Vector3(0, -55.6f, 2.2921f);
                fasterButtonGO.transform.localScale = new Vector3(24.6124f, 24.6124f, 24.6124f);
            }
            if(allowQuickProcess) {
                for(int i = 0; i < fasterButtonGO.transform.childCount; i++) {
                    GameObject child = fasterButtonGO.transform.GetChild(i).gameObject;
                    if(child.name == "HubCardFrame") {
                        child.transform.localScale = new Vector3(2.09f, .32f, 1f);
                    }
                }


                fasterButtonGO.layer = 10;
                var quickProcessButton = fasterButtonGO.GetComponentInChildren<UIButton>();
                quickProcessButton.scriptWithMethodToInvoke = this;
                quickProcessButton.methodToInvoke = "SpeedUpVideoPrescanButtonPressed";
                fasterButtonGO.GetComponentInChildren<TextMesh>().text = "Quick-process";
                toDestroy.Add(fasterButtonGO);
            }
            GameObject prescanSyncInfoText = (GameObject)Instantiate(Resources.Load("VideoPreloadExplanationText"));
            prescanSyncInfoText.GetComponent<TextMesh>().text = "Audio synchronization processing...";
            prescanSyncInfoText.transform.localPosition = new Vector3(0f, -65.2f, 1.98f);
            prescanSyncInfoText.transform.localScale = new Vector3(2.76f, 2.76f, 2.76f);
            toDestroy.Add(prescanSyncInfoText);

            GameObject prescanBuildingInfoText = (GameObject)Instantiate(Resources.Load("VideoPreloadExplanationText"));
            prescanBuildingInfoText.GetComponent<TextMesh>().text = "Building beatmap for this video.";
            prescanBuildingInfoText.transform.localPosition = new Vector3(prescanSyncInfoText.transform.localPosition.x, 2.01f, prescanSyncInfoText.transform.localPosition.z);
            prescanBuildingInfoText.transform.localPosition = new Vector3(0f, 75.07f, 1.98f);
            prescanBuildingInfoText.transform.localScale = new Vector3(2.76f, 2.76f, 2.76f);
            toDestroy.Add(prescanBuildingInfoText);

            GameObject prescanSongOnlyInfoText = (GameObject)Instantiate(Resources.Load("VideoPreloadExplanationText"));
            prescanSongOnlyInfoText.GetComponent<TextMesh>().text = "This is only needed once per video.";
            prescanSongOnlyInfoText.transform.localPosition = new Vector3(prescanSyncInfoText.transform.localPosition.x, 1.9f, prescanSyncInfoText.transform.localPosition.z);
            prescanSongOnlyInfoText.transform.localPosition = new Vector3(0f, 61.88f, 1.98f);
            prescanSongOnlyInfoText.transform.localScale = new Vector3(2.76f, 2.76f, 2.76f);
            toDestroy.Add(prescanSongOnlyInfoText);

            // bg
            GameObject bg = (GameObject)Instantiate(Resources.Load("YoutubePreviewBackground"));
            toDestroy.Add(bg);

            // progress bar
            ProgressBar.ProgressBarBehaviour progressBar = null;
            // The progress bar is created only for a known positive duration, which also keeps the
            // division in the loop from dividing by zero.
            if(theSong.DurationSeconds > 0) {
                GameObject pgbar = (GameObject)Instantiate(Resources.Load("ProgressBar_VR"));
                progressBar = pgbar.GetComponentInChildren<ProgressBar.ProgressBarBehaviour>();
                pgbar.GetComponent<RectTransform>().localScale = new Vector3(0.393f, .393f, 0.393f);
                pgbar.GetComponent<RectTransform>().localPosition = new Vector3(0, -78.23f, 0);
                toDestroy.Add(pgbar);
            }


            // vid
            GameObject CoherentPrescannerGO = (GameObject)Instantiate(Resources.Load("CoherentUI_YoutubePrescanner"));
            CoherentPrescannerGO.layer = 10;
            CoherentPrescannerGO.transform.localPosition = new Vector3(.75f, 1f, 2.11f);
            CoherentPrescannerGO.transform.localScale = new Vector3(1.5f, .84f, 1);

            CoherentYoutubeHandler cyh = CoherentPrescannerGO.GetComponent<CoherentYoutubeHandler>();
            CoherentAudioPlayerFilter capf = CoherentPrescannerGO.GetComponent<CoherentAudioPlayerFilter>();

            bool hasToldVideoToSpeedUp = false;
            // Runs once per frame until the analyzer clears its in-progress flag or an abort is
            // requested.
            while(CoherentYoutubeHandler.youtubeInitialAnalysisInProgress && !shouldAbortVideoPrescan) {
                if(allowQuickProcess) {
                    if(!hasToldVideoToSpeedUp && shouldSpeedUpVideoPrescan) {
                        fasterButtonGO.SetActive(false);
                        capf.ScanFaster();
                    }
                }

                if(progressBar != null) {
                    // Playback position as a percentage of duration, clamped; 60 s into a 240 s
                    // video shows 25.
                    progressBar.Value = 100.0f * Mathf.Clamp01((float)CoherentAudioPlayerFilter.youtubeSongPosPublic / theSong.DurationSeconds);
                }
                yield return null;
            }

            // On abort, the song's durations are left unchanged and nothing is uploaded.
            if(shouldAbortVideoPrescan) {
                didAbortLastSongLoad = true;

                CoherentYoutubeHandler.youtubeInitialAnalysisInProgress = false;
            } else {
                // On success, the analyzer's duration replaces the metadata; the upload is
                // awaited, then one more second passes before teardown.
                theSong.DurationSeconds = CoherentYoutubeHandler.lastCalculatedDuration;
                theSong.specialDuration = CoherentYoutubeHandler.lastCalculatedDuration;
                theSong.durationMilliseconds = (uint)(CoherentYoutubeHandler.lastCalculatedDuration * 1000);
                if(CoherentAudioPlayerFilter.audioStreamCreatedAllGood) {
                    yield return StartCoroutine(UploadYashCO(CoherentYoutubeHandler.lastCalculatedSums, CoherentYoutubeHandler.lastCalculatedDuration, CoherentYoutubeHandler.youtubeVideoID));
                } else {
                    Debug.LogError("not uploading yash, bad audiostream creation detected.");
                }

                yield return new WaitForSeconds(1.0f);

            }

            // Teardown runs on both paths; the prescanner object is deactivated rather than
            // destroyed, and the hub goes back to the modes/skins state.
            cyh.Cleanup();

            foreach(GameObject go in toDestroy) {
                Destroy(go);
            }

            CoherentPrescannerGO.SetActive(false);

            VR_ControllerUI.currentState = VR_ControllerUI.ShieldHubState.modesskins;

        }// end of else >> if none of the online fetch yashes attempts suceeded
    }

    /// <summary>
    /// Skips the upload when only local yash files are allowed; the live prescan calls UploadYashCO
    /// directly, so this check covers only callers of this method.
    /// </summary>
    public void UploadYash(float[] sums, float songDuration, string youtubeVideoID) {
        if(!localYashFilesOnly) { // watch for null ref exceptions including "coroutine not started from monobehavior" 
            StartCoroutine(UploadYashCO(sums, songDuration, youtubeVideoID));
        }
    }

    IEnumerator UploadYashCO(float[] sums, float songDuration, string youtubeVideoID) {

        // 4 bytes length, floats as data
        byte[] buffer = new byte[sums.Length * 4 + 12];
        MemoryStream tweetStream = new MemoryStream(buffer);
        BinaryWriter tweetWriter = new BinaryWriter(tweetStream);

        // Version 1, then duration and count, matching the layout the download code reads back.
        tweetWriter.Write(1); // write version
        tweetWriter.Write(songDuration);
        tweetWriter.Write(sums.Length);
        for(int i = 0; i < sums.Length; i++) {
            tweetWriter.Write(sums[i]);
        }
        tweetWriter.Close();
        tweetStream.Close();

        string latestSteamToken = SteamUserFriends.instance.GetLatestSteamSessionTickett();
        string yashURL = AS2.Globals.BaseUrl + "/shield/upload_yashW.php";
        WWWForm tweetForm = new WWWForm();
        tweetForm.AddField("id", youtubeVideoID);
        tweetForm.AddBinaryData("yash", buffer);

        tweetForm.AddField("username", SteamUserFriends.instance.username, System.Text.Encoding.UTF8);
        tweetForm.AddField("steamid", SteamUserFriends.instance.steamid.ToString(), System.Text.Encoding.UTF8);
        tweetForm.AddField("session", SteamUserFriends.instance.sessionToken, System.Text.Encoding.UTF8);
        // An empty string is sent when no ticket is available.
        tweetForm.AddField("steamticket", (!string.IsNullOrEmpty(latestSteamToken)) ? latestSteamToken : string.Empty, System.Text.Encoding.UTF8);
        WWW www = new WWW(yashURL, tweetForm);
        yield return www;
        if(string.IsNullOrEmpty(www.error)) {
            Debug.Log("uploaded yash:" + www.text);
        } else {
            Debug.LogError("Error uploading yash: " + www.error);
        }
        www.Dispose();
    }

    /// <summary>
    /// Runs the decode on the BackgroundWorker while this coroutine polls each frame, then installs
    /// the result in AshBank; the lock object is created here on first use.
    /// </summary>
    IEnumerator FastDecodeSong(Song theSong) {

        bFastDecodingSongForNewASH = true;

        if(fastDecoder == null) {
            fastDecoder = new BackgroundWorker();
            fastDecoder.WorkerReportsProgress = false;
            fastDecoder.WorkerSupportsCancellation = true;
            fastDecoder.DoWork += new DoWorkEventHandler(DecodeSongSums);
            fastDecoder.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DoneDecodingSongSums);
        }

        if(lockOnMe_DecodeSums == null)
            lockOnMe_DecodeSums = new object();

        // MUTEX LOCK
        bool threwError = false;
        // Waits for an earlier decode to finish, logging the overlap only once.
        while(threadIsBusyDecodeSumming) {
            if(!threwError) {
                threwError = true;
                UnityEngine.Debug.LogError("Error. tried to decode song while thread was already busy");
            }
            yield return new WaitForEndOfFrame();
        }

        threadIsBusyDecodeSumming = true;

        float decodeWaitStartTime = Time.realtimeSinceStartup;
        bool abortedDecode = false;

        string path = theSong.getSpecialPath();
        fastDecoder.RunWorkerAsync(new ThreadedDecodeParams(path, theSong.DurationSeconds));
        // Gives the worker 20 seconds of real time; after that it asks for cancellation, clears
        // the busy flag itself and falls back to an empty result.
        while(threadIsBusyDecodeSumming) {
            if(Time.realtimeSinceStartup - decodeWaitStartTime > 20) {
                abortedDecode = true;
                fastDecoder.CancelAsync();
                threadIsBusyDecodeSumming = false;
                break;
            }
            yield return null;
        }
        float[] result = null;
        if(abortedDecode) {
            UnityEngine.Debug.LogError("Aborted fast decode in separate thread");
            result = new float[0];
        } else {
            // Taking the lock waits for the worker to leave its decode, so the copy sees a
            // complete list.
            lock(lockOnMe_DecodeSums) {
                result = threadAccessedDecodeSums.ToArray();
            }
        }

        bFastDecodingSongForNewASH = false;

        float debugPrintResult = 0;
        for(int i = 0; i < result.Length; i++) {
            debugPrintResult += result[i];
        }
        AshBank.Instance.SetAshSums(result);
    }
}
