// Stand-in for the game's web server: one handler per address the game's scripts call, with the forms they send and the replies they parse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace GameServer
{
	public class Endpoints
	{
		readonly Store store;
		readonly Options options;
		readonly object gate = new object();

		public Endpoints(Store store, Options options)
		{
			this.store = store;
			this.options = options;
			foreach (string seed in options.Sotd)
			{
				string[] p = seed.Split('|');
				SongRec s = store.AddSong(p[0], p.Length > 1 ? p[1] : "", p.Length > 2 ? Int(p[2]) : 0);
				if (p.Length > 3) s.StreamUrl = p[3];
				if (!store.SotdQueue.Contains(s.Id)) store.SotdQueue.Add(s.Id);
			}
			foreach (string y in options.Yash) store.Yash[y.Substring(0, y.IndexOf('='))] = File.ReadAllBytes(y.Substring(y.IndexOf('=') + 1));
			store.Save();
		}

		public Reply Handle(Request r)
		{
			lock (gate)
			{
				switch (r.Path)
				{
					case "/as/airgame_steamAuthenticate4.php": return Login(r);
					case "/as/airgame_updateaccount8.php": return UpdateAccount(r);
					case "/as/airgame_rides20.php": return Rides(r);
					case "/as/airgame_reportcheatride8.php": return ReportCheat(r);
					case "/as/boardcolor.php": return BoardColors();
					case "/as/airgame_social12.php": return Social(r);
					case "/as/airgame_challenge8.php": return Challenge(r);
					case "/as/addsongoftheday_private.php": return SongOfTheDay(r);
					case "/as/anonstreamcounter.php": return StreamCounter(r);
					case "/as/as2radio.xml": return Radio();
					case "/api/v1/motd": return Reply.Text(options.Motd, "text/plain; charset=utf-8");
					case "/shield/download_yash.php": return DownloadYash(r);
					case "/shield/upload_yashW.php":
					case "/shield/upload_yash.php": return UploadYash(r);
					case "/api/yashgen": return YashGen(r);
					case "/oembed": return Oembed(r["url"] ?? "");
				}
				if (r.Path.StartsWith("/profiles/")) return Profile(ULong(r.Path.Split('/')[2]));
				return Reply.Text("not found", "text/plain; charset=utf-8", 404);
			}
		}

		static int Int(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
		static ulong ULong(string s) { ulong v; return ulong.TryParse(s, out v) ? v : 0; }
		static Reply Xml(XElement e) { return Reply.Text(e.ToString(SaveOptions.DisableFormatting)); }
		static Reply Denied(string why) { return Reply.Text("<error>" + why + "</error>", "text/xml; charset=utf-8", 403); }

		// Characters XML cannot carry are dropped from posted text before it is written back.
		static string Clean(string s)
		{
			if (s == null) return "";
			var b = new StringBuilder(s.Length);
			foreach (char c in s) if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c != 0xFFFE && c != 0xFFFF)) b.Append(c);
			return b.ToString();
		}

		static string Base64OrEmpty(string s)
		{
			if (string.IsNullOrEmpty(s)) return "";
			try { Convert.FromBase64String(s); return s; } catch (FormatException) { return ""; }
		}

		// A ticket from the Steam stand-in begins with the user's 64-bit Steam id.
		static bool TicketFor(ulong steamid, string hex)
		{
			if (steamid == 0 || string.IsNullOrEmpty(hex) || hex.Length < 16) return false;
			try { return BitConverter.ToUInt64(Convert.FromHexString(hex), 0) == steamid; } catch (FormatException) { return false; }
		}

		// The caller's account when its session or Steam ticket checks out, else null.
		Account Caller(Request r)
		{
			ulong id = ULong(r["steamid"]);
			Account a = store.AccountOf(id);
			if (!((a != null && a.Session != "" && a.Session == r["session"]) || TicketFor(id, r["steamticket"]))) return null;
			a = store.AddAccount(id);
			if (!string.IsNullOrEmpty(r["username"])) a.Username = r["username"];
			if (a.Session == "") a.Session = Guid.NewGuid().ToString("N");
			return a;
		}

		static HashSet<ulong> Friends(Request r)
		{
			return new HashSet<ulong>((r["steamfriends"] ?? "").Split(',').Select(ULong).Where(x => x != 0));
		}

		static XElement UserElement(Account a)
		{
			return new XElement("user", new XAttribute("regionid", a.RegionId), new XAttribute("email", Clean(a.Email)),
				new XAttribute("as2communityapikey", a.ApiKey), new XAttribute("as2userid", a.UserId));
		}

		static XElement SessionElement(Account a) { return new XElement("session", new XAttribute("token", a.Session)); }

		void UpdateSong(SongRec s, Request r)
		{
			if (!string.IsNullOrEmpty(r["streamURL"])) s.StreamUrl = r["streamURL"];
			if (!string.IsNullOrEmpty(r["linkURL"])) s.LinkUrl = r["linkURL"];
			if (!string.IsNullOrEmpty(r["imageURL"])) s.ImageUrl = r["imageURL"];
		}

		void UpdateMode(ModeRec m, Request r)
		{
			if (!string.IsNullOrEmpty(r["modName"])) m.Name = r["modName"];
			if (r["modderID"] != null) m.ModderId = ULong(r["modderID"]);
			if (r["workshopID"] != null) m.WorkshopId = ULong(r["workshopID"]);
		}

		int RegionOf(ulong steamid)
		{
			Account a = store.AccountOf(steamid);
			return a == null ? 0 : a.RegionId;
		}

		Reply Login(Request r)
		{
			ulong id = ULong(r["steamid"]);
			if (!TicketFor(id, r["steamticket"])) return Denied("steam ticket rejected");
			Account a = Caller(r);
			store.Save();
			return Xml(new XElement("login", SessionElement(a), UserElement(a)));
		}

		Reply UpdateAccount(Request r)
		{
			Account a = Caller(r);
			if (a == null) return Denied("not logged in");
			if (r["regionid"] != null) a.RegionId = Int(r["regionid"]);
			if (r["email"] != null) a.Email = r["email"];
			store.Save();
			return Xml(new XElement("account", UserElement(a)));
		}

		// The community profile page (/profiles/<id>/?xml=1) that SteamUserFriends reads: the name and account standing; no
		// location, which no account here holds, so the game takes the region from the language.
		Reply Profile(ulong steamid)
		{
			Account a = store.AccountOf(steamid);
			if (a == null) return Reply.Text("not found", "text/plain; charset=utf-8", 404);
			return Xml(new XElement("profile", new XElement("steamID", Clean(a.Username)), new XElement("isLimitedAccount", 0)));
		}

		// The video site's oembed answer (title, author, thumbnail) for a video that a song held here streams ("youtube:ID").
		Reply Oembed(string url)
		{
			string id = HttpUtility.ParseQueryString(url.Substring(Math.Max(0, url.IndexOf('?'))))["v"];
			SongRec s = store.Songs.FirstOrDefault(x => id != null && x.StreamUrl == "youtube:" + id);
			if (s == null) return Reply.Text("Not Found", "text/plain; charset=utf-8", 404);
			return Reply.Text("{\"title\":\"" + HttpUtility.JavaScriptStringEncode(s.Title) + "\",\"author_name\":\"" + HttpUtility.JavaScriptStringEncode(s.Artist)
				+ "\",\"thumbnail_url\":\"" + HttpUtility.JavaScriptStringEncode(s.ImageUrl) + "\"}", "application/json");
		}

		// Fetches a song's boards (title, artist, duration, mode by source or modeid), stores a comment, or with "score" submits a ride first.
		Reply Rides(Request r)
		{
			Account caller = Caller(r);
			bool submit = r["score"] != null;
			if (submit && caller == null) return Denied("not logged in");
			string title = r["title"] ?? "", artist = r["artist"] ?? "";
			SongRec song = title == "" && artist == "" ? null : store.AddSong(title, artist, Int(r["duration"]));
			ModeRec mode = (r["modeid"] == null ? null : store.Mode(Int(r["modeid"]))) ?? (r["modeid"] == null || r["source"] != null ? store.ModeBySource(r["source"] ?? "", true) : null);
			HashSet<ulong> friends = Friends(r);
			if (song != null && mode != null && caller != null)
			{
				if (submit)
				{
					UpdateSong(song, r);
					UpdateMode(mode, r);
					AddRide(song, mode, caller, r, friends);
				}
				SetComment(song, mode, caller, "public", r["comment"]);
				SetComment(song, mode, caller, "friends", r["comment_friends"]);
				SetComment(song, mode, caller, "region", r["comment_regional"]);
			}
			store.Save();
			ulong me = ULong(r["steamid"]);
			var root = new XElement("scoreboards", new XAttribute("songid", song == null ? -1 : song.Id));
			if (caller != null) root.Add(SessionElement(caller), UserElement(caller));
			List<Ride> rides = song == null || mode == null ? new List<Ride>() :
				store.Rides.Where(x => x.SongId == song.Id && x.ModeId == mode.Id).OrderByDescending(x => x.Score).ThenBy(x => x.When).ToList();
			friends.Add(me);
			int region = RegionOf(me);
			root.Add(Board("public", rides, "public"));
			root.Add(Board("friends", rides.Where(x => friends.Contains(x.SteamId)), "friends"));
			root.Add(Board("region", rides.Where(x => region != 0 && RegionOf(x.SteamId) == region), "region"));
			return Xml(root);
		}

		// Every ride is kept; a board lists them best first. A player's comment goes on that player's best ride of the board.
		XElement Board(string name, IEnumerable<Ride> rides, string commentBoard)
		{
			var board = new XElement("scoreboard", new XAttribute("name", name));
			var commented = new HashSet<ulong>();
			foreach (Ride x in rides.Take(100))
			{
				Account a = store.AccountOf(x.SteamId);
				ModeRec m = store.Mode(x.ModeId);
				var ride = new XElement("ride", new XAttribute("steamid", x.SteamId), new XAttribute("userid", a == null ? 0 : a.UserId),
					new XAttribute("score", x.Score), new XAttribute("charid", x.CharId),
					new XElement("username", Clean(a == null ? "" : a.Username)), new XElement("modename", Clean(m == null ? "" : m.Name)),
					new XElement("scorehistory", x.ScoreHistory), new XElement("shape", x.Shape));
				if (commented.Add(x.SteamId))
				{
					Comment c = store.Comments.FirstOrDefault(k => k.SongId == x.SongId && k.ModeId == x.ModeId && k.SteamId == x.SteamId && k.Board == commentBoard);
					if (c != null) ride.Add(new XElement("comment", Clean(c.Text)));
				}
				board.Add(ride);
			}
			return board;
		}

		void SetComment(SongRec song, ModeRec mode, Account who, string board, string text)
		{
			if (string.IsNullOrEmpty(text)) return;
			store.Comments.RemoveAll(k => k.SongId == song.Id && k.ModeId == mode.Id && k.SteamId == who.SteamId && k.Board == board);
			store.Comments.Add(new Comment { SongId = song.Id, ModeId = mode.Id, SteamId = who.SteamId, Board = board, Text = text });
		}

		// Taking the top of the public or region board alerts the one dethroned; passing a friend's best alerts the friend.
		void AddRide(SongRec song, ModeRec mode, Account who, Request r, HashSet<ulong> friends)
		{
			List<Ride> board = store.Rides.Where(x => x.SongId == song.Id && x.ModeId == mode.Id).OrderByDescending(x => x.Score).ThenBy(x => x.When).ToList();
			int score = Int(r["score"]);
			Func<ulong, int> best = id => board.Where(x => x.SteamId == id).Select(x => x.Score).DefaultIfEmpty(int.MinValue).Max();
			int mine = best(who.SteamId);
			var alerted = new HashSet<ulong> { who.SteamId };
			DateTime now = DateTime.UtcNow;
			Action<ulong, int> alert = (to, type) =>
			{
				if (alerted.Add(to)) store.Alerts.Add(new Alert { To = to, From = who.SteamId, Type = type, SongId = song.Id, ModeId = mode.Id, When = now });
			};
			Ride top = board.FirstOrDefault();
			if (top != null && score > top.Score) alert(top.SteamId, 0);
			Ride regionTop = who.RegionId == 0 ? null : board.FirstOrDefault(x => RegionOf(x.SteamId) == who.RegionId);
			if (regionTop != null && score > regionTop.Score) alert(regionTop.SteamId, 3);
			foreach (ulong f in friends)
			{
				int theirs = best(f);
				if (theirs != int.MinValue && mine <= theirs && score > theirs) alert(f, 1);
			}
			store.Rides.Add(new Ride
			{
				SongId = song.Id, ModeId = mode.Id, SteamId = who.SteamId, Score = score, CharId = Int(r["character"]), Density = Int(r["density"]),
				Retries = Int(r["retries"]), Shape = Base64OrEmpty(r["shape"]), ScoreHistory = Base64OrEmpty(r["scorehistory"]), Version = r["version"] ?? "", When = now
			});
		}

		Reply ReportCheat(Request r)
		{
			Account caller = Caller(r);
			if (caller == null) return Denied("not logged in");
			SongRec song = store.AddSong(r["title"], r["artist"], Int(r["duration"]));
			ModeRec mode = store.ModeBySource(r["source"] ?? "", true);
			ulong cheater = ULong(r["cheatersteamid"]);
			store.CheatReports.Add(new CheatReport { Reporter = caller.SteamId, Cheater = cheater, SongId = song.Id, ModeId = mode.Id, When = DateTime.UtcNow });
			store.Save();
			return Xml(new XElement("report", new XAttribute("cheatersteamid", cheater), new XAttribute("reports", store.CheatReports.Count(c => c.Cheater == cheater))));
		}

		// Name colours on the boards: {"steamid": {"color": {"r":..,"g":..,"b":..}}}, from DIR/boardcolor.json when present.
		Reply BoardColors()
		{
			string file = store.Folder == null ? null : Path.Combine(store.Folder, "boardcolor.json");
			return Reply.Text(file != null && File.Exists(file) ? File.ReadAllText(file) : "{}", "application/json; charset=utf-8");
		}

		XElement SongRow(SongRec s, ModeRec m)
		{
			var row = new XElement("song", new XAttribute("title", Clean(s.Title)), new XAttribute("artist", Clean(s.Artist)), new XAttribute("length", Math.Max(0, s.DurationMs)),
				new XAttribute("linkURL", Clean(s.LinkUrl)), new XAttribute("streamURL", Clean(s.StreamUrl)), new XAttribute("imageURL", Clean(s.ImageUrl)));
			if (m != null)
			{
				row.Add(new XAttribute("modename", Clean(m.Name)), new XAttribute("modeid", m.Id), new XAttribute("creatorsteamid64", m.ModderId), new XAttribute("workshopid", m.WorkshopId));
			}
			return row;
		}

		XElement AlertRow(Alert a)
		{
			XElement row = SongRow(store.Song(a.SongId), store.Mode(a.ModeId) ?? new ModeRec());
			Account from = store.AccountOf(a.From);
			row.Add(new XAttribute("rivalName", Clean(from == null ? "" : from.Username)), new XAttribute("rivalSteamID", a.From),
				new XAttribute("rivalDateTime", a.When.ToString("yyyy-MM-dd HH:mm:ss")), new XAttribute("rivalAlertType", a.Type), new XAttribute("rivalComment", Clean(a.Comment)));
			return row;
		}

		static XElement SocialBoard(string name, IEnumerable<XElement> rows)
		{
			return new XElement("socialboard", new XAttribute("name", name), rows.Take(49));
		}

		IEnumerable<XElement> PopularSongs(IEnumerable<Ride> rides)
		{
			return rides.GroupBy(x => x.SongId).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Max(x => x.When)).Select(g => SongRow(store.Song(g.Key), null));
		}

		// The song of the day (head of the queue), its history (the queue), popular songs and song+mod pairs, and the caller's dethrones and challenges.
		Reply Social(Request r)
		{
			Account caller = Caller(r);
			HashSet<ulong> friends = Friends(r);
			ModeRec myMode = r["source"] == null ? null : store.ModeBySource(r["source"], false);
			var root = new XElement("socialboards");
			if (caller != null) root.Add(UserElement(caller));
			List<SongRec> sotd = store.SotdQueue.Select(store.Song).Where(s => s != null).ToList();
			root.Add(SocialBoard("songoftheday", sotd.Take(1).Select(s => SongRow(s, null))));
			root.Add(SocialBoard("songofthedayhistory", sotd.Select(s => SongRow(s, null))));
			root.Add(SocialBoard("popular", store.Rides.GroupBy(x => (x.SongId, x.ModeId)).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Max(x => x.When))
				.Select(g => SongRow(store.Song(g.Key.SongId), store.Mode(g.Key.ModeId)))));
			root.Add(SocialBoard("popularSongs", PopularSongs(store.Rides)));
			root.Add(SocialBoard("popularMyMode", myMode == null ? new XElement[0] : PopularSongs(store.Rides.Where(x => x.ModeId == myMode.Id))));
			root.Add(SocialBoard("friendsPopularSongs", PopularSongs(store.Rides.Where(x => friends.Contains(x.SteamId)))));
			List<Alert> alerts = caller == null ? new List<Alert>() : store.Alerts.Where(a => a.To == caller.SteamId).OrderByDescending(a => a.When).ToList();
			root.Add(SocialBoard("dethrones", alerts.Where(a => a.Type != 2).Select(AlertRow)));
			root.Add(SocialBoard("challenges", alerts.Where(a => a.Type == 2).Select(AlertRow)));
			store.Save();
			return Xml(root);
		}

		// A challenge to ride the given song with the given mod goes to each of the sender's friends.
		Reply Challenge(Request r)
		{
			Account caller = Caller(r);
			if (caller == null) return Denied("not logged in");
			SongRec song = store.AddSong(r["title"], r["artist"], Int(r["duration"]));
			UpdateSong(song, r);
			ModeRec mode = store.ModeBySource(r["source"] ?? "", true);
			UpdateMode(mode, r);
			HashSet<ulong> friends = Friends(r);
			friends.Remove(caller.SteamId);
			foreach (ulong f in friends)
			{
				store.Alerts.Add(new Alert { To = f, From = caller.SteamId, Type = 2, SongId = song.Id, ModeId = mode.Id, When = DateTime.UtcNow, Comment = r["comment"] ?? "" });
			}
			store.Save();
			return Xml(new XElement("challenge", new XAttribute("songid", song.Id), new XAttribute("sent", friends.Count)));
		}

		// Admins only: queue the song at the end or next, or remove it; the head of the queue is the song of the day.
		Reply SongOfTheDay(Request r)
		{
			Account caller = Caller(r);
			if (caller == null) return Denied("not logged in");
			if (!options.Admins.Contains(caller.SteamId)) return Denied("not an admin");
			SongRec song = store.Song(Int(r["sotdsongid"])) ?? store.AddSong(r["title"], r["artist"], 0);
			store.SotdQueue.Remove(song.Id);
			if (r["remove"] != "1")
			{
				if (r["queuenext"] == "1") store.SotdQueue.Insert(Math.Min(1, store.SotdQueue.Count), song.Id);
				else store.SotdQueue.Add(song.Id);
			}
			store.Save();
			return Xml(new XElement("songoftheday", new XAttribute("songid", song.Id), new XAttribute("queue", string.Join(",", store.SotdQueue))));
		}

		Reply StreamCounter(Request r)
		{
			string url = r["streamURL"] ?? "", anon = r["anonid"] ?? "";
			List<string> who;
			if (!store.StreamListeners.TryGetValue(url, out who)) store.StreamListeners[url] = who = new List<string>();
			if (anon != "" && !who.Contains(anon)) who.Add(anon);
			store.Save();
			return Reply.Text(who.Count.ToString(), "text/plain; charset=utf-8");
		}

		// Featured songs: the songs of the day that stream from the web (as the game's Song class serialises), and a board per song of the day.
		Reply Radio()
		{
			var root = new XElement("radio");
			foreach (SongRec s in store.SotdQueue.Select(store.Song).Where(s => s != null))
			{
				if (s.StreamUrl != "" && !s.StreamUrl.StartsWith("youtube:", StringComparison.OrdinalIgnoreCase))
				{
					root.Add(new XElement("Song", new XElement("Name", Clean(s.Title)), new XElement("artist", new XElement("Name", Clean(s.Artist))),
						new XElement("Path", "sc:" + Clean(s.StreamUrl)), new XElement("specialPath", Clean(s.StreamUrl)), new XElement("DurationSeconds", s.DurationMs / 1000f),
						new XElement("durationMilliseconds", (uint)Math.Max(0, s.DurationMs)), new XElement("Link", Clean(s.LinkUrl)), new XElement("pictureUrl", Clean(s.ImageUrl))));
				}
				var board = new XElement("Leaderboard", new XElement("songName", Clean(s.Title)), new XElement("artistName", Clean(s.Artist)), new XElement("songDurationMS", s.DurationMs));
				ModeRec m = store.Rides.Where(x => x.SongId == s.Id).GroupBy(x => x.ModeId).OrderByDescending(g => g.Count()).Select(g => store.Mode(g.Key)).FirstOrDefault();
				if (m != null)
				{
					board.Add(new XElement("modDir", Clean(m.ModderId != 0 ? m.ModderId + "/" + m.Name : m.Name)), new XElement("modName", Clean(m.Name)),
						new XElement("workshopID", m.WorkshopId), new XElement("modeid", m.Id));
				}
				root.Add(board);
			}
			return Xml(root);
		}

		// Beat data (yash): int32 version, float32 duration, int32 n, n float32 sums; kept by video id as uploaded.
		Reply DownloadYash(Request r)
		{
			byte[] data;
			if (r["id"] == null || !store.Yash.TryGetValue(r["id"], out data)) return Reply.Text("no beat data for this id", "text/plain; charset=utf-8", 404);
			return new Reply { ContentType = "application/octet-stream", Body = data };
		}

		Reply UploadYash(Request r)
		{
			if (Caller(r) == null) return Denied("not logged in");
			byte[] data;
			if (!r.Files.TryGetValue("yash", out data) && r["yash"] != null) data = Encoding.UTF8.GetBytes(r["yash"]);
			if (string.IsNullOrEmpty(r["id"]) || data == null || data.Length < 12) return Reply.Text("missing id or yash", "text/plain; charset=utf-8", 400);
			int n = BitConverter.ToInt32(data, 8);
			if (n < 0 || n > (data.Length - 12) / 4) return Reply.Text("bad yash", "text/plain; charset=utf-8", 400);
			store.Yash[r["id"]] = data;
			store.YashRequests.Remove(r["id"]);
			store.Save();
			return Reply.Text("ok", "text/plain; charset=utf-8");
		}

		// A request to render a video's beat data; nothing renders here, so it stays queued until someone uploads that id.
		Reply YashGen(Request r)
		{
			if (string.IsNullOrEmpty(r["apiKey"]) || !store.Accounts.Any(a => a.ApiKey == r["apiKey"])) return Reply.Text("{\"error\":\"invalid apiKey\"}", "application/json", 403);
			string url = r["youtube"] ?? "";
			int q = url.IndexOf('?');
			string id = q < 0 ? null : HttpUtility.ParseQueryString(url.Substring(q))["v"];
			if (string.IsNullOrEmpty(id)) return Reply.Text("{\"error\":\"no video id\"}", "application/json", 400);
			bool done = store.Yash.ContainsKey(id);
			if (!done && !store.YashRequests.Contains(id)) store.YashRequests.Add(id);
			store.Save();
			return Reply.Text("{\"status\":\"" + (done ? "done" : "queued") + "\",\"id\":\"" + HttpUtility.JavaScriptStringEncode(id) + "\"}", "application/json");
		}
	}
}
