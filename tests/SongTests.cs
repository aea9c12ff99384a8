// Song analysis: a picked song is decoded into intensity sums (one per 1024-sample hop) and cached in an ash file.
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

public class SongTests
{
	// Seeded noise at 44.1 kHz whose loudness follows amp(seconds).
	internal static float[] Noise(float seconds, Func<double, double> amp)
	{
		var rnd = new System.Random(1);
		return Enumerable.Range(0, (int)(seconds * 44100)).Select(i => (float)(amp(i / 44100.0) * (rnd.NextDouble() * 2 - 1))).ToArray();
	}

	// A wav with every channel the same: PCM of 1-4 bytes a sample or float, an odd-sized chunk (with its pad byte) before the data.
	internal static string WriteWav(string path, float[] mono, int channels = 1, int bytes = 2, bool isFloat = false, int rate = 44100)
	{
		using (var w = new BinaryWriter(File.Create(path)))
		{
			int size = mono.Length * channels * bytes;
			w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(4 + 24 + 12 + 8 + size); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			w.Write(16); w.Write((short)(isFloat ? 3 : 1)); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * bytes); w.Write((short)(channels * bytes)); w.Write((short)(bytes * 8));
			w.Write(Encoding.ASCII.GetBytes("JUNK")); w.Write(3); w.Write(new byte[4]);
			w.Write(Encoding.ASCII.GetBytes("data")); w.Write(size);
			foreach (float s in mono)
				for (int c = 0; c < channels; c++)
				{
					long v = (long)Math.Round(s * ((1L << (8 * bytes - 1)) - 1));
					if (isFloat) w.Write(s);
					else if (bytes == 1) w.Write((byte)(v + 128));
					else w.Write(BitConverter.GetBytes(v), 0, bytes);
				}
		}
		return path;
	}

	static float[] ReadAsh(string path, out float duration)
	{
		using (var r = new BinaryReader(File.OpenRead(path)))
		{
			r.ReadInt32();
			duration = r.ReadSingle();
			return Enumerable.Range(0, r.ReadInt32()).Select(i => r.ReadSingle()).ToArray();
		}
	}

	// An in-process engine in a fresh folder with a SongLoader as the hub's NavFrame holds it (before its Start).
	internal static SongLoader NewLoader(string dir)
	{
		Directory.SetCurrentDirectory(dir);
		Application.SetBaseFolder(dir);
		EngineLoop.Reset();
		NavFrame.shuttingDown = false;
		SongLoader.instance = null;
		SongLoader loader = new GameObject("NavFrame").AddComponent<SongLoader>();
		loader.launchButton = new GameObject("LaunchButton");
		loader.decodeProgressSlider = new GameObject("Slider").AddComponent<UISlider>();
		loader.bottomTextComposer = new GameObject("BottomText").AddComponent<GUITextCoachComposer>();
		return loader;
	}

	static byte[] Ash(int count, params float[] sums)
	{
		var ms = new MemoryStream();
		var w = new BinaryWriter(ms);
		w.Write(1); w.Write(4f); w.Write(count);
		foreach (float f in sums) w.Write(f);
		return ms.ToArray();
	}

	// First run: a cached ash that holds no sums is no cache, so the song is decoded; second run: the cache is read
	// (the loader goes on to note the song as the previous one, and the planted sums stay).
	[Fact]
	public void PickedSongIsAnalysedIntoSumsAndTheNextLoadReadsTheCache()
	{
		string dir = PlayerRun.NewFolder();
		string wav = WriteWav(Path.Combine(dir, "song.wav"), Noise(4f, t => t < 2 ? 0.05 : 0.5));
		string ash = Path.Combine(dir, "Game_Data", "cache", "ash", AshBank.Instance.GetCacheFileName(new Song(wav)) + ".ash");
		Directory.CreateDirectory(Path.GetDirectoryName(ash));
		File.WriteAllBytes(ash, Ash(0));
		string[] args = { "+noperformancetest", "+baseurl", "http://127.0.0.1:9", "--song", wav, "--seconds", "8" };
		Assert.Contains("Player: picking song", PlayerRun.Run(dir, args));
		float[] sums = ReadAsh(ash, out float duration);
		Assert.Equal(4.0, duration, 3);
		Assert.Equal(4 * 44100 / 1024, sums.Length);
		Assert.True(sums.Skip(90).Average() > 2.5 * sums.Take(80).Average());

		byte[] planted = Ash(3, 7f, 0f, 0f);
		File.WriteAllBytes(ash, planted);
		string prefs = Path.Combine(dir, "playerprefs.txt");
		File.WriteAllLines(prefs, File.ReadAllLines(prefs).Where(l => !l.StartsWith("Audiosurf2PreviousSong")));
		Assert.DoesNotContain("no ash for", PlayerRun.Run(dir, args));
		Assert.Contains("Audiosurf2PreviousSong", File.ReadAllText(prefs));
		Assert.Equal(planted, File.ReadAllBytes(ash));
	}

	// Runs frames until the condition holds or the seconds (wall clock) run out; the decoder works on a thread of its own.
	internal static bool Until(Func<bool> done, double seconds = 30)
	{
		var clock = System.Diagnostics.Stopwatch.StartNew();
		while (!done())
		{
			if (clock.Elapsed.TotalSeconds > seconds || !EngineLoop.Frame()) return false;
			System.Threading.Thread.Sleep(1);
		}
		return true;
	}

	[Fact]
	public void UnreadableSongEndsInTheLoadersFailurePath()
	{
		string dir = PlayerRun.NewFolder();
		SongLoader loader = NewLoader(dir);
		string bad = Path.Combine(dir, "bad.mp3");
		File.WriteAllText(bad, "this is no song at all");
		int aborted = 0;
		Callback onAbort = () => aborted++;
		Messenger.AddListener("VideoPrescanAborted", onAbort);
		EngineLoop.Frame();
		Messenger<Song>.Broadcast("SongChanged", new Song(bad));
		bool ended = Until(() => aborted > 0);
		Messenger.RemoveListener("VideoPrescanAborted", onAbort);
		Assert.True(ended, "no VideoPrescanAborted");
		Assert.False(SongLoader.busy);
		Assert.False(loader.launchButton.activeSelf);
		Assert.Empty(Directory.GetFiles(AshBank.Instance.GetCacheFolder(), "*", SearchOption.AllDirectories));
	}

	// The wav decoder's branches (sample sizes, float, stereo mix, odd chunk padding) give the same sums as 16-bit mono.
	[Fact]
	public void WavFormatsGiveTheSameSums()
	{
		string dir = PlayerRun.NewFolder();
		SongLoader loader = NewLoader(dir);
		float[] noise = Noise(1f, t => 0.5);
		float[] reference = loader.Prescan(new Song(WriteWav(Path.Combine(dir, "ref.wav"), noise)));
		Assert.Equal(43, reference.Length);
		foreach (var (channels, bytes, isFloat) in new[] { (2, 3, false), (2, 4, true), (1, 4, false), (2, 1, false) })
		{
			float[] sums = loader.Prescan(new Song(WriteWav(Path.Combine(dir, channels + "_" + bytes + isFloat + ".wav"), noise, channels, bytes, isFloat)));
			Assert.Equal(reference.Length, sums.Length);
			for (int i = 0; i < sums.Length; i++)
				Assert.InRange(sums[i], reference[i] * 0.97f, reference[i] * 1.03f);
		}
	}

	// A 440 Hz tone, soft for 1 s and loud for 1 s, at 22,050, 44,100 and 48,000 Hz: a hop is as long at each rate, so the
	// sums are as many and alike.
	[Fact]
	public void SampleRateGivesTheSameSums()
	{
		string dir = PlayerRun.NewFolder();
		SongLoader loader = NewLoader(dir);
		float[][] sums = new[] { 44100, 22050, 48000 }.Select(rate => loader.Prescan(new Song(WriteWav(Path.Combine(dir, rate + ".wav"),
			Enumerable.Range(0, 2 * rate).Select(i => (float)((i < rate ? 0.1 : 0.8) * Math.Sin(2 * Math.PI * 440 * i / rate))).ToArray(), 1, 4, true, rate)))).ToArray();
		Assert.Equal(2 * 44100 / 1024, sums[0].Length);
		Assert.True(sums[0][^1] > 2 * sums[0][0]);
		foreach (float[] other in sums.Skip(1))
		{
			Assert.Equal(sums[0].Length, other.Length);
			for (int i = 0; i < other.Length; i++)
				Assert.InRange(other[i], sums[0][i] * 0.95f, sums[0][i] * 1.05f);
		}
	}
}
