// Stand-in for the game's web server: what it keeps (accounts, songs, modes, rides, comments, alerts, beat data), in memory and optionally in DIR/state.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GameServer
{
	public class Options
	{
		public string DataFolder;
		public string Motd = "";
		public List<ulong> Admins = new List<ulong>();
		public List<string> Sotd = new List<string>();
		public List<string> Yash = new List<string>();
	}

	public class Account { public ulong SteamId; public int UserId; public string Username = ""; public string Session = ""; public string ApiKey = ""; public int RegionId; public string Email = ""; }
	public class SongRec { public int Id; public string Title = ""; public string Artist = ""; public int DurationMs; public string StreamUrl = ""; public string LinkUrl = ""; public string ImageUrl = ""; }
	public class ModeRec { public int Id; public string Source = ""; public string Name = ""; public ulong ModderId; public ulong WorkshopId; }
	public class Ride { public int SongId; public int ModeId; public ulong SteamId; public int Score; public int CharId; public int Density; public int Retries; public string Shape = ""; public string ScoreHistory = ""; public string Version = ""; public DateTime When; }
	public class Comment { public int SongId; public int ModeId; public ulong SteamId; public string Board; public string Text; }
	// Type: 0 dethroned you, 1 beat you (a friend), 2 challenged you, 3 region-dethroned you.
	public class Alert { public ulong To; public ulong From; public int Type; public int SongId; public int ModeId; public DateTime When; public string Comment = ""; }
	public class CheatReport { public ulong Reporter; public ulong Cheater; public int SongId; public int ModeId; public DateTime When; }

	public class Store
	{
		public List<Account> Accounts = new List<Account>();
		public List<SongRec> Songs = new List<SongRec>();
		public List<ModeRec> Modes = new List<ModeRec>();
		public List<Ride> Rides = new List<Ride>();
		public List<Comment> Comments = new List<Comment>();
		public List<Alert> Alerts = new List<Alert>();
		public List<CheatReport> CheatReports = new List<CheatReport>();
		public List<int> SotdQueue = new List<int>();
		public Dictionary<string, byte[]> Yash = new Dictionary<string, byte[]>();
		public List<string> YashRequests = new List<string>();
		public Dictionary<string, List<string>> StreamListeners = new Dictionary<string, List<string>>();

		[System.Text.Json.Serialization.JsonIgnore] public string Folder;
		static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true };

		public static Store Load(string folder)
		{
			Store s = null;
			if (folder != null)
			{
				Directory.CreateDirectory(folder);
				string file = Path.Combine(folder, "state.json");
				if (File.Exists(file)) s = JsonSerializer.Deserialize<Store>(File.ReadAllText(file), json);
			}
			s = s ?? new Store();
			s.Folder = folder;
			return s;
		}

		public void Save()
		{
			if (Folder == null) return;
			string file = Path.Combine(Folder, "state.json");
			File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, json));
			File.Move(file + ".tmp", file, true);
		}

		public Account AccountOf(ulong steamid)
		{
			return Accounts.FirstOrDefault(a => a.SteamId == steamid);
		}

		public Account AddAccount(ulong steamid)
		{
			Account a = AccountOf(steamid);
			if (a != null) return a;
			a = new Account { SteamId = steamid, UserId = Accounts.Count + 1, ApiKey = Guid.NewGuid().ToString("N") };
			Accounts.Add(a);
			return a;
		}

		// The board key the game builds (LeaderboardData.mangleName) without the duration, which matches within 5 s.
		public static string NameKey(string title, string artist)
		{
			string key = ((artist ?? "") + (title ?? "")).ToLowerInvariant();
			foreach (string s in new[] { " ", "(", ")", "the", "and", "&", "[", "]", "'", "\"", "-", "albumversion", "originalmix" }) key = key.Replace(s, "");
			return key;
		}

		public SongRec FindSong(string title, string artist, int durationMs)
		{
			string key = NameKey(title, artist);
			return Songs.Where(s => NameKey(s.Title, s.Artist) == key && (durationMs <= 0 || s.DurationMs <= 0 || Math.Abs(s.DurationMs - durationMs) <= 5000))
				.OrderBy(s => Math.Abs(s.DurationMs - durationMs)).FirstOrDefault();
		}

		public SongRec AddSong(string title, string artist, int durationMs)
		{
			SongRec s = FindSong(title, artist, durationMs);
			if (s == null)
			{
				s = new SongRec { Id = Songs.Count + 1, Title = title ?? "", Artist = artist ?? "", DurationMs = durationMs };
				Songs.Add(s);
			}
			else if (s.DurationMs <= 0) s.DurationMs = durationMs;
			return s;
		}

		public SongRec Song(int id) { return Songs.FirstOrDefault(s => s.Id == id); }
		public ModeRec Mode(int id) { return Modes.FirstOrDefault(m => m.Id == id); }

		public ModeRec ModeBySource(string source, bool add)
		{
			ModeRec m = Modes.FirstOrDefault(x => x.Source == source);
			if (m == null && add)
			{
				m = new ModeRec { Id = Modes.Count + 1, Source = source };
				Modes.Add(m);
			}
			return m;
		}
	}
}
