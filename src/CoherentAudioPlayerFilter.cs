/*
 * Plays audio from a Coherent UI view through a Unity AudioSource, pulling 16-bit PCM from the
 * view in OnAudioFilterRead and deriving a song position and a 512-bin spectrum from it. The audio
 * thread counts streamed bytes under locker, writes spectra into fft_lockable and adds per-block
 * sums; Update on the main thread reads the count, turns it into seconds, copies the spectrum into
 * the public fft array and advances youtubeSongPosInternal smoothly between new data. Start sets
 * the page and hooks InitBrowser, which subscribes the stream callbacks. OnAudioStreamCreated
 * supplies m_Frequency before Update's time conversion can use it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using Coherent.UI;

[RequireComponent (typeof (CoherentUIView))]
[RequireComponent (typeof (AudioSource))]
public class CoherentAudioPlayerFilter : MonoBehaviour {
	
	public int BufferSize = 8192;
	
	private View m_View;
	private UnityViewListener m_ViewListener;

	AudioSource audio;

	/// <summary>
	/// Both buffers are pinned so their addresses can be passed to GetAudioData and the native FFT;
	/// OnDestroy frees the handles.
	/// </summary>
	byte[] audioBuffer = null;
	GCHandle audioBufferHandle;

	float[] in_out_fftBuffer = null;
	GCHandle in_out_fftBufferHandle;

	private int m_StreamId;
	private int m_BitDepth;
	private int m_Frequency;
	private int m_Channels;

	[Range(0.0f, 2.0f)]
	public float gain = 1.0f;

	private volatile bool runAudioFilter = false;
	private static volatile bool isPlaying = false;

	/// <summary>
	/// Created lazily by the audio thread on its first read; until then Update and GetSongDuration
	/// skip the byte count.
	/// </summary>
	public static object locker = null;

	/// <summary>
	/// Holds bytes from GetAudioData, added only while the video state is GOT_ONE_FRAME; readers
	/// divide by 4 for 16-bit stereo frames.
	/// </summary>
	static ulong totalRelevantSamplesStreamed = 0;
	int samplesPerSecond;
	float firstSamepleTime = -1f;
	private static List<float> sums = null;
	private static readonly object sumsLocker = new object();

	public int num0Underfills = 0;
	public int numAritraryOverfills = 0;
	/// <summary>
	/// Cool fact: the value of this variable will be ahead of the actual song position - sometimes.
	/// It gets modified immediately after a timer check, so...
	/// </summary>
    public static double youtubeSongPosInternal = -10.0;

	/// <summary>
	/// The internal position shifted back by a fixed offset and never allowed to decrease.
	/// </summary>
	public static double youtubeSongPosPublic = -10.0;

	float ticker;
	/// <summary>
	/// Byte count seen last frame, used to detect that new audio arrived.
	/// </summary>
	ulong prev_SamplesPassed = 0;
	double currentProgressFudge = 0D;
	bool isRunningFast = false;

	/// <summary>
	/// When set, each callback pulls two buffers and writes nothing to the output.
	/// </summary>
	private volatile bool scanDoubleSpeed = false;

	private const string lib = "ASMedia";

	/// <summary>
	/// Takes 2048 floats and writes the result back into the same buffer, of which the first 512
	/// values are read afterwards.
	/// </summary>
	[DllImport (lib)]
	private static extern int cppKISS_2048in_to_512out(IntPtr samples_become_fft);

	static object fftLocker = new object();
    /// <summary>
    /// The audio thread writes fft_lockable under fftLocker and Update copies it into fft, so
    /// readers of fft never see a half-written spectrum.
    /// </summary>
    static float[] fft_lockable = new float[512];
    public static float[] fft = new float[512];


    void Start()
	{
		audio = GetComponent<AudioSource> ();
		GetComponent<CoherentUIView>();
		GetComponent<CoherentUIView> ().Page = "https://player-files.example/player/ingame_player.html?time=" + DateTime.UtcNow.ToString ("yyyy-MM-dd-hh");
		GetComponent<CoherentUIView> ().OnViewCreated += InitBrowser;
		GetComponent<CoherentUIView>().OnViewDestroyed += HandleViewDestroyed;

		// These statics outlive this component, so a new instance resets them.
		youtubeSongPosInternal = 0f;
		youtubeSongPosPublic = 0f;
		lock (sumsLocker)
		{
			sums = null;
		}
		totalRelevantSamplesStreamed = 0;
	}
	
	void InitBrowser(View view) 
	{
		m_View = view;
		m_ViewListener = GetComponent<CoherentUIView>().Listener;
		m_ViewListener.AudioStreamCreated += OnAudioStreamCreated;
		m_ViewListener.AudioStreamPlay += OnAudioStreamPlay;
		m_ViewListener.AudioStreamPause += OnAudioStreamPause;
		m_ViewListener.AudioStreamClose += OnAudioStreamClose;
	}

	void HandleViewDestroyed()
	{
		audio.Stop();
	}

	public void OnVideoStarted()
	{
	}

	public static bool audioStreamCreatedAllGood = true;
    /// <summary>
    /// How many times the audio stream has been paused
    /// </summary>
    public int  numTimesAudioStreamPaused = 0;


	void Update(){

		ulong res = 0;

		if (locker != null)
		{
			lock (locker){
				res = totalRelevantSamplesStreamed;
			}
		}

		//**********************Core of new song position logic

		bool gotAnotherTimerCheck = false;


		//Using playrate method or timer method?
		//Timer method permits pausing with pause menu, but can have lagspikes streaming audio
		var useTimerMethod = true;

		double progressTMethod = 0;


		// Example: 1,764,000 bytes at 44100 Hz gives 1,764,000 / 4 / 44100 = 10 seconds.
		if (res != prev_SamplesPassed)
        {
            // 4 = 2 bytes per sample, 2x channels, interlaced samples

            progressTMethod = (double) res / 4 / m_Frequency;

            gotAnotherTimerCheck = true; //important check for blending decimals


            
            if (useTimerMethod)
            {
                // Compares the measured position with this frame's prediction; the sign sets the
                // drift direction, and an error above 0.1 s snaps straight to the measurement.
                double myDeltaTime_ASMusicSyncValue = youtubeSongPosInternal + Time.deltaTime;
                double errorStuffCalc = progressTMethod - myDeltaTime_ASMusicSyncValue;
                if (progressTMethod - myDeltaTime_ASMusicSyncValue > 0)
                    isRunningFast = false;
                else
                    isRunningFast = true;

                if (Math.Abs(errorStuffCalc) > 0.1f)
                {
                    Debug.LogWarning("running timer error too large. forcing full correction." +
                                     Time.realtimeSinceStartup.ToString());
                    youtubeSongPosInternal = progressTMethod;
                }

            }
            else
                youtubeSongPosInternal = progressTMethod;


            prev_SamplesPassed = res;

            currentProgressFudge = 0.0;

            lock (fftLocker)
            {
                for (int i = 0; i < 512; i++)
                {
                    fft[i] = fft_lockable[i];

                }
            }
        }

        if (useTimerMethod)
        {
            // Before any counted bytes the position is held at 0.
            if (res < 1)
            {
                youtubeSongPosInternal = 0.0;
            }
            else
            {
				// Unscaled time is used while the game is not running so the position keeps pace
				// with audio that is still playing.
				double dt = UnityEngine.Time.deltaTime;
				if (Game.Instance.gameIsRunning == false)
					dt = UnityEngine.Time.unscaledDeltaTime;


                // Advancing at 0.99 or 1.01 of real time pulls the position toward the
                // measurement, e.g. one second of frames moves it 0.99 s while ahead.
                youtubeSongPosInternal += (dt * (isRunningFast ? 0.99 : 1.01));
            }
        }

        else
        {
            if (!gotAnotherTimerCheck) //doing time fudge method, if not in timer method
            {
                if (res < 1)
                {
                    youtubeSongPosInternal = 0;
                    currentProgressFudge = 0;
                }
                else
                {
                    if (isPlaying && currentProgressFudge < (double)0.5 && res > (ulong)0 && (UnityEngine.Time.timeScale > 0.5f))
                    {
						double dt = UnityEngine.Time.unscaledDeltaTime * 0.95;
                        currentProgressFudge += dt;
                        youtubeSongPosInternal += dt;
                    }
                }
            }
        }

        double prevPos = youtubeSongPosPublic;
        youtubeSongPosPublic =
            (float) (youtubeSongPosInternal + (CharacterManager.Instance.useTraffic ? -0.1 : -0.5));

        // Keeps the public position from moving backwards after a snap correction.
        youtubeSongPosPublic = Math.Max(youtubeSongPosPublic, prevPos);
	}

	public void ScanFaster()
	{
		scanDoubleSpeed = true;
	}

	// if Unity builds had a browser that could grab PCM output, it would be this simple:
	// youtubeAudioSource.GetSpectrumData(fft,0,FFTWindow.Rectangular);
	// but instead I have to work with a CEF, so:
	
	void OnAudioFilterRead (Single[] data, Int32 channels)
	{
		// if youtube CEF isn't actually playing, just do nothing. this is different from 'isPlaying'
		if (!runAudioFilter)
			return;

		// Each output float is one 16-bit sample, so 4096 floats need 8192 bytes; the pinned
		// buffer is replaced whenever that size changes.
		int datalenbytes = data.Length*2;
		if (audioBuffer == null || audioBuffer.Length != datalenbytes)
		{
			if (audioBufferHandle.IsAllocated)
				audioBufferHandle.Free ();
			audioBuffer = new byte[datalenbytes];
			audioBufferHandle = GCHandle.Alloc (audioBuffer, GCHandleType.Pinned);
		}

		float[] samples = null;

		// We must return exactly the amount of samples that Unity is asking for
		for (int i = 0; i < (scanDoubleSpeed ? 2 : 1); i++) {
			int frameIndex = 300; //not important
			int len = m_View.GetAudioData (m_StreamId, audioBufferHandle.AddrOfPinnedObject (), datalenbytes, frameIndex);
			int state = -1;

			if (locker == null)
				locker = new object ();

			lock (locker)
			{
				if (len != datalenbytes)
				{
					if (len <= 0)
					{
						num0Underfills++;
					}
					else
					{
						numAritraryOverfills++;
					}
				}

				lock (CoherentYoutubeHandler.youtubeVideoState_locker){
					state = CoherentYoutubeHandler.youtubeVideoState;
				}

				if (state == (int) CoherentYoutubeHandler.YoutubeVideoState.GOT_ONE_FRAME) {
					totalRelevantSamplesStreamed += (ulong) len;
				}
			}

			// With no data the output buffer is returned unchanged.
			if (len <= 0)
				return;

			// A short read has its tail zeroed so bytes from an earlier call are not played.
			if (len < datalenbytes)
				Array.Clear (audioBuffer, len, datalenbytes - len);
			samples = PCMBytesToFloats (audioBuffer);

			if (in_out_fftBuffer == null)
			{
				in_out_fftBuffer = new float[2048];
				in_out_fftBufferHandle = GCHandle.Alloc (in_out_fftBuffer, GCHandleType.Pinned);
			}


			if (state == (int)CoherentYoutubeHandler.YoutubeVideoState.GOT_ONE_FRAME)
			{
				int bufferPos = 0;
				// Interleaved channel samples feed the FFT as they come; every 2048 values run one
				// transform and the position restarts each call, so 4096 samples give two spectra
				// and 3000 give one, with 952 dropped.
				for (int j = 0; j < samples.Length; j++)
				{
					in_out_fftBuffer [bufferPos] = samples [j];
					bufferPos++;

					if (bufferPos == 2048)
					{
						// we have enough samples to do an fft cycle:
						try { cppKISS_2048in_to_512out (in_out_fftBufferHandle.AddrOfPinnedObject ()); }
						catch (DllNotFoundException) { MediaPlayer.Spectrum2048 (in_out_fftBuffer); }

						float calibrateForMaxFreq = 0f;
						for (int tt = 0; tt < 512; tt++)
						{
							// Sums the square roots of the first 512 bins, negatives counted as 0,
							// giving one value per transform for GetSongSums.
							calibrateForMaxFreq += Mathf.Sqrt(Mathf.Max (0f, in_out_fftBuffer [tt]));
						}

						lock (sumsLocker)
						{
							if (sums == null)
								sums = new List<float> ();
							sums.Add (calibrateForMaxFreq);
						}

						bufferPos = 0;

						lock (fftLocker)
						{
							for (int k = 0; k < 512; k++)
							{
								fft_lockable [k] = in_out_fftBuffer [k];
							}
						}
					}
				}
			}
		}

		// Output uses the last buffer read, scaled by Music.s_volume clamped to 0..1.
		if (!scanDoubleSpeed) {
			float localGain = Mathf.Clamp01 (Music.s_volume);
			for (int i = 0; i < samples.Length; i++) {
				data [i] = samples [i] * localGain;
			}
		}
	}

	/// <summary>
	/// Returns a copy of the sums, or null before the first transform.
	/// </summary>
	public float[] GetSongSums()
	{
		lock (sumsLocker)
		{
			if (sums != null)
				return sums.ToArray();
			else
				return null;
		}
	}
	
	public float GetSongDuration()
	{
		if (locker != null)
		{
			lock (locker){
				// Same bytes / 4 / frequency conversion as Update, returning 0 before the audio
				// thread has created locker.
				return (float) ((ulong) totalRelevantSamplesStreamed / (ulong) 4) / m_Frequency;
			}
		}
		else
		{
			return 0f;
		}
	}

	public void OnAudioStreamCreated(int streamId, int channels, int bitDepth, int frequency) {
		Debug.LogWarning ("sid = " + streamId.ToString() + " channels = " + channels.ToString () + " bitdepth = " + bitDepth.ToString () + " frequency = " + frequency.ToString ());
		
		m_StreamId = streamId;
		m_Channels = channels;
		m_BitDepth = bitDepth;
		m_Frequency = frequency;

		// The DSP buffer is 4096 during the initial analysis and 2048 otherwise, and the output
		// sample rate is forced to the stream's rate; AudioSettings.Reset applies the new
		// configuration.
		AudioConfiguration config = AudioSettings.GetConfiguration ();
		if (CoherentYoutubeHandler.youtubeInitialAnalysisInProgress)
		{
			config.dspBufferSize = 4096;
		}
		else
			config.dspBufferSize = 2048; //just to match the size of the audio player's output array

		config.sampleRate = m_Frequency;
		AudioSettings.Reset (config);

		// Reading the configuration back detects when the device refused the rate.
		AudioConfiguration configCheck = AudioSettings.GetConfiguration ();
		Debug.Log ("Audio sample Rate set to:" + configCheck.sampleRate.ToString ());


		audioStreamCreatedAllGood = true;

		// if the system wont let us do it.
		if (configCheck.sampleRate != m_Frequency)
		{
			audioStreamCreatedAllGood = false;
			Debug.LogError ("Sample Rate mismatch. Please set your audio output device to a sample rate of 96000 or lower.");
			Messenger.Broadcast ("AudioSampleRateErrorDetected", MessengerMode.DONT_REQUIRE_LISTENER);

			// Removes any existing error popup with that name before showing a new one.
			GameObject toKill = GameObject.Find ("SampleRateErrorText");
			if (toKill != null)
			{
				toKill.SetActive (false);
				GameObject.Destroy (toKill);
			}

			GameObject txtPopup = (GameObject)GameObject.Instantiate (Resources.Load ("SampleRateErrorText"));
			// The popup is placed and scaled differently while the initial analysis is running.
			if (CoherentYoutubeHandler.youtubeInitialAnalysisInProgress)
			{
				txtPopup.transform.localPosition = new Vector3 (0.0f, -87.85f, 1.39f);
				txtPopup.transform.localScale = new Vector3 (2.155f, 2.155f, 2.155f);
			}
			else
			{
				txtPopup.transform.localPosition = new Vector3 (0.0f, -81.58f, 1.39f);
				txtPopup.transform.localScale = new Vector3 (1.89f, 1.89f, 1.89f);
			}
		}
	}

	public void OnAudioStreamPlay(int streamId) {
        Debug.LogWarning("on audio stream play");
        // runAudioFilter gates OnAudioFilterRead; isPlaying is the shared static flag.
        runAudioFilter = true;
		isPlaying = true;
		audio.Play ();

	}

	public void OnAudioStreamPause(int streamId) {
        Debug.Log("on audio stream pause");
        Messenger.Broadcast("AudioStreamPaused", MessengerMode.DONT_REQUIRE_LISTENER);
        // Each pause is broadcast and counted before audio stops being pulled.
        numTimesAudioStreamPaused++;
		runAudioFilter = false;
		isPlaying = false;
		audio.Pause ();
	}

	public void OnAudioStreamClose(int streamId) {
		Debug.Log ("on audio stream close");
		runAudioFilter = false;
		isPlaying = false;
		audio.Stop ();
	}

	/// <summary>
	/// Each pair of bytes becomes one 16-bit sample divided by 32768, giving values from -1 up to
	/// just under 1; on a little-endian machine the bytes 0x00, 0x40 give 16384 and 0.5.
	/// </summary>
	private static float[] PCMBytesToFloats(byte[] bytes)
	{
		// converts signed 16-bit pcm byte array to Unity audio float
		float[] floatArray = new float[bytes.Length / 2];

		for(int i = 0; i < bytes.Length; i += 2)
		{
			short tempShort = BitConverter.ToInt16(bytes,i);
			floatArray[i / 2] = tempShort / 32768f;
		}
		return floatArray;
	}

	void OnDestroy() { 
		if (audioBufferHandle.IsAllocated)
			audioBufferHandle.Free ();
		if (in_out_fftBufferHandle.IsAllocated)
			in_out_fftBufferHandle.Free ();
	} 
}
