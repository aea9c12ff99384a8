// Stand-in for the Unity engine's audio: AudioClip keeps real samples, AudioSource keeps its settings and a clock but makes no sound;
// the scripts beside a playing source get their OnAudioFilterRead calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum FFTWindow { Rectangular = 0, Hanning = 3 }

	public partial class AudioClip : Object
	{
		float[] data = new float[0];
		public int samples { get; private set; }
		public int channels { get; private set; }
		public int frequency { get; private set; }
		public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			if (lengthSamples < 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: bad length, channels or frequency");
			var clip = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
			clip.name = name;
			clip.data = new float[(long)lengthSamples * channels];
			return clip;
		}

		public bool SetData(float[] data, int offsetSamples)
		{
			if (data == null || channels == 0) return false;
			long start = (long)offsetSamples * channels;
			int n = (int)Math.Min(data.Length, this.data.Length - start);
			if (start < 0 || n < 0) return false;
			Array.Copy(data, 0, this.data, start, n);
			return true;
		}

		public bool GetData(float[] data, int offsetSamples)
		{
			if (data == null || channels == 0) return false;
			long start = (long)offsetSamples * channels;
			if (start < 0 || start > this.data.Length) return false;
			int n = (int)Math.Min(data.Length, this.data.Length - start);
			Array.Copy(this.data, start, data, 0, n);
			Array.Clear(data, n, data.Length - n);
			return true;
		}
	}

	public partial class AudioSource : Behaviour
	{
		AudioClip clipValue;
		bool playing, filtering;
		float position, startedAt;
		double filterDue;
		static readonly Dictionary<Type, MethodInfo> filterReads = new Dictionary<Type, MethodInfo>();

		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }

		public AudioClip clip
		{
			get { return clipValue; }
			set { if (!ReferenceEquals(value, clipValue)) { playing = false; position = 0f; } clipValue = value; }
		}

		public bool isPlaying { get { Advance(); return playing; } }

		public float time
		{
			get { Advance(); return position; }
			set { Advance(); position = Math.Max(0f, value); startedAt = Time.realtimeSinceStartup; }
		}

		void Advance()
		{
			if (!playing) return;
			float now = Time.realtimeSinceStartup;
			position += (now - startedAt) * pitch;
			startedAt = now;
			float len = clipValue == null ? 0f : clipValue.length;
			if (position < len) return;
			if (loop && len > 0f) position %= len;
			else { playing = false; position = 0f; }
		}

		public void Play()
		{
			filtering = true;
			if (clipValue == null) return;
			if (playing) position = 0f;
			playing = true;
			startedAt = Time.realtimeSinceStartup;
		}

		public void Pause()
		{
			Advance();
			playing = filtering = false;
		}

		public void Stop() { playing = filtering = false; position = 0f; }

		// The mixer's part, once a frame: a script beside a playing source (with or without a clip) gets the time since the
		// last frame in OnAudioFilterRead calls of the configured buffer size, two channels of silence to fill.
		internal static void FilterPass(IEnumerable<MonoBehaviour> live)
		{
			AudioConfiguration config = AudioSettings.GetConfiguration();
			foreach (MonoBehaviour b in live)
			{
				if (!filterReads.TryGetValue(b.GetType(), out MethodInfo read))
					filterReads[b.GetType()] = read = b.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(float[]), typeof(int) }, null);
				AudioSource source = read == null ? null : b.GetComponent<AudioSource>();
				if (source == null || !source.filtering) continue;
				for (source.filterDue += Time.unscaledDeltaTime * config.sampleRate; source.filterDue >= config.dspBufferSize && source.filtering; source.filterDue -= config.dspBufferSize)
				{
					try { read.Invoke(b, new object[] { new float[config.dspBufferSize * 2], 2 }); }
					catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
				}
			}
		}
		public void PlayOneShot(AudioClip clip) { }
		public void PlayOneShot(AudioClip clip, float volumeScale) { }
		public void GetSpectrumData(float[] samples, int channel, FFTWindow window) { Array.Clear(samples, 0, samples.Length); }
	}

	public struct AudioConfiguration
	{
		public int sampleRate;
		public int dspBufferSize;
	}

	public static partial class AudioSettings
	{
		static AudioConfiguration config = new AudioConfiguration { sampleRate = 44100, dspBufferSize = 1024 };
		public static AudioConfiguration GetConfiguration() { return config; }
		public static bool Reset(AudioConfiguration configuration) { config = configuration; return true; }
	}
}

namespace UnityEngine.Audio
{
	public partial class AudioMixer : Object { }
}
