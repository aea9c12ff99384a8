// The music library (ASDatabase on SQLite, its file under Game_Data/cache/db of the working folder): songs picked
// and ridden, favourites, recents, mode and skin recency, local names, and the library kept across a restart.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LibraryTests : IDisposable
{
	readonly string dir = PlayerRun.NewFolder();

	public LibraryTests()
	{
		Directory.SetCurrentDirectory(dir);
		Application.SetBaseFolder(dir);
		EngineLoop.Reset();
		PlayerPrefs.Reload();
		Close();
	}

	public void Dispose()
	{
		Close();
		HotseatPlayerNames.currentLocalScoreUsername = string.Empty;
	}

	// Shuts the library as the game does at its end and forgets it, so that the next use opens its file anew.
	static void Close()
	{
		FieldInfo f = typeof(ASDatabase).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
		((ASDatabase)f.GetValue(null))?.Shutdown();
		f.SetValue(null, null);
	}

	// Writes a 3 s silent wav under Music/ and picks it as the song browser does (Music.SetCurrentSong adds it to the library).
	Song Pick(string name)
	{
		string path = Path.Combine(dir, "Music", name + ".wav");
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		using (var w = new BinaryWriter(File.Create(path)))
		{
			int rate = 8000, bytes = rate * 2 * 3;
			w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
			w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
			w.Write("data".ToCharArray()); w.Write(bytes); w.Write(new byte[bytes]);
		}
		Song song = Music.Instance.GetSongWithMetaData(path);
		Music.Instance.SetCurrentSong(song);
		return song;
	}

	static ModeSelect.Mode Mode(string name)
	{
		return new ModeSelect.Mode(new DirectoryInfo(Path.Combine(ModeSelect.GetModsPath(), name)));
	}

	[Fact]
	public void SongPickedTwiceIsOneRowFoundAgainByItsPathWithCapitals()
	{
		Song song = Pick("My Song");
		Pick("My Song");
		Assert.Equal(1, ASDatabase.instance.GetSongCount());
		Song stored = ASDatabase.instance.GetCachedSong(song.Path);
		Assert.Equal(song.Path, stored.Path);
		Assert.Equal("My Song", stored.Name);
		Assert.Equal(3, stored.DurationSeconds);
	}

	// Play times are whole seconds, hence the waits.
	[Fact]
	public void RidesAndFavouritesComeBackMostRecentFirst()
	{
		Song alpha = Pick("Alpha"), beta = Pick("Beta");
		Pick("Gamma");
		ASDatabase db = ASDatabase.instance;
		db.RecordRideSettings(alpha, Mode("Classic"), "Neon");
		Thread.Sleep(1100);
		db.RecordRideSettings(beta, Mode("Mono"), "Grid");
		Song[] recent = db.GetRecentSongs(4, true);
		Assert.Equal(new[] { "Beta", "Alpha", "Gamma" }, recent.Select(s => s.Name));
		Assert.Equal(new[] { "mono", "classic" }, db.GetModeRelativePathsSortedByPlayRecency(4));
		Assert.Equal(new[] { "grid", "neon" }, db.GetSkinRelativePathsSortedByPlayRecency(4));
		Assert.Empty(db.GetFavoriteSongs(4, true));
		Thread.Sleep(1100);
		db.AddSongToFavorites(alpha);
		Song[] after = db.GetRecentSongs(4, true);
		Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, after.Select(s => s.Name));
		Assert.True(after[0].secondsPerStrength > recent[1].secondsPerStrength);
		Assert.Equal(new[] { "Alpha" }, db.GetFavoriteSongs(4, true).Select(s => s.Name));
	}

	// The hub's local-name menu: "Add New...", then the name typed in the field is stored and listed the next time.
	[Fact]
	public void NameAddedInTheLocalNameMenuIsListedNextTime()
	{
		// The Steam account gives the first name; it is found once, then kept from starting (no Steam here).
		SteamUserFriends steam = new GameObject("SteamManager").AddComponent<SteamUserFriends>();
		steam.username = "SteamName";
		Assert.Same(steam, SteamUserFriends.instance);
		steam.enabled = false;
		HotseatPlayerNames Menu()
		{
			HotseatPlayerNames m = new GameObject("LocalNames").AddComponent<HotseatPlayerNames>();
			m.dropdown = new GameObject("Dropdown").AddComponent<Dropdown>();
			m.dropdown.gameObject.AddComponent<CanvasGroup>();
			m.inputField = new GameObject("NewName").AddComponent<InputField>();
			m.inputField.gameObject.AddComponent<CanvasGroup>();
			EngineLoop.Frame();
			return m;
		}
		HotseatPlayerNames menu = Menu();
		Assert.Equal(1, menu.dropdown.value);
		menu.dropdown.value = 0;
		Assert.Equal(1, menu.inputField.GetComponent<CanvasGroup>().alpha);
		menu.inputField.onEndEdit.Invoke("Alice");
		Assert.Equal("Alice", HotseatPlayerNames.currentLocalScoreUsername);
		HotseatPlayerNames next = Menu();
		Assert.Equal(new[] { "Add New...", "SteamName", "Alice" }, next.dropdown.options.Select(o => o.text));
		Assert.Equal(2, next.dropdown.value);
	}

	[Fact]
	public void LibrarySavedAtQuitIsThereAfterARestart()
	{
		Pick("Alpha");
		Pick("Beta");
		ASDatabase.instance.GetLocalUsernameID_AddIfNeeded("Alice");
		ASDatabase.instance.Save();
		Close();
		Assert.Equal(2, ASDatabase.instance.GetSongCount());
		Assert.Equal(new[] { "Alpha", "Beta" }, ASDatabase.instance.GetRecentSongs(4, true).Select(s => s.Name).OrderBy(n => n));
		Assert.Equal(new[] { "Alice" }, ASDatabase.instance.GetLocalUsernames());
	}
}
