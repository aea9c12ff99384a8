/*
 * The game's media player (it stood over a native library): opens wav (PCM 8/16/24/32-bit, float),
 * mp3 (NLayer) and ogg (NVorbis) files and mixes them to mono. A prescan hands out one hop (1024 samples at
 * 44.1 kHz, as long at other rates, stretched to 1024 samples) per GetFFT512KISS call as a 512-bin
 * magnitude spectrum in fft. There is no audio device: playback only runs its position on the engine's
 * clock, and GetFFT512KISS then gives the spectrum at that position.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using NLayer;
using NVorbis;
using UnityEngine;

public class MediaPlayer
{
	const int HopSize = 1024;

	public static MediaPlayer Instance { get; } = new MediaPlayer();

	public float[] fft = new float[512];

	readonly object locker = new object();
	Decoder prescan, player;
	Thread prescanThread;
	float playFrom, playClock, volume = 1f;
	bool paused;
	float[] interleaved = new float[HopSize * 2];
	readonly double[] re = new double[HopSize], im = new double[HopSize], window = new double[HopSize];
	readonly double[] twCos = new double[HopSize / 2], twSin = new double[HopSize / 2];

	// An open file: interleaved float samples through read(buffer, offset, count), seek in seconds.
	sealed class Decoder : IDisposable
	{
		public int channels, rate;
		public long hops;
		public double duration;
		public Func<float[], int, int, int> read;
		public Action<double> seek;
		public Stream file;
		public IDisposable codec;
		public void Dispose()
		{
			if (codec != null) codec.Dispose();
			file.Dispose();
		}
	}

	MediaPlayer()
	{
		for (int i = 0; i < HopSize; i++)
			window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / HopSize);
		for (int k = 0; k < HopSize / 2; k++)
		{
			twCos[k] = Math.Cos(-2 * Math.PI * k / HopSize);
			twSin[k] = Math.Sin(-2 * Math.PI * k / HopSize);
		}
	}

	static Decoder Open(string path)
	{
		FileStream fs = File.OpenRead(path);
		try
		{
			byte[] head = new byte[12];
			int n = fs.Read(head, 0, 12);
			fs.Position = 0;
			string magic = Encoding.ASCII.GetString(head, 0, 4);
			if (n == 12 && magic == "RIFF" && Encoding.ASCII.GetString(head, 8, 4) == "WAVE")
				return OpenWav(fs);
			if (magic == "OggS")
			{
				VorbisReader v = new VorbisReader(fs, false);
				return new Decoder { channels = v.Channels, rate = v.SampleRate, duration = v.TotalTime.TotalSeconds, file = fs, codec = v,
					read = (b, o, c) => v.ReadSamples(b, o, c), seek = s => v.TimePosition = TimeSpan.FromSeconds(s) };
			}
			if (n < 3 || magic.Substring(0, 3) != "ID3" && !(head[0] == 0xFF && (head[1] & 0xE0) == 0xE0))
				throw new InvalidDataException("not a wav, ogg or mp3 file");
			MpegFile m = new MpegFile(fs);
			return new Decoder { channels = m.Channels, rate = m.SampleRate, duration = m.Duration.TotalSeconds, file = fs, codec = m,
				read = (b, o, c) => m.ReadSamples(b, o, c), seek = s => m.Time = TimeSpan.FromSeconds(s) };
		}
		catch
		{
			fs.Dispose();
			throw;
		}
	}

	// RIFF chunks: "fmt " gives the sample format, "data" the samples.
	static Decoder OpenWav(FileStream fs)
	{
		BinaryReader br = new BinaryReader(fs);
		fs.Position = 12;
		int format = 0, channels = 0, rate = 0, align = 0;
		while (fs.Position + 8 <= fs.Length)
		{
			string id = Encoding.ASCII.GetString(br.ReadBytes(4));
			long size = br.ReadUInt32(), next = fs.Position + size + (size & 1);
			if (id == "fmt ")
			{
				format = br.ReadUInt16();
				channels = br.ReadUInt16();
				rate = br.ReadInt32();
				br.ReadInt32();
				align = br.ReadUInt16();
				br.ReadUInt16();
				if (format == 0xFFFE && size >= 26)
				{
					br.ReadBytes(8);
					format = br.ReadUInt16();
				}
			}
			else if (id == "data")
			{
				int bytesPer = channels > 0 ? align / channels : 0;
				if (rate < 1 || !(format == 1 && bytesPer >= 1 && bytesPer <= 4 || format == 3 && (bytesPer == 4 || bytesPer == 8)))
					throw new InvalidDataException("unsupported wav format " + format + "/" + bytesPer);
				long start = fs.Position, end = Math.Min(fs.Length, start + size);
				end -= (end - start) % (bytesPer * channels);
				byte[] raw = new byte[0];
				Decoder d = new Decoder { channels = channels, rate = rate, duration = (double)(end - start) / (bytesPer * channels) / rate, file = fs };
				d.seek = s => fs.Position = start + Math.Min(end - start, (long)(s * rate) * bytesPer * channels);
				d.read = (b, o, c) =>
				{
					int count = (int)Math.Min(c, (end - fs.Position) / bytesPer);
					if (raw.Length < count * bytesPer) raw = new byte[count * bytesPer];
					count = fs.Read(raw, 0, count * bytesPer) / bytesPer;
					for (int i = 0; i < count; i++)
					{
						int p = i * bytesPer;
						b[o + i] = format == 3 ? (bytesPer == 4 ? BitConverter.ToSingle(raw, p) : (float)BitConverter.ToDouble(raw, p))
							: bytesPer == 1 ? (raw[p] - 128) / 128f
							: bytesPer == 2 ? BitConverter.ToInt16(raw, p) / 32768f
							: bytesPer == 3 ? ((raw[p] | raw[p + 1] << 8 | raw[p + 2] << 16) << 8 >> 8) / 8388608f
							: BitConverter.ToInt32(raw, p) / 2147483648f;
					}
					return count;
				};
				return d;
			}
			fs.Position = next;
		}
		throw new InvalidDataException("wav without fmt/data");
	}

	// Reads the next hop, 1024/44100 s of the song at any rate (43.066 a second), mixes it to mono, stretches it to
	// 1024 samples and puts its windowed spectrum in fft; false at the end.
	bool NextHop(Decoder d)
	{
		int frames = (int)(++d.hops * HopSize * d.rate / 44100 - (d.hops - 1) * HopSize * d.rate / 44100);
		int want = frames * d.channels, got = 0, n;
		if (interleaved.Length < want)
			interleaved = new float[want];
		while (got < want && (n = d.read(interleaved, got, want - got)) > 0)
			got += n;
		if (got < want)
			return false;
		Spectrum(interleaved, d.channels, frames);
		return true;
	}

	// Mixes a hop of interleaved samples (frames of them) to mono, stretches it to 1024 samples and puts its windowed spectrum in fft.
	void Spectrum(float[] samples, int channels, int frames)
	{
		for (int i = 0; i < HopSize; i++)
		{
			double at = (double)i * frames / HopSize, s = 0;
			int f = (int)at, g = Math.Min(f + 1, frames - 1);
			for (int c = 0; c < channels; c++)
				s += samples[f * channels + c] + (at - f) * (samples[g * channels + c] - samples[f * channels + c]);
			re[i] = s / channels * window[i];
			im[i] = 0;
		}
		Transform();
		for (int k = 0; k < 512; k++)
			fft[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) * 2 / HopSize);
	}

	static readonly MediaPlayer spectrumOnly = new MediaPlayer();

	// The native library's 2048-in, 512-out transform: a stereo hop's spectrum over the first 512 of its samples.
	public static void Spectrum2048(float[] samples)
	{
		lock (spectrumOnly.locker)
		{
			spectrumOnly.Spectrum(samples, 2, HopSize);
			Array.Copy(spectrumOnly.fft, samples, 512);
		}
	}

	// In-place iterative radix-2 FFT of re/im.
	void Transform()
	{
		for (int i = 1, j = 0; i < HopSize; i++)
		{
			int bit = HopSize >> 1;
			for (; (j & bit) != 0; bit >>= 1)
				j ^= bit;
			j ^= bit;
			if (i < j)
			{
				double t = re[i]; re[i] = re[j]; re[j] = t;
				t = im[i]; im[i] = im[j]; im[j] = t;
			}
		}
		for (int len = 2; len <= HopSize; len <<= 1)
		{
			int half = len >> 1, step = HopSize / len;
			for (int i = 0; i < HopSize; i += len)
			{
				for (int k = 0; k < half; k++)
				{
					int a = i + k, b = a + half;
					double wr = twCos[k * step], wi = twSin[k * step];
					double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
					re[b] = re[a] - xr; im[b] = im[a] - xi;
					re[a] += xr; im[a] += xi;
				}
			}
		}
	}

	// The prescan's next hop for the thread that started it; else the spectrum at the playing position. Below 1 at the end.
	public int GetFFT512KISS()
	{
		lock (locker)
		{
			try
			{
				if (prescan != null)
					return prescanThread == Thread.CurrentThread && NextHop(prescan) ? 1 : 0;
				if (player == null)
					return 0;
				player.seek(GetPosition());
				return NextHop(player) ? 1 : 0;
			}
			catch (Exception e)
			{
				Debug.Log("MediaPlayer: decode error: " + e.Message);
				return 0;
			}
		}
	}

	public void Reset()
	{
		lock (locker)
		{
			Close(ref prescan);
			Close(ref player);
		}
	}

	public void StartPrescan2(string path)
	{
		lock (locker)
		{
			Close(ref prescan);
			prescanThread = Thread.CurrentThread;
			try
			{
				prescan = Open(path);
			}
			catch (Exception e)
			{
				Debug.Log("MediaPlayer: cannot open " + path + ": " + e.Message);
			}
		}
	}

	public float GetDuration(string path)
	{
		try
		{
			using (Decoder d = Open(path))
				return (float)d.duration;
		}
		catch (Exception e)
		{
			Debug.Log("MediaPlayer: cannot read " + path + ": " + e.Message);
			return 0f;
		}
	}

	public void PlaySongFile(string path)
	{
		lock (locker)
		{
			Close(ref player);
			try
			{
				player = Open(path);
			}
			catch (Exception e)
			{
				Debug.Log("MediaPlayer: cannot play " + path + ": " + e.Message);
			}
			playFrom = 0f;
			playClock = Time.realtimeSinceStartup;
			paused = false;
		}
	}

	public void Pause()
	{
		lock (locker)
		{
			playFrom = GetPosition();
			paused = true;
		}
	}

	public void Resume()
	{
		lock (locker)
		{
			playClock = Time.realtimeSinceStartup;
			paused = false;
		}
	}

	public void Stop()
	{
		lock (locker)
			Close(ref player);
	}

	public float GetPosition()
	{
		lock (locker)
		{
			if (player == null)
				return 0f;
			float pos = paused ? playFrom : playFrom + (Time.realtimeSinceStartup - playClock);
			return Mathf.Min(pos, (float)player.duration);
		}
	}

	public void SetPosition(float secs)
	{
		lock (locker)
		{
			playFrom = Mathf.Max(0f, secs);
			playClock = Time.realtimeSinceStartup;
		}
	}

	public void SetVolume(float v)
	{
		volume = v;
	}

	public void Dispose()
	{
		Reset();
	}

	static void Close(ref Decoder d)
	{
		if (d != null)
			d.Dispose();
		d = null;
	}
}
