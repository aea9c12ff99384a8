/*
 * Keeps a single Music object that holds the current song and routes playback, volume, position
 * and spectrum requests to one of three sources. Built-in songs use BuiltInAudioSource's Unity
 * AudioSource, YouTube songs read spectrum and position from CoherentAudioPlayerFilter, and all
 * other songs go through MediaPlayer. SetCurrentSong stores the song that most methods branch on,
 * fills in its duration, records it in ASDatabase and broadcasts the change. The spectrum getters
 * cache their result per frame through Time.frameCount and share the fft buffer, so the 16-band
 * reductions start from whatever GetFFT512 returns that frame.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using TagLib;
using System.Linq;
using TagLib.Id3v2;

using FileTag = TagLib.File;    // TagLib has collision on File name

public class Music
{
	public enum MusicStates
	{
		stopped,
		paused,
		playing
	}

	public static bool isCurrentSongFromXboxHDD = false;


	/// <summary>
	/// Holds the last value passed to SetVolume, unclamped.
	/// </summary>
	public static float s_volume = 1.0f;

    public MusicStates currentState = MusicStates.stopped;
    /// <summary>
    /// Written only by SetCurrentSong, and only for songs that are not YouTube.
    /// </summary>
    public static float songDurationSeconds;
    private static Music instance;
    public bool selectedFromHardDrive = false;
    private Song theSong;
    /// <summary>
    /// 512 spectrum bins, first filled with 0.5; later calls either point it at another array or
    /// fill it in place.
    /// </summary>
    private float[] fft;
    private float[] fft16;
    private float[] fft16log;
    public static bool LastSongWasSetDiscreetly;

    string prevSongDurationRequested_Path;
    float prevSongDurationRequested_Duration;
    /// <summary>
    /// The constructor stores itself in instance, so creating it here is enough to fill the field.
    /// </summary>
    public static Music Instance
	{
		get
		{
			if (instance == null)
				new Music();
			return instance;
		}
	}

    public List<SongFFT10> songFFT10s;
    public struct SongFFT10
	{
		public float[] fft10;
	}

    /// <summary>
    /// A second construction logs an error and returns before any initialization, leaving instance
    /// pointing at the first object.
    /// </summary>
    public Music()
	{
		if (instance != null)
		{
			Logger.LogError("Music.cs DOH: tried to create a second singleton");
			return;
		}

		currentState = MusicStates.stopped;
		
		
		fft = new float[512];
        fft16 = new float[16];
        fft16log = new float[16];
		for (int i = 0; i < 512; i++)
		{
			fft[i] = 0.5f;
		}
		instance = this;
	}

	/// <summary>
	/// Requires a current song; milliseconds are truncated, e.g. 183.4567 s gives 183456 ms.
	/// </summary>
	public void SetCurrentSongDuration(float seconds)
	{
		theSong.DurationSeconds = seconds;
		theSong.durationMilliseconds = (uint)(seconds * 1000);
	}
        
	public void SetCurrentSongSumsPerSecond(float sps)
	{
		theSong.sumsPerSecond = sps;
	}

    /// <summary>
    /// Keeps the last non-empty album artist; only if there is none does it fall back to the last
    /// non-empty performer, and it returns an empty string when both are empty.
    /// </summary>
    private string GetArtistName(FileTag f)
    {
        string aname = string.Empty;
        foreach (var item in f.Tag.AlbumArtists)
        {
            if (!string.IsNullOrEmpty(item))
                aname = item;
        }

        if (string.IsNullOrEmpty(aname))
        {
            foreach (var item in f.Tag.Performers)
            {
                if (!string.IsNullOrEmpty(item))
                    aname = item;
            }
        }

        return aname;
	}

        
	/// <summary>
	/// Local paths get artist and title from TagLib tags, with "unknown" as the title fallback;
	/// paths starting with "http" only log an error and get no artist. The duration is computed in
	/// both cases.
	/// </summary>
	public Song GetSongWithMetaData(string songpath)
	{
		Song toret = new Song(songpath);
        if (!songpath.StartsWith("http"))
        {
            FileTag f = FileTag.Create(songpath);
            toret.artist = new Artist();
            toret.artist.Name = GetArtistName(f);
            toret.Name = f.Tag.Title;
            if (string.IsNullOrEmpty(toret.Name))
                toret.Name = "unknown";

        }
        else
        {
            Logger.LogError("Tried to get metadata for web song:" + songpath);
        }

        // The inner assignment stores the duration in seconds, and the outer one stores it in
        // milliseconds.
        toret.durationMilliseconds = (uint)((toret.DurationSeconds = GetDuration(toret)) * 1000);
        
		return toret;
	}

    /// <summary>
    /// Stop runs before theSong is replaced, because Stop chooses between the built-in source and
    /// MediaPlayer from the song that is still current.
    /// </summary>
    public void SetCurrentSong(Song currentSong, bool discreetly = false)
	{		
		Instance.Stop();

		LastSongWasSetDiscreetly = discreetly;

        theSong = currentSong;

        // The check is a case-insensitive prefix test; YouTube songs skip the duration lookup and
        // the database step.
        bool isYouTube = theSong.Path.ToLower().StartsWith("youtube:");
        if (!isYouTube)
        {
            songDurationSeconds = GetDuration(theSong);
            theSong.DurationSeconds = songDurationSeconds;
            theSong.durationMilliseconds = (uint)(songDurationSeconds * 1000);
        }

        // Only for a non-discreet local file with no Link: name and artist are refreshed from the
        // file on disk, and only when the disk copy has a name. This needs theSong.artist to be
        // non-null.
        if (!discreetly && 
            string.IsNullOrEmpty(theSong.Link) &&
            !string.IsNullOrEmpty(theSong.Path) &&
            !theSong.Path.ToLower().StartsWith("http") &&
            System.IO.File.Exists(theSong.Path))
        {
            var songFromDisk = SongBrowser_FileSystem.GetSong(theSong.Path);
            if (!string.IsNullOrEmpty(songFromDisk.Name))
            {
                theSong.Name = songFromDisk.Name;
                theSong.artist.Name = songFromDisk.artist.Name;
            }
    	}

        if (!isYouTube)
        {
            ASDatabase.instance.AddSong(theSong);

            if (theSong != null && string.IsNullOrEmpty(theSong.localDatabaseImageHash) && theSong.imagebytes != null)
            {
                theSong.localDatabaseImageHash = ASDatabase.GetImageHash(theSong.imagebytes);
            }
        }

        // Listeners can tell a discreet change from a normal one by the message name.
        if (discreetly)
            Messenger<Song>.Broadcast("SongChangedDiscreetly", theSong);
        else
            Messenger<Song>.Broadcast("SongChanged", theSong);

        // Signal that the game is ready to go (safe to request current song) 
        NamedPipeServer.gameReady = true;
    }

    public Song GetCurrentSong()
	{
		return theSong;
	}

	/// <summary>
	/// Order of sources: the built-in clip length, then an existing specialPath file through
	/// MediaPlayer, then a positive specialDuration, then Path through MediaPlayer. During shutdown
	/// the specialPath branch returns 0 and the Path branch logs and returns 11.11.
	/// </summary>
	public float GetDuration(Song theSong)
	{
        if (theSong == null)
            return 0;

        if (theSong.isBuiltIn) {
            return BuiltInAudioSource.instance.GetSongClip(theSong.Name).length;
        }

		float retDuration = 0f;
        if (!string.IsNullOrEmpty(theSong.specialPath) && System.IO.File.Exists(theSong.specialPath))
        {
            // Try to use specialPath to retrieve the dur
            if (!NavFrame.shuttingDown)
                retDuration = MediaPlayer.Instance.GetDuration(theSong.specialPath);
        }
        else if (theSong.specialDuration > 0f)
        {
            retDuration = theSong.specialDuration;
        }
        else
        {
            if (!NavFrame.shuttingDown)
                retDuration = MediaPlayer.Instance.GetDuration(theSong.Path);
            else 
            {
                Logger.Log("problem. tried to get song duration while shutting down");
                retDuration = 11.11f;
            }

        }
		return retDuration;
	}

	 int fft16_lastUpdateFrame = -1;
	/// <summary>
	/// Splits bins 0 to 511 into 16 bands of 32 bins, weights each bin by its index plus one, and
	/// averages; e.g. band 0 is the mean of fft[0]*1 through fft[31]*32. NaN or values above 10
	/// become 0, and negatives clamp to 0.
	/// </summary>
	public float[] GetFFT16()
	{
		if (fft16_lastUpdateFrame == Time.frameCount)
			return fft16;
		
		fft16_lastUpdateFrame = Time.frameCount;
		
		// This also replaces the shared fft field with GetFFT512's result.
		fft = GetFFT512();

		int start = 0;
		int runs = 32;
		for (int i = 0; i < 16; i++)
		{
			float newFFT = 0.0f;
			for (int j = 0; j < runs; j++)
			{
				newFFT += fft[start] * (start + 1);
				start++;
			}
			newFFT = newFFT / ((float)runs);
			if (float.IsNaN(newFFT) ||((float)newFFT) > 10f)
				fft16[i] = 0;
			else
				fft16[i] = Mathf.Max(0f, (float)newFFT);
		}

		return fft16;
	}

    /// <summary>
    /// Returns logBins edges spaced evenly in log space from min to max, rounded, each forced at
    /// least one above the previous so they strictly increase. For (1, 511, 16) the step is about
    /// ln(511)/15 ≈ 0.416: edges 1, then e^0.416 ≈ 1.52 → 2, then e^0.832 ≈ 2.30 → 2, raised to 3,
    /// and so on up to about 511.
    /// </summary>
    static public int[] GenerateFFTLogSpace(int min, int max, int logBins)
	{
		logBins--;

		var e = System.Math.E;
		var logMin = System.Math.Log(min);
		var logMax = System.Math.Log(max);

		var interval = (logMax - logMin) / logBins;

		var retArray = new int[logBins + 1];

        var power = 0.0;
		var bins = new float[logBins + 1];
		int lbin = min-1;
		for (int i = 0; i <= logBins; i++)
		{
            bins[i] = (float)System.Math.Pow(e, logMin + power);
            int val = Mathf.RoundToInt(bins[i]);
			int bin = Mathf.Max(val, lbin+1);
			retArray[i] = bin;
			lbin = bin;
			
			power += interval;
		}

		return retArray;
	}


	int fft16log_lastUpdateFrame = -1;
	/// <summary>
	/// Band i averages the index-weighted bins from the previous edge plus one up to bins[i]. With
	/// edges starting 1, 2, 3 the first bands each hold one bin, and bin 0 is never read. Because
	/// the edges strictly increase, no band is empty, and the same clamping as GetFFT16 applies.
	/// </summary>
	public float[] GetFFT16_Log()
	{
		if (fft16log_lastUpdateFrame == Time.frameCount)
			return fft16log;
		
		fft16log_lastUpdateFrame = Time.frameCount;

		fft = GetFFT512();
		
		int[] bins = GenerateFFTLogSpace(1, 511, 16);
		
		int start = 0;
		int count = 0;
		int binsTotalCount = 0;
		int binstart = 0;
		for (int i = 0; i < 16; i++)
		{
			float newFFT = 0.0f;
			count = 0;
			for (int j = binstart+1; j <= bins[i]; j++)
			{
				newFFT += fft[j] * (j + 1);
				start++;
				binsTotalCount++;
				count++;
			}
			binstart = bins[i];
            newFFT /= (float)count;
            if (float.IsNaN(newFFT) || ((float) newFFT) > 10f)
				fft16log[i] = 0;
			else
				fft16log[i] = Mathf.Max(0f, (float) newFFT);
		}
		
		return fft16log;
	}
	
    /// <summary>
    /// GetFFT512 checks YouTube before the frame cache, so it always returns the filter's live
    /// array in that case. Built-in songs go to GetLiveUnalignedFFT512, which keeps its own frame
    /// stamp; all other songs have MediaPlayer compute a KISS FFT, and fft then points at
    /// MediaPlayer's array.
    /// </summary>
    private int fft512_lastUpdateFrame = -1;
	/// KISS-FFT Version
	public float[] GetFFT512()
	{
        // Youtube songs
        if (CoherentYoutubeHandler.currentSongIsYoutube)
		{
            return CoherentAudioPlayerFilter.fft;
        }

        if (Time.frameCount == fft512_lastUpdateFrame)
		{
			return fft;
		}
		
		fft512_lastUpdateFrame = Time.frameCount;
		
        // Built in songs
		if (theSong != null && 
            theSong.isBuiltIn)
	    {
            return GetLiveUnalignedFFT512();
		}
			
		MediaPlayer.Instance.GetFFT512KISS();
		fft = MediaPlayer.Instance.fft;

        return fft;
    }

	private int fft512_liveUnalignedLastUpdateFrame = -1;
	/// <summary>
	/// For built-in songs Unity fills the existing fft array in place with a Hanning window; if the
	/// source is missing, the previous contents are returned. Outside YouTube this needs a current
	/// song.
	/// </summary>
	public float[] GetLiveUnalignedFFT512()
	{
        if (CoherentYoutubeHandler.currentSongIsYoutube)
            return CoherentAudioPlayerFilter.fft;

        if (Time.frameCount == fft512_liveUnalignedLastUpdateFrame)
		{
			return fft;
		}		
		
		fft512_liveUnalignedLastUpdateFrame = Time.frameCount;

		if (theSong.isBuiltIn)
		{
            BuiltInAudioSource source = BuiltInAudioSource.instance;
            if (source != null) {
                source.audioSource.GetSpectrumData(fft, 0, FFTWindow.Hanning);
                return fft;
            }
			return fft;
		}
			
		MediaPlayer.Instance.GetFFT512KISS();
		fft = MediaPlayer.Instance.fft;

		return fft;
	}

	/// <summary>
	/// Ten bands of 51 index-weighted bins cover bins 0 to 509, so bins 510 and 511 are dropped; no
	/// NaN or range clamping is applied, and it returns null for arrays shorter than 512.
	/// </summary>
	float[] ConvertFFT512ToFFT10(float[] fft512)
	{
		float[] toret = new float[10]; 
		if (fft512.Length < 512) return null;

		int start = 0;
		int runs = 51;
		for (int i = 0; i < 10; i++)
		{
			float newFFT = 0.0f;
			for (int j = 0; j < runs; j++)
			{
				newFFT += fft512[start] * (start + 1);
				start++;
			}
			newFFT = newFFT / ((float) runs);
			toret[i] = newFFT;
		}
		return toret;
	}


	/// <summary>
	/// On the built-in path, a request that does not match isPlaying only logs a warning and leaves
	/// currentState unchanged, as does a missing source. On the other path the state changes even
	/// for YouTube songs, where MediaPlayer is not touched.
	/// </summary>
	public void Pause(bool shouldPause)
	{

        if (theSong != null &&
            theSong.isBuiltIn)
	    {
            BuiltInAudioSource source = BuiltInAudioSource.instance;
            if (source != null) {
                if (shouldPause)
                {
                    if (source.audioSource.isPlaying) {
                        Debug.Log("PAUSE built-in song");
                        source.audioSource.Pause();
                        currentState = MusicStates.paused;
                    }
                    else {
                        Debug.LogWarning("WARNING: tried to paues builtin song while it was already paused");
                    }
                }
                else
                {
                    if (!source.audioSource.isPlaying) {
                        Debug.Log("RESUME built-in song");
                        source.audioSource.Play();
                        currentState = MusicStates.playing;
                    }
                    else {
                        Debug.LogWarning("WARNING: tried to resume builtin song, but it wasn't paused");
                    }
                }
            }
        }
		else
		{
			if (shouldPause)
			{
                if (!CoherentYoutubeHandler.currentSongIsYoutube)
                    MediaPlayer.Instance.Pause();
				currentState = MusicStates.paused;
			}
			else
			{
                if (!CoherentYoutubeHandler.currentSongIsYoutube)
                    MediaPlayer.Instance.Resume();
				currentState = MusicStates.playing;
			}
		}
}
    
    /// <summary>
    /// Stops and resets MediaPlayer before the prescan so it starts from a clean player.
    /// </summary>
    public void StartPrescan(string filepath)
    {
        Stop();
        MediaPlayer.Instance.Reset();
        MediaPlayer.Instance.StartPrescan2(filepath);
    }

	/// <summary>
	/// The built-in path neither stops nor sets the volume, and it marks the state as playing even
	/// when the clip is missing. On the other path, volume comes from the "Music Volume" preference
	/// (default 1) unless initialVolume is at least 0. SetVolume and Stop choose their source from
	/// the current song field, not from this parameter.
	/// </summary>
	public void Play2(Song theSong, float initialVolume = -1f)
	{

        if (theSong.isBuiltIn)
        {
            Debug.Log("PLAY built-in song");
            BuiltInAudioSource source = BuiltInAudioSource.instance;
            if (source != null) {
                AudioClip songClip = BuiltInAudioSource.instance.GetSongClip(theSong.Name);
                if (songClip != null) {
                    source.audioSource.clip = songClip;
                    source.audioSource.Play();
                } else {
                    Debug.LogError("built-in song not found");
                }
            }
        }
        else
        {
            Stop();
            MediaPlayer.Instance.Reset();

            float master_v = UnityEngine.PlayerPrefs.GetFloat("Music Volume", 1);
            float v = (initialVolume < 0) ? master_v: initialVolume;

            SetVolume(v);

            MediaPlayer.Instance.PlaySongFile(theSong.getSpecialPath());
        }

        currentState = MusicStates.playing;
    }

	public void ReInitBASS()
	{
        MediaPlayer.Instance.Reset();
	}
    
	public void BeQuiet()
	{
	}

	/// <summary>
	/// Outside YouTube this needs a current song; built-in songs report AudioSource.time in
	/// seconds.
	/// </summary>
	public float GetPosition()
	{
        if (CoherentYoutubeHandler.currentSongIsYoutube)
            return (float)CoherentAudioPlayerFilter.youtubeSongPosPublic;
	    
        if (theSong.isBuiltIn) {
            return BuiltInAudioSource.instance.audioSource.time;
        }
        return MediaPlayer.Instance.GetPosition();
	}

	/// <summary>
	/// Has no YouTube branch, so YouTube songs send the seek to MediaPlayer.
	/// </summary>
	public void SetPosition(float secs)
	{
        if (theSong.isBuiltIn) {
            BuiltInAudioSource.instance.audioSource.time = secs;
        }
        else {
            MediaPlayer.Instance.SetPosition(secs);
        }
    }

	/// <summary>
	/// Built-in songs get the raw value and MediaPlayer gets it clamped to 0..1; with a built-in
	/// song and no source, only s_volume changes.
	/// </summary>
	public void SetVolume(float volume)
    {
        s_volume = volume;
		
        if (theSong != null &&
            theSong.isBuiltIn)
	    {
            BuiltInAudioSource source = BuiltInAudioSource.instance;
            if (source != null) {
                source.audioSource.volume = volume;
		        return;
            }
		}
		else
		{
            MediaPlayer.Instance.SetVolume(Mathf.Clamp01(volume));
		}
	}

	/// <summary>
	/// The state becomes stopped whichever source is used, even when the built-in source is
	/// missing.
	/// </summary>
	public void Stop()
	{
        if (theSong != null && theSong.isBuiltIn)
        {
			Debug.Log("STOP built-in song");
            BuiltInAudioSource source = BuiltInAudioSource.instance;
            if (source != null) {
                source.audioSource.Stop();
            }
            currentState = MusicStates.stopped;
		}
		else
		{
			MediaPlayer.Instance.Stop();
			currentState = MusicStates.stopped;
		}
	}

	public void DisposeMediaPlayer()
	{
        MediaPlayer.Instance.Dispose();
	}
}
