/*
 * Drives an embedded browser view that plays a YouTube video as a song's audio source, passing
 * game events to the page script and handling its callbacks. The page calls OnIframeReady, then
 * OnPlayerReady, then CurrentVideoState on each change. C# answers with LoadVideo,
 * SetPlaybackRate, BeginVideoPlayback, PauseVideoPlayback, SeekTo, ResumeVideoPlayback and
 * StopVideoPlayback events. Pause and resume broadcasts pause the video or seek it to the audio
 * filter's position, and play-report frame numbers keep resume from sending duplicate commands.
 * When the video ends past five seconds, the sums from the sibling CoherentAudioPlayerFilter are
 * cached on disk and may be uploaded, and Cleanup sets didCleanup so later page callbacks are
 * ignored.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using Coherent.UI;
using Coherent.UI.Binding;
using UnityStandardAssets.CinematicEffects;


public class CoherentYoutubeHandler : MonoBehaviour
{
    /// <summary>
    /// Lock-free copy of the last player state reported by the page, beside the locked
    /// youtubeVideoState; -1 means nothing has been reported yet, and Start resets both copies to
    /// -1.
    /// </summary>
    public static int noNeedToLock_YoutubeVideoState = -1;
    public static int youtubeVideoState = -1;
    /// <summary>
    /// Guards youtubeVideoState for readers on other threads; CurrentVideoState writes it under
    /// this lock.
    /// </summary>
    public static object youtubeVideoState_locker = new object();

    // Page state codes (YouTube player API): 1 is playing, when the audio stream carries the video's frames.
    public enum YoutubeVideoState
    {
        GOT_ONE_FRAME = 1
    }

    /// <summary>
    /// Read when the iframe is ready and when the cache file is written, so it must hold the
    /// current video before the view loads.
    /// </summary>
    public static string youtubeVideoID = "UUXBCdt5IPg";
    public static bool currentSongIsYoutube = true;
    /// <summary>
    /// While true the view takes no input, and the next ended playback always writes the local
    /// cache and sets the sums in AshBank instead of weighing an upload; it is cleared after that
    /// write and by Cleanup.
    /// </summary>
    public static bool youtubeInitialAnalysisInProgress = false;

    public static float[] lastCalculatedSums = null;
    public static float lastCalculatedDuration = 0f;

    /// <summary>
    /// Pairs a sums array with the video duration it was measured for; ReadYashLocally returns a
    /// null array and zero duration when no file could be read.
    /// </summary>
    public struct Yash
    {
     public float[] sums;
     public float duration;
     public Yash(float[] s, float d)
     {
      sums = s;
      duration = d;
     }
    }

    /// <summary>
    /// Replaces the shader of this object's material once the page reports the iframe ready.
    /// </summary>
    public Shader playingSurfaceShader;

    private CoherentUIView m_View;
    private bool readyToPlayVideo = false;
    private bool shouldAutoPlayVideo = false;
    /// <summary>
    /// Counts pauses sent from C#; any nonzero count stops this run's sums from being saved or
    /// uploaded as a replacement.
    /// </summary>
    private int timesPausedFromCSharp = 0;
    /// <summary>
    /// Frame of the first playing report; a resume on that frame sends nothing.
    /// </summary>
    private int firstVideoPlayMessageSentFrame = -1;
    /// <summary>
    /// Frame of the latest playing report; a resume on that same frame seeks but sends no second
    /// resume command.
    /// </summary>
    private int lastVideoPlayMessageSentFrame = -1;
    bool hasStartedPlayingVideo = false;
    /// <summary>
    /// Set by Cleanup; from then on the ready callbacks from the page do nothing.
    /// </summary>
    bool didCleanup = false;

    void Start()
    {
        // Cache a CoherentUIView because we use method calls on it now,
        //  not reference to scripts
        m_View = GetComponent<CoherentUIView>();

        if (youtubeInitialAnalysisInProgress)
        {
            m_View.ReceivesInput = false;
            m_View.ClickToFocus = false;
        }

        // Resets the shared state so a value left by an earlier scene is not read as this video's
        // state.
        noNeedToLock_YoutubeVideoState = -1;
        lock (youtubeVideoState_locker)
        {
            youtubeVideoState = -1;
        }
    }

    /// <summary>
    /// Every listener added here is removed in OnDisable, so a disabled handler receives no
    /// broadcasts.
    /// </summary>
    void OnEnable()
    {
        Messenger.AddListener("BeginYoutubeSongPlayback", OnBeginYoutubeSongPlayback);
        Messenger.AddListener("PausingGame", OnPausingGame);
        Messenger.AddListener("ResumingGame", OnResumingGame);
        Messenger<int>.AddListener("PendingSceneChangeAlert", OnPendingSceneChangeAlert);
        Messenger.AddListener("ShuttingDown", OnShuttingDown);
        Messenger.AddListener("AboutToLoadGameplayScene", OnAboutToLoadGameplayScene);
        Messenger.AddListener("EndCleanup", OnEndCleanup);
    }

    void OnDisable()
    {
        Messenger.RemoveListener("BeginYoutubeSongPlayback", OnBeginYoutubeSongPlayback);
        Messenger.RemoveListener("PausingGame", OnPausingGame);
        Messenger.RemoveListener("ResumingGame", OnResumingGame);
        Messenger<int>.RemoveListener("PendingSceneChangeAlert", OnPendingSceneChangeAlert);
        Messenger.RemoveListener("ShuttingDown", OnShuttingDown);
        Messenger.RemoveListener("AboutToLoadGameplayScene", OnAboutToLoadGameplayScene);
        Messenger.RemoveListener("EndCleanup", OnEndCleanup);
    }

    [CoherentMethod("OnIframeReady")]
    private void OnIframeReady()
    {
        if (!didCleanup)
        {
            Debug.Log("javascript reported the youtube iframe is ready");

            // Since youtube iframe is ready, tell the client side javascript
            //  what the youtube videoID will be (from c# global variables)
            // Then, in the client side javascript, we have the video ID and
            //   can pass it into the javascript 'api'
            Debug.Log("Loading youtube videoID:" + youtubeVideoID);
            // The page is expected to load the player and then call OnPlayerReady.
            m_View.View.TriggerEvent("LoadVideo", youtubeVideoID);

            // Set the gamesurface to show staticity instead of Video Black
            gameObject.GetComponent<MeshRenderer>().material.shader = playingSurfaceShader;

            // Now we can await the javascript response that the API is ready
        }
    }

    public void AutoplayVideo(bool autoPlay)
    {
        Debug.LogError("AutoplayVideo called");
        shouldAutoPlayVideo = false;
    }

    /// <summary>
    /// Starts playback at once only when SongSync.Playhead.songPos is exactly 0; otherwise playback
    /// waits for BeginYoutubeSongPlayback or a resume.
    /// </summary>
    [CoherentMethod("OnPlayerReady")]
    private void OnPlayerReady()
    {
        if (!didCleanup)
        {
            Debug.Log("javascript reported the video is ready");
            readyToPlayVideo = true;

            // Always reset playbackRate to 1x, because timing
            m_View.View.TriggerEvent("SetPlaybackRate", 1);

            // Always play the video on load for decoding in background the first time around
            if (SongSync.Playhead.songPos == 0)
            {
                Debug.Log("Beginning video playback for decoding");
                m_View.View.TriggerEvent("BeginVideoPlayback");
            }
        }
    }

    void OnBeginYoutubeSongPlayback()
    {
        // A missing preference reads as 0, so by default playback is not started here.
        if (PlayerPrefs.GetInt("AutoPlay Youtube") > 0)
        {
            m_View.View.TriggerEvent("BeginVideoPlayback");
        }
        Debug.Log("tried to auto-start video");
    }

    void OnPausingGame()
    {
        if (hasStartedPlayingVideo)
        {
            Debug.Log("pausing video playback from C#");
            // Counting the pause here is what later disqualifies this run's sums as a replacement.
            timesPausedFromCSharp++;
            m_View.View.TriggerEvent("PauseVideoPlayback");
        }
    }

    void OnResumingGame()
    {
        // No resume is sent before the video has ever played, or on the frame of the first playing
        // report.
        if (hasStartedPlayingVideo && Time.frameCount != firstVideoPlayMessageSentFrame)
        {
            Debug.Log("resuming video playback from C#");
            // seeking in youtube actually shows video, so it must be exactly synced
            m_View.View.TriggerEvent("SeekTo", CoherentAudioPlayerFilter.youtubeSongPosInternal);
            // A playing report already arrived this frame, so only the seek is sent to realign the
            // video.
            if (Time.frameCount != lastVideoPlayMessageSentFrame)
            {
                m_View.View.TriggerEvent("ResumeVideoPlayback");
            }

        }
    }

    /// <summary>
    /// State codes follow the YouTube player API: 1 playing, 2 paused, 0 ended; any other code only
    /// updates the stored state.
    /// </summary>
    [CoherentMethod("CurrentVideoState")]
    private void CurrentVideoState(int vs)
    {
        noNeedToLock_YoutubeVideoState = vs;
        lock (youtubeVideoState_locker)
        {
            youtubeVideoState = vs;
        }
        if (vs == 1) // i.e. YouTubePlayer.getPlayerState() == YT.PlayerState.PLAYING
        {
            hasStartedPlayingVideo = true;
            // Runs on every playing report, not only the first, so the audio filter is told each
            // time playback starts again.
            gameObject.GetComponent<CoherentAudioPlayerFilter>().OnVideoStarted();
        }
        if (vs == 1)
        {
            if (firstVideoPlayMessageSentFrame < 0)
                firstVideoPlayMessageSentFrame = Time.frameCount;

            lastVideoPlayMessageSentFrame = Time.frameCount;
            Messenger.Broadcast("VideoPlay", MessengerMode.DONT_REQUIRE_LISTENER);
        }
        if (vs == 2)
        {
            Messenger.Broadcast("VideoPaused", MessengerMode.DONT_REQUIRE_LISTENER);
        }

        // once the state is 0 past 5 seconds of song position, check if yash is replaceable
        //  and trigger replacement appropriately for youtube videos
        if ((youtubeVideoState == 0 && CoherentAudioPlayerFilter.youtubeSongPosPublic > 5))
        {
            // The song's stored duration, compared below with the duration the filter measured
            // during this playback.
            float duration = Music.Instance.GetCurrentSong().DurationSeconds;
            CoherentAudioPlayerFilter caps = gameObject.GetComponent<CoherentAudioPlayerFilter>();
            lastCalculatedSums = caps.GetSongSums();
            lastCalculatedDuration = caps.GetSongDuration();

            // if initial Youtube analysis in progress, ALWAYS save the yash locally
            //  and be done
            if (youtubeInitialAnalysisInProgress)
            {
                // The initial analysis writes the cache unconditionally, with no check on pauses,
                // underfills or duration.
                WriteYashLocally(lastCalculatedSums, lastCalculatedDuration);
                AshBank.Instance.SetAshSums(lastCalculatedSums);
                youtubeInitialAnalysisInProgress = false;
            }
            else
            {
                // if we are not in the initial analysis, decide whether or not
                //  to upload a corrected initial yashes
                int num0Overfills = 0;
                int numArbitraryOverfills = 0;

                // The same lock the audio filter uses, so the counters are read consistently with
                // its updates.
                lock (CoherentAudioPlayerFilter.locker)
                {
                    num0Overfills = caps.num0Underfills;
                    numArbitraryOverfills = caps.numAritraryOverfills;
                }

                // Any single underfill, overfill, C# pause or stream pause blocks both the save
                // and the upload. Example: stored 180.0 s, measured 180.2 s gives 0.2, above 0.1,
                // so the file is rewritten but not uploaded; measured 180.3 s gives 0.3 and does
                // both.
                if (CoherentAudioPlayerFilter.audioStreamCreatedAllGood && (num0Overfills + numArbitraryOverfills + timesPausedFromCSharp + caps.numTimesAudioStreamPaused) < 1)
                {
                    // No matter what, if this time we have a better yash than the local one
                    //  save it locally
                    if (Mathf.Abs(duration - lastCalculatedDuration) > 0.1f) // must be significantly better than what we have locally
                        WriteYashLocally(lastCalculatedSums, lastCalculatedDuration);

                    // Then, if this time we are significantly better than what the user upload was
                    //  *and* "All good", send the replacement to the server
                    if (Mathf.Abs(duration - lastCalculatedDuration) > 0.25f) // must be significantly better than what we have
                    {
                        Debug.Log("uploading replacement yash for this song");
                        // Sent with the video ID currently held in the static field.
                        SongLoader.instance.UploadYash(lastCalculatedSums, lastCalculatedDuration, youtubeVideoID);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes the cache file for the static youtubeVideoID, replacing any existing file: int
    /// version 1, float duration, int count, then count floats. Exceptions from opening or writing
    /// reach the caller.
    /// </summary>
    public static void WriteYashLocally(float[] sums, float duration)
    {
        Directory.CreateDirectory(Application.dataPath + "/cache/yash");
        FileStream outfile = System.IO.File.Open(Application.dataPath + "/cache/yash/youtube_" + youtubeVideoID + ".yash", FileMode.Create, FileAccess.Write);
        if (outfile != null)
        {
            System.IO.BinaryWriter yashWriter = new System.IO.BinaryWriter(outfile);
            // ReadYashLocally reads this exact layout, so both must change together.
            yashWriter.Write(1); // version #1
            yashWriter.Write((float)duration); // length of the video for future comparison
            yashWriter.Write((int)(sums.Length));
            for (int i = 0; i < sums.Length; i++)
            {
                yashWriter.Write((float)sums[i]);
            }
            yashWriter.Close();
            outfile.Close();
        }
    }

    /// <summary>
    /// Reads the file for the given ID in the layout WriteYashLocally writes. Any exception, such
    /// as a missing or truncated file, is caught and logged, and the result then has null sums and
    /// zero duration, so callers must check sums for null.
    /// </summary>
    public static Yash ReadYashLocally(string vid)
    {
        string fileDir = Application.dataPath + "/cache/yash/youtube_" + vid + ".yash";

        System.IO.FileStream inFile = null;
        try
        {
            inFile = System.IO.File.Open(fileDir, System.IO.FileMode.Open, System.IO.FileAccess.Read);

            if (inFile != null)
            {
                System.IO.BinaryReader yashReader = new System.IO.BinaryReader(inFile);
                // The version is read only to advance the stream; its value is not checked.
                yashReader.ReadInt32(); // version number; future implementing backwards-compatibility changes
                float low_duration = yashReader.ReadSingle(); // duration of video when last calculated
                int length = yashReader.ReadInt32();
                float[] low_sums = new float[length];
                for (int i = 0; i < length; i++)
                {
                    low_sums[i] = yashReader.ReadSingle();
                }
                yashReader.Close();
                inFile.Dispose();

                return new Yash(low_sums, low_duration);
            }
        }
        catch (Exception)
        {
            if (inFile != null)
                inFile.Dispose();
            Debug.Log("Failed finding local yash for:" + vid + " (this is OK)");
        }

        return new Yash(null, 0);
    }

    public void OnEndCleanup()
    {
        Cleanup();
    }

    public void OnPendingSceneChangeAlert(int nextSceneID)
    {
        Cleanup();
    }

    public void OnShuttingDown()
    {
        Cleanup();
    }

    public void OnAboutToLoadGameplayScene()
    {
        Cleanup();
    }

    /// <summary>
    /// Several broadcasts lead here, so it may run more than once; each call stops playback if the
    /// view exists and closes the filter's audio stream. Clearing the analysis flag stops a later
    /// handler from treating its own playback as the initial analysis.
    /// </summary>
    public void Cleanup()
    {
        youtubeInitialAnalysisInProgress = false;
        // The view may not exist yet if cleanup comes before it has been created.
        if (m_View != null && m_View.View != null)
            m_View.View.TriggerEvent("StopVideoPlayback");

        gameObject.GetComponent<CoherentAudioPlayerFilter>().OnAudioStreamClose(0);

        didCleanup = true;
    }
}
