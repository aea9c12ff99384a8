/*
 * Keeps a local SQLite music library behind a lazily created singleton. The database file is
 * copied from streaming assets when it is missing, read wholly into a MemoryStream, opened from
 * that stream and upgraded in place, and Save writes the stream back to disk. Songs, artists,
 * album-art thumbnails, modes, skins, "youtube:" entries in scsongs and local high scores each go
 * through prepared SQLiteQuery fields that are built on first use and Reset after stepping, so the
 * next caller can bind them again. Read paths turn rows into Song objects through
 * ExtractSongsFromQuery, which also fills the in-memory album-art cache shared with CacheArt and
 * GetCachedArt.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

public class ASDatabase
{

	/// <summary>
	/// Connection to the in-memory copy of the database. It is null after Shutdown or when
	/// initialization failed twice, and many public methods return an empty result in that case.
	/// </summary>
	SQLiteDB db;
	/// <summary>
	/// Each prepared statement is created on first use and reused afterwards. A caller binds its
	/// parameters, steps it, then calls Reset, so the next caller starts from a clean statement
	/// with no leftover rows or bindings.
	/// </summary>
	SQLiteQuery songSelect;
	SQLiteQuery songInsert;
	SQLiteQuery artistSelect;
	SQLiteQuery artistSelectByID;
	SQLiteQuery artistInsert;
	SQLiteQuery songPlayTimeUpdate;
	SQLiteQuery recentSongsSelect;
	SQLiteQuery randomSongsSelect;
	SQLiteQuery songCounter;
	SQLiteQuery songByID;
	SQLiteQuery selectSongFromFullpath;

	/// <summary>
	/// The modes and skins tables key rows by a lowercased relative path in column name, and their
	/// rating column holds the Unix time of the last play.
	/// </summary>
	SQLiteQuery addMode;
	SQLiteQuery findModeByRelPath;

	SQLiteQuery addSkin;
	SQLiteQuery findSkinByRelPath;

	SQLiteQuery updateModePlayTime;
	SQLiteQuery updateSkinPlayTime;

	SQLiteQuery getModesByPlayRecency;
	SQLiteQuery getSkinsByPlayRecency;

	/// <summary>
	/// These statements address the scsongs table, whose rows are found by the downloadurl column
	/// rather than by songid.
	/// </summary>
	SQLiteQuery songSelectsc;
	SQLiteQuery songAddsc;
	SQLiteQuery songPlayTimeUpdatesc;
	SQLiteQuery setSongRatingsc;
	SQLiteQuery setSongRating;

	/// <summary>
	/// Holds every byte of the database file. The SQLite connection reads and writes this stream,
	/// and Save persists its contents to filename.
	/// </summary>
	MemoryStream dbStream;
	/// <summary>
	/// Full path of the on-disk database, chosen by OneTimeInit from the first writable cache
	/// folder.
	/// </summary>
	string filename;

	/// <summary>
	/// One row of ls_rides, as returned by GetLocalScores.
	/// </summary>
	public struct LocalScore
	{
		public string username;
		public int score;
		public LocalScore(string s, int i)
		{
			username = s;
			score = i;
		}

	};

	/// <summary>
	/// Shared hash providers, created on the first call to GetImageHash or GetMD5Hash.
	/// </summary>
	static SHA1CryptoServiceProvider sha1;
	static int timesCalledGetImageHash;
	static MD5CryptoServiceProvider md5;

	/// <summary>
	/// Texture caches keyed by GetImageHash of the original image bytes. accessTime is a Unix time
	/// in seconds, refreshed on every hit, and only bigArts is trimmed by it.
	/// </summary>
	Dictionary<string, AlbumArt> bigArts;
	Dictionary<string, AlbumArt> smallArts;
	public struct AlbumArt
	{
		public Texture2D image;
		public long accessTime;
	}

	/// <summary>
	/// Argument bundle for WorkerThreadResizeTexture, passed through DoWorkEventArgs.Argument.
	/// </summary>
	struct TexResizeData
	{
		public int oldWidth;
		public int oldHeight;
		public Color[] oldPixels;
		public int newWidth;
		public int newHeight;
		public int processorCount;
		public Color[] newPixels;
	}

	SQLiteQuery selectImageFromHash;
	SQLiteQuery insertImageFromHash;
	SQLiteQuery updateSongwithImageid;

	SQLiteQuery songUpdate;

	System.ComponentModel.BackgroundWorker texResizeWorker;
	/// <summary>
	/// Cleared by DoneWorkerThreadResizingTexture once the background resize finishes.
	/// </summary>
	static bool texResizeWorkerBusy;
	static Color[] threadAccessedPixelsOld;
	/// <summary>
	/// Output buffer written by WorkerThreadResizeTexture. It is static because the worker callback
	/// is static.
	/// </summary>
	static Color[] threadAccessedPixelsNew;


	/// <summary>
	/// Value of Time.realtimeSinceStartup at the previous ShouldYield_UpdateYieldTimeIfSo check.
	/// AddSongAsync resets it when it starts.
	/// </summary>
	float lastYieldTime;

	SQLiteQuery selectImageStuff;

	SQLiteQuery selectSongFromNameAndArtistID;
	SQLiteQuery selectSongFromSearchname;
	SQLiteQuery songUpdateSearchnameWithSongID;
	/// <summary>
	/// Shared SQL text so that GetSongArtistID, AddSongAsync and GetCachedSong(fullpath) all build
	/// the same path lookup when each is the first to need it.
	/// </summary>
	string str_selectSongFromFullpath = "SELECT * FROM songs where path = ?";
	/// <summary>
	/// Cleared by GetCachedSong(fullpath) just before it extracts rows, and set by
	/// ExtractSongsFromQuery when a row has a non-empty searchname. Other callers never clear it,
	/// so it only has meaning right after that reset.
	/// </summary>
	bool searchNameFoundInSongSqliteQuery;

	SQLiteQuery SelectSongsByTitle;
	SQLiteQuery SelectArtistByName;
	SQLiteQuery SelectSongsBySearchname;

	SQLiteQuery selectMaxSongid;
	SQLiteQuery recentSongsSelectsc;
	SQLiteQuery favoriteSongsSelectsc;
	SQLiteQuery favoriteSongsSelect;

	/// <summary>
	/// Statements for the local-score tables ls_usernames, ls_ridetypes and ls_rides.
	/// </summary>
	SQLiteQuery ls_usernameSelect;
	SQLiteQuery ls_usernameInsert;
	SQLiteQuery ls_getAllLocalUsernames;
	SQLiteQuery ls_ridetypeSelect;
	SQLiteQuery ls_ridetypeInsert;
	SQLiteQuery ls_getExistingLocalRide;
	SQLiteQuery ls_insertLocalRide;
	SQLiteQuery ls_updateLocalRide;
	SQLiteQuery getLocalScores;

	static ASDatabase _instance = null;

	/// <summary>
	/// The first access builds the object. The constructor assigns _instance itself, so the result
	/// of new is discarded here, and the whole of OneTimeInit, including its file I/O, runs
	/// synchronously inside this getter.
	/// </summary>
	public static ASDatabase instance
	{
		get
		{
			if (_instance == null)
			{
				new ASDatabase();
			}
			return _instance;
		}
	}

	/// <summary>
	/// Size limit for bigArts. shrinkBigArtCacheIfNeeded lowers it to 20 for the rest of the
	/// session once the low-memory flag is seen.
	/// </summary>
	int maxCachedArtCount = 100;
	/// <summary>
	/// Thumbnails larger than this in either dimension are scaled down to a square of this size
	/// before they are PNG-encoded and stored.
	/// </summary>
	int cachedLocalSongImagesPreferredSize = 32;//save RAM with really tiny cached local song images.
	/// <summary>
	/// When false, AddSongAsync stores 0 as filemodifiedtime and skips storing images entirely.
	/// </summary>
	public static bool cacheImagesDuringDriveScans = true;
	/// <summary>
	/// While true, GetSongArtistID always looks songs up by path and never by name and duration.
	/// </summary>
	bool ignoreDBSongDurations = true;

	/// <summary>
	/// Pair of row ids returned by GetSongArtistID, where -1 means not found.
	/// </summary>
	struct SongArtistID
	{
		public int songid;
		public int artistid;
	}

	/// <summary>
	/// A second construction only logs and returns, so that extra object never initializes.
	/// _instance is set only after OneTimeInit returns.
	/// </summary>
	public ASDatabase()
	{
		if (_instance != null)
		{
			Logger.LogError("ASDatabase.cs DOH: tried to create a second singleton");
			return;
		}
		OneTimeInit();

		_instance = this;
	}

    /// <summary>
    /// Closes the connection without calling Save, so call Save first to keep any in-memory
    /// changes.
    /// </summary>
    public void Shutdown()
    {
        if (db != null)
        {
            db.Close();
            db = null;
        }
    }

	/// <summary>
	/// Writes a 20-byte file (five floats of four bytes each) into the folder and deletes it again.
	/// The result is false only when the write fails; a failed delete is logged and does not change
	/// it.
	/// </summary>
	public static bool TestPathForWriting(string testPathWithoutFile)
	{
		string testFile = Path.Combine(testPathWithoutFile, "audiosurftestfile.bin");
		bool success = true;
		try
		{
			using (var stream = new FileStream(testFile, FileMode.Create, FileAccess.Write))
			{
				float[] floatArray = new float[] { 8, 0, 0, 8, 5 };
				byte[] bytes = new System.Byte[floatArray.Length * 4];//sizeof(Single) = 4
				Buffer.BlockCopy(floatArray, 0, bytes, 0, bytes.Length);

				stream.Write(bytes, 0, bytes.Length);
			}
		}
		catch (Exception e)
		{
			success = false;
			Logger.LogError("trouble writing test file: " + testFile + " EXCEPTION:" + e);
		}

		try
		{
			File.Delete(testFile);
			return success;
		}
		catch (Exception e2)
		{
			Logger.Log("ASDB exception:" + e2);
			return success;
		}
	}

	/// <summary>
	/// Picks a path, copies in the template database if needed, loads it into dbStream, then adds
	/// any missing columns, indexes and tables. On any failure it calls itself once more with
	/// forceDBCreateFresh set, and a second failure leaves db and dbStream null.
	/// </summary>
	void OneTimeInit(bool forceDBCreateFresh=false)
	{
		string dbName = "AudiosurfMusicLibrary.aml";
        // The preferred location is Application.dataPath/cache/db. The fallback below uses
        // persistentDataPath, and its CreateDirectory is not wrapped, so an exception there
        // propagates out of the constructor.
        filename = Path.Combine(Application.dataPath, "cache");
        filename = Path.Combine(filename, "db");//place DB among cache files semantically
        try { Directory.CreateDirectory(filename); }
        catch (Exception e) { Logger.Log("trouble creating db path:" + e.ToString()); }

        if (TestPathForWriting(filename))
        {
            filename = Path.Combine(filename, dbName);
		}
		else
		{
			string failRecoveryPath = Path.Combine(Application.persistentDataPath, "cache");
			failRecoveryPath = Path.Combine(failRecoveryPath, "db");
			Directory.CreateDirectory(failRecoveryPath);
			filename = Path.Combine(failRecoveryPath, dbName);
			Logger.LogError("failed writing to DB path. trying alternate path: " + filename);
		}
				
		
		// This flag is set by HandleCorruptedDatabase in an earlier session. It is cleared before
		// the fresh copy is made, so one detection causes exactly one reset.
		if (PlayerPrefs.GetInt("db needs reset", 0) > 0)
		{
			PlayerPrefs.SetInt("db needs reset", 0);
			Debug.Log("forcing fresh DB. Corruption detected on last gameplay session");
			forceDBCreateFresh = true;
		}
		
		// The non-short-circuit | evaluates both sides but gives the same result as ||.
		if (!File.Exists(filename) | forceDBCreateFresh)
		{
			byte[] db = null;
			WWW fileReader = null;
			//android file from stream assets
			fileReader = new WWW("file://" + Application.streamingAssetsPath + "/" + dbName);
			while (!fileReader.isDone) { }
			if (fileReader.error == null || fileReader.error == "")
			{
				db = fileReader.bytes;
				if (db != null)
				{
					try
					{
						using (var stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
						{
							stream.Write(db, 0, db.Length);
						}
					}
					catch (Exception dberr)
					{
						// this. is needed because the local byte array named db hides the
						// connection field.
						this.db = null;
						Logger.LogError("Sqlite creation problem. " + dberr.ToString());
					}
				}
			}
			else
			{
				Logger.LogError("unable to load default sqlite database file");
			}
			fileReader.Dispose();
		}

		bool fail = false;

		try
		{
			// From here on, all changes happen in dbStream. Nothing reaches the file on disk until
			// Save runs.
			var db = System.IO.File.ReadAllBytes(filename);

			dbStream = new MemoryStream();
			dbStream.Write(db, 0, db.Length);

			this.db = new SQLiteDB();
			this.db.OpenStream("memdb", dbStream);
		}
		catch (Exception dberr)
		{
			db = null;
			fail = true;
			Logger.LogError("Sqlite creation error. " + dberr.ToString());
		}


		if (!fail)
		{
			SQLiteQuery sql = null;
			try
			{
				sql = new SQLiteQuery(db, "PRAGMA table_info(songs)");
			}
			catch (Exception e)
			{
				Logger.LogError(e.ToString());
				fail = true;
			}

			if (!fail)
			{
				try
				{
					//columns we MAY have in the table, since we've added to its schema
					bool haveLastPlayTime = false;
					bool haveLastModifiedTime = false;
					bool haveImageID = false;
					bool haveSearchname = false;
					bool haveRatingColumn = false;

					while (sql.Step())
					{
						string columnName = sql.GetString("name");

						if (columnName == "lastplaytime")
						{
							haveLastPlayTime = true;
						}

						if (columnName == "imageid")
						{
							haveImageID = true;
						}

						if (columnName == "filemodifiedtime")
						{
							haveLastModifiedTime = true;
						}

						if (columnName == "searchname")
						{
							haveSearchname = true;
						}

						if (columnName == "rating")
						{
							haveRatingColumn = true;
						}

					}
					sql.Reset();

					if (!haveRatingColumn)
					{
						var sqlC = new SQLiteQuery(db, "ALTER TABLE songs ADD COLUMN rating NUMERIC");
						sqlC.Step();
					}
					// IF NOT EXISTS lets every index and table statement run safely on each start.
					var sqlR = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS ratingindex ON songs(rating DESC)");
					sqlR.Step();
					
					if (!haveSearchname)
					{
						var sql6 = new SQLiteQuery(db, "ALTER TABLE songs ADD COLUMN searchname TEXT");
						sql6.Step();
					}

					if (!haveLastPlayTime)
					{
						var sql2 = new SQLiteQuery(db, "ALTER TABLE songs ADD COLUMN lastplaytime INTEGER");
						sql2.Step();
					}

					if (!haveLastModifiedTime)
					{
						var sql4 = new SQLiteQuery(db, "ALTER TABLE songs ADD COLUMN filemodifiedtime INTEGER");
						sql4.Step();
					}

					if (!haveImageID)
					{
						var sql3 = new SQLiteQuery(db, "ALTER TABLE songs ADD COLUMN imageid INTEGER");
						sql3.Step();
					}

					var sql5 = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS timestampindex ON songs(lastplaytime DESC)");
					sql5.Step();

					var sql6c = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS songpath ON songs(path ASC)");
					sql6c.Step();

					var sql6d = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS songname ON songs(name ASC)");
					sql6d.Step();

					var sql6f = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS songsearchname ON songs(searchname ASC)");
					sql6f.Step();

					var sql6e = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS artistname ON artists(name ASC)");
					sql6e.Step();

					var sql6g = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS songartistid ON songs(artistid ASC)");
					sql6g.Step();

					// Each images row pairs the Base64 SHA-1 of a song's embedded art
					// (bigimagehash) with a PNG thumbnail in small. songs.imageid links to it, so
					// songs sharing the same art share one row.
					var sql7 = new SQLiteQuery(db, "CREATE TABLE IF NOT EXISTS images(imageid INTEGER PRIMARY KEY, bigimagehash TEXT, small BLOB, big BLOB)");
					sql7.Step();

					//modes
					var sqlM2 = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS modeplaytimeindex ON modes(rating DESC)");
					sqlM2.Step();
					//skins
					var sqlM3 = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS skinplaytimeindex ON skins(rating DESC)");
					sqlM3.Step();

					// scsongs stores streamed entries keyed by downloadurl. lastplaytime and
					// rating are used the same way as in songs.
					var sqlSC = new SQLiteQuery(db, "CREATE TABLE IF NOT EXISTS scsongs(songid INTEGER PRIMARY KEY, name TEXT, artist TEXT, duration NUMERIC, downloadurl TEXT, imageurl TEXT, linkurl TEXT, playcount NUMERIC, rating NUMERIC, lastplaytime INTEGER)");
					sqlSC.Step();
					var sqlSC2 = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS sctimestampindex ON scsongs(lastplaytime DESC)");
					sqlSC2.Step();
					var sqlSC3 = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS scdownloadurlindex ON scsongs(downloadurl ASC)");
					sqlSC3.Step();

					var sqlSC4 = new SQLiteQuery(db, "CREATE INDEX IF NOT EXISTS ratingindex ON scsongs(rating DESC)");
					sqlSC4.Step();


					// ls_rides stores the username as text and links to ls_ridetypes by
					// ridetypeid.
					var sqlLS = new SQLiteQuery(db, "CREATE TABLE IF NOT EXISTS ls_usernames(usernameid INTEGER PRIMARY KEY, username TEXT)");
					sqlLS.Step();
					var sqlLS2 = new SQLiteQuery(db, "CREATE TABLE IF NOT EXISTS ls_ridetypes(ridetypeid INTEGER PRIMARY KEY, title TEXT, artist TEXT, mode TEXT)");
					sqlLS2.Step();
					var sqlLS3 = new SQLiteQuery(db, "CREATE TABLE IF NOT EXISTS ls_rides(rideid INTEGER PRIMARY KEY, ridetypeid NUMBER, username TEXT, score NUMBER)");
					sqlLS3.Step();
				}
				catch (Exception e)
				{
					Logger.LogError(e.ToString());
					fail = true;
				}
			}
		}

		// The retry is a fresh copy of the template database, which discards the corrupt or
		// unreadable file.
		if (fail)
		{
			if (!forceDBCreateFresh)
			{
				OneTimeInit(true);
				return;
			}
			else
			{
				Logger.LogError("cannot create working sqlite database. abort.");
				db = null;
				dbStream = null;
			}
		}
	}

	void OnDisable()
	{
		Save();
	}

	/// <summary>
	/// Overwrites the whole file with the current stream contents. Failures are only logged, and
	/// nothing happens when initialization left dbStream null.
	/// </summary>
	public void Save()
	{
		if (dbStream != null)
		{
			try
			{
				File.WriteAllBytes(filename, dbStream.ToArray());
			}
			catch (Exception ex)
			{
				Logger.LogError(ex.Message);
			}
		}
	}

	/// <summary>
	/// Exact-match lookup on artists.name. Returns -1 when the name is absent or the query throws,
	/// and never inserts.
	/// </summary>
	int GetArtistID_DontInsert(string name)
	{
		int artistid = -1;
		try
		{
			if (artistSelect == null) artistSelect = new SQLiteQuery(db, "SELECT * FROM artists WHERE name=?");
			artistSelect.Bind(name);
			if (artistSelect.Step())
			{
				artistid = artistSelect.GetInteger("artistid");
			}
			artistSelect.Reset();
			return artistid;
		}
		catch (Exception e) { Debug.LogWarning("Error trying to find artist name in library:" + e); return artistid; }
	}

	/// <summary>
	/// Returns the existing artist id, or inserts the artist and returns the new rowid. Returns -1
	/// if the insert throws.
	/// </summary>
	int GetArtistID(Song theSong)
	{
		int artistid = GetArtistID_DontInsert(theSong.artist.Name);

		if (artistid < 0)
		{
			try
			{
				if (artistInsert == null) artistInsert = new SQLiteQuery(db, "INSERT INTO artists (name) VALUES (?)");
				artistInsert.Bind(theSong.artist.Name);
				artistInsert.Step();
				artistid = (int)db.LastInsertRowId();
				artistInsert.Reset();
				return artistid;
			}
			catch (Exception e) { Debug.LogWarning("Error trying to add artist to library:" + e); return artistid; }
		}
		else
			return artistid;
	}

	/// <summary>
	/// Returns 0 when there is no connection or the count fails. A "malformed" SQLite error marks
	/// the database for recreation on the next launch.
	/// </summary>
	public int GetSongCount()
	{
		if (db == null)
		{
			return 0;
		}
		if (songCounter == null)
			songCounter = new SQLiteQuery(db, "SELECT COUNT(*) AS n FROM songs;");

		int count = 0;
		try
		{
			if (songCounter.Step() && !songCounter.IsNULL("n"))
				count = songCounter.GetInteger("n");
		}
		catch (Exception e)
		{
			string exc = e.ToString();
			Debug.LogError(exc);
			if (exc.Contains("database disk image is malformed"))
			{
				HandleCorruptedDatabase();
			}
		}
		songCounter.Reset();
		return count;
	}

    /// <summary>
    /// Always resolves the artist through GetArtistID, so an unknown artist is inserted even when
    /// no song row is found. songid stays -1 if there is no match.
    /// </summary>
    SongArtistID GetSongArtistID(Song theSong, bool searchByPath = true)
    {
		if (ignoreDBSongDurations)
		{
			searchByPath = true;
		}

        SongArtistID ret;
        ret.songid = -1;
        ret.artistid = -1;

        if (theSong == null)
        {
            return ret;
        }

        int artistid = GetArtistID(theSong);
        int songid = -1;
        if (artistid >= 0)
        {
			if (searchByPath)
			{
				if (selectSongFromFullpath == null)
				{
					selectSongFromFullpath = new SQLiteQuery(db, str_selectSongFromFullpath);
				}
				selectSongFromFullpath.Bind(theSong.Path);
				if (selectSongFromFullpath.Step() && !selectSongFromFullpath.IsNULL("songid"))
					songid = selectSongFromFullpath.GetInteger("songid");
				selectSongFromFullpath.Reset();
			}
			else//searchByName
			{
				if (songSelect == null)
				{
					songSelect = new SQLiteQuery(db, "SELECT * FROM songs WHERE artistid=? AND name=? AND duration=?");
				}
				songSelect.Bind(artistid);
				songSelect.Bind(theSong.Name);
				// Durations are compared as whole seconds. For example, 215.6 s rounds to 216 and
				// must equal the stored value exactly.
				songSelect.Bind(Mathf.RoundToInt(theSong.DurationSeconds));
				if (songSelect.Step() && !songSelect.IsNULL("songid"))
					songid = songSelect.GetInteger("songid");
				songSelect.Reset();
			}
        }

        ret.artistid = artistid;
        ret.songid = songid;
        return ret;
    }

	/// <summary>
	/// The name column holds the lowercased relative path. A new row gets the current time as its
	/// rating, so a mode seen for the first time already counts as recently played.
	/// </summary>
	int GetOrAddModeID(ModeSelect.Mode mode)
	{
		string relPath = mode.relativePath.ToLower();

		long time = SteamWorkshop.GetCurrentUnixTimestampSeconds();
		int modeid = -1;

		if (findModeByRelPath == null)
		{
			findModeByRelPath = new SQLiteQuery(db, "SELECT * from modes WHERE name=?");
		}
		findModeByRelPath.Bind(relPath);
		if (findModeByRelPath.Step() && !findModeByRelPath.IsNULL("modeid"))
		{
			modeid = findModeByRelPath.GetInteger("modeid");
		}
		findModeByRelPath.Reset();

		if (modeid < 0)
		{
			if (addMode == null)
			{
				addMode = new SQLiteQuery(db, "INSERT INTO modes (name,rating) VALUES (?,?)");
			}

			addMode.Bind(relPath);
			addMode.Bind(time);
			addMode.Step();

			modeid = (int)db.LastInsertRowId();

			addMode.Reset();
		}

		return modeid;
	}

	int GetOrAddSkinID(string skinRelPath)
	{
		// Extra slashes are cleaned before lowercasing, so differently slashed or cased spellings
		// of one skin path map to one row.
		skinRelPath = CodeEditor.CleanupPath_RemoveExtraSlashes(skinRelPath);
		skinRelPath = skinRelPath.ToLower();
		long time = SteamWorkshop.GetCurrentUnixTimestampSeconds();
		int skinid = -1;

		if (findSkinByRelPath == null)
		{
			findSkinByRelPath = new SQLiteQuery(db, "SELECT * from skins WHERE name=?");
		}
		findSkinByRelPath.Bind(skinRelPath);
		if (findSkinByRelPath.Step() && !findSkinByRelPath.IsNULL("skinid"))
		{
			skinid = findSkinByRelPath.GetInteger("skinid");
		}
		findSkinByRelPath.Reset();

		if (skinid < 0)
		{
			if (addSkin == null)
			{
				addSkin = new SQLiteQuery(db, "INSERT INTO skins (name,rating) VALUES (?,?)");
			}

			addSkin.Bind(skinRelPath);
			addSkin.Bind(time);
			addSkin.Step();

			skinid = (int)db.LastInsertRowId();

			addSkin.Reset();
		}

		return skinid;
	}

	/// <summary>
	/// Stamps the same current time on the song, the mode and the skin. Built-in songs skip all
	/// three updates. UpdateSongPlayTime calls Save before the mode and skin updates below, so
	/// those two stay in memory until the next Save.
	/// </summary>
	public void RecordRideSettings(Song theSong, ModeSelect.Mode mode, string skinRelPath)
	{
		if (db == null || theSong.isBuiltIn)
		{
			return;
		}

		long time = SteamWorkshop.GetCurrentUnixTimestampSeconds();
		UpdateSongPlayTime(theSong);
		int modeid = GetOrAddModeID(mode);
		int skinid = GetOrAddSkinID(skinRelPath);


		if (updateModePlayTime == null)
		{
			updateModePlayTime = new SQLiteQuery(db, "UPDATE modes SET rating=? WHERE modeid=?");
		}
		updateModePlayTime.Bind(time);
		updateModePlayTime.Bind(modeid);
		updateModePlayTime.Step();
		updateModePlayTime.Reset();

		if (updateSkinPlayTime == null)
		{
			updateSkinPlayTime = new SQLiteQuery(db, "UPDATE skins SET rating=? WHERE skinid=?");
		}
		updateSkinPlayTime.Bind(time);
		updateSkinPlayTime.Bind(skinid);
		updateSkinPlayTime.Step();
		updateSkinPlayTime.Reset();
	}

	/// <summary>
	/// Returns up to maxCount mode paths, newest play first. The list is empty when there is no
	/// connection.
	/// </summary>
	public List<string> GetModeRelativePathsSortedByPlayRecency(int maxCount)
	{
		List<string> modes = new List<string>();

		if (db == null)
		{
			return modes;
		}
		if (getModesByPlayRecency == null)
		{
			getModesByPlayRecency = new SQLiteQuery(db, "SELECT * FROM modes ORDER BY rating DESC LIMIT ?");
		}
		getModesByPlayRecency.Bind(maxCount);
		while (getModesByPlayRecency.Step())
		{
			modes.Add(getModesByPlayRecency.GetString("name"));
		}
		getModesByPlayRecency.Reset();
		return modes;
	}

	/// <summary>
	/// Cleaned paths are deduplicated, so the result can be shorter than maxCount when stored names
	/// differ only in slashes.
	/// </summary>
	public List<string> GetSkinRelativePathsSortedByPlayRecency(int maxCount)
	{
		List<string> skins = new List<string>();

		if (db == null)
		{
			return skins;
		}
		if (getSkinsByPlayRecency == null)
		{
			getSkinsByPlayRecency = new SQLiteQuery(db, "SELECT * FROM skins ORDER BY rating DESC LIMIT ?");
		}
		getSkinsByPlayRecency.Bind(maxCount);
		while (getSkinsByPlayRecency.Step())
		{
			string add = CodeEditor.CleanupPath_RemoveExtraSlashes(getSkinsByPlayRecency.GetString("name"));
			if (!skins.Contains(add))
			{
				skins.Add(add);
			}
		}
		getSkinsByPlayRecency.Reset();
		return skins;
	}

	/// <summary>
	/// Takes the identifier from iOS_uniqueID first, then from specialPath, and accepts only values
	/// starting with "youtube:" in any case; any other song returns without changes. The identifier
	/// serves as name, artist and downloadurl of a new row.
	/// </summary>
	void UpdateSongPlayTimeSoundCloud(Song theSong, bool markAsFavorite = false)
	{
		string specialUniqueDownloadIdentifier = null;
		if (!string.IsNullOrEmpty(theSong.iOS_uniqueID) && theSong.iOS_uniqueID.ToLower().StartsWith("youtube:"))
		{
			specialUniqueDownloadIdentifier = theSong.iOS_uniqueID;
		}
		else if (!string.IsNullOrEmpty(theSong.specialPath) && theSong.specialPath.ToLower().StartsWith("youtube:"))
		{
			specialUniqueDownloadIdentifier = theSong.specialPath;
		}

		if (specialUniqueDownloadIdentifier == null) return;

		if (songSelectsc == null)
		{
			songSelectsc = new SQLiteQuery(db, "SELECT * FROM scsongs WHERE downloadurl=?");
		}

		int songid = -1;
		songSelectsc.Bind(specialUniqueDownloadIdentifier);
		if (songSelectsc.Step() && !songSelectsc.IsNULL("songid"))
		{
			songid = songSelectsc.GetInteger("songid");
		}
		
		songSelectsc.Reset();

		if (songid < 0)
		{
			if (songAddsc == null)
			{
				songAddsc = new SQLiteQuery(db, "INSERT INTO scsongs (name,artist,duration,downloadurl,imageurl,linkurl) VALUES (?,?,?,?,?,?)");
			}
			songAddsc.Bind(specialUniqueDownloadIdentifier);//use the same for both name and URL. sorry
			songAddsc.Bind(specialUniqueDownloadIdentifier);
			// A new row gets this fixed duration and empty imageurl and linkurl.
			songAddsc.Bind(6666.0);
			songAddsc.Bind(specialUniqueDownloadIdentifier);
			songAddsc.Bind(string.Empty);
			songAddsc.Bind(string.Empty);
			songAddsc.Step();

			songid = (int)db.LastInsertRowId();

			songAddsc.Reset();

		}

		// The update matches by downloadurl, so it covers both the row just inserted and an
		// existing one.
		long time = SteamWorkshop.GetCurrentUnixTimestampSeconds();
		if (songPlayTimeUpdatesc == null)
		{
			songPlayTimeUpdatesc = new SQLiteQuery(db, "UPDATE scsongs SET lastplaytime=? WHERE downloadurl=?");
		}
		songPlayTimeUpdatesc.Bind(time);
		songPlayTimeUpdatesc.Bind(specialUniqueDownloadIdentifier);
		songPlayTimeUpdatesc.Step();
		songPlayTimeUpdatesc.Reset();

		if (markAsFavorite)
		{
			if (setSongRatingsc == null)
			{
				setSongRatingsc = new SQLiteQuery(db, "UPDATE scsongs SET rating=? WHERE downloadurl=?");
			}
			// Any rating above 0 counts as a favorite, which is what GetFavoriteSongs filters on.
			setSongRatingsc.Bind(1);//something > 0 means favorite
			setSongRatingsc.Bind(specialUniqueDownloadIdentifier);
			setSongRatingsc.Step();
			setSongRatingsc.Reset();
		}

		Save();
	}

	/// <summary>
	/// Marks the song as a favorite and also records a play at the current time.
	/// </summary>
	public void AddSongToFavorites(Song theSong)
	{
		UpdateSongPlayTime(theSong, true);
	}

	/// <summary>
	/// Any non-empty specialPath sends the song to the scsongs path. A local song whose path has no
	/// row is left alone and Save is not called.
	/// </summary>
	void UpdateSongPlayTime(Song theSong, bool markAsFavorite=false)
	{
		if (!string.IsNullOrEmpty(theSong.specialPath))
		{
			UpdateSongPlayTimeSoundCloud(theSong, markAsFavorite);
			return;
		}

		SongArtistID songArtistID = GetSongArtistID(theSong);

		int songid = songArtistID.songid;
		if (songid < 0)
		{
			return;
		}

		if (markAsFavorite)
		{
			if (setSongRating == null)
			{
				setSongRating = new SQLiteQuery(db, "UPDATE songs SET rating=? WHERE songid=?");
			}
			setSongRating.Bind(1);//something > 0 means favorite
			setSongRating.Bind(songid);
			setSongRating.Step();
			setSongRating.Reset();
		}

		long time = SteamWorkshop.GetCurrentUnixTimestampSeconds();
		if (songPlayTimeUpdate == null)
		{
			songPlayTimeUpdate = new SQLiteQuery(db, "UPDATE songs SET lastplaytime=? WHERE songid=?");
		}
		songPlayTimeUpdate.Bind(time);
		songPlayTimeUpdate.Bind(songid);
		songPlayTimeUpdate.Step();

		songPlayTimeUpdate.Reset();

		Save();
	}

	/// <summary>
	/// Hashes with SHA-1 and Base64-encodes the 20-byte digest into a 28-character string. This
	/// string keys both images.bigimagehash and the art caches.
	/// </summary>
	public static string GetImageHash(byte[] bs)
	{
		if (sha1 == null)
		{
			sha1 = new SHA1CryptoServiceProvider();
		}

		return Convert.ToBase64String(sha1.ComputeHash(bs));
	}

	/// <summary>
	/// Returns the Base64 form of the 16-byte MD5 digest, which is a 24-character string.
	/// </summary>
	public static string GetMD5Hash(byte[] bs)
	{
		if (md5 == null)
		{
			md5 = new MD5CryptoServiceProvider();
		}

		return Convert.ToBase64String(md5.ComputeHash(bs));
	}

	/// <summary>
	/// Once bigArts holds more than the limit, evicts the 10 entries with the oldest accessTime,
	/// destroying their textures. For example, with a limit of 100, adding entry 101 leaves 91.
	/// Resources.UnloadUnusedAssets runs on every call, even when nothing is evicted.
	/// </summary>
	void shrinkBigArtCacheIfNeeded()
	{
		if (Start_GetActiveController.lowSystemMem)
		{
			maxCachedArtCount = 20;
		}

		//only big arts
		if (bigArts.Count > maxCachedArtCount)
		{
			//need to shrink by some count, don't constantly re-shrink by one, reclaim 10 of them
			for (int reclaims = 0; reclaims < 10; reclaims++)
			{
				//find least used image as of right now
				string leastRecentKey = string.Empty;
				// Starting 20 seconds past now makes any entry stamped by the same clock a
				// candidate. leastRecentKey stays empty only when the dictionary is empty.
				long leastRecentTime = SteamWorkshop.GetCurrentUnixTimestampSeconds() + 20;
				foreach (var kvp in bigArts)
				{
					if (kvp.Value.accessTime < leastRecentTime)
					{
						leastRecentTime = kvp.Value.accessTime;
						leastRecentKey = kvp.Key;
					}
				}

				//get rid of it
				if (!string.IsNullOrEmpty(leastRecentKey))
				{
					AlbumArt leastRecentImage = bigArts[leastRecentKey];
					if (leastRecentImage.image != null)
					{
						GameObject.Destroy(leastRecentImage.image);
					}
					bigArts.Remove(leastRecentKey);
				}
			}
		}
		Resources.UnloadUnusedAssets();
	}

	/// <summary>
	/// Stores a texture under its hash and stamps the current time. Replacing an entry destroys the
	/// texture it held. Trimming runs only when a new key is added to bigArts.
	/// </summary>
	public void CacheArt(string hash, Texture2D tex, bool big)
	{
		if (bigArts == null)
		{
			bigArts = new Dictionary<string, AlbumArt>();
		}
		if (smallArts == null)
		{
			smallArts = new Dictionary<string, AlbumArt>();
		}
		Dictionary<string, AlbumArt> useDict = big ? bigArts : smallArts;
		if (Application.isEditor & big && tex.width < 100)
		{
			 Debug.LogError("Trying to cache big art with width:" + tex.width);
		}

		//adjust timestamp
		if (useDict.ContainsKey(hash))
		{
			AlbumArt al = useDict[hash];
			if (al.image != null)
			{
				GameObject.Destroy(al.image);
			}
			al.image = tex;

			al.accessTime = SteamWorkshop.GetCurrentUnixTimestampSeconds();
			useDict[hash] = al;
		}
		else
		{
			AlbumArt news;
			news.accessTime = SteamWorkshop.GetCurrentUnixTimestampSeconds();
			news.image = tex;
			useDict[hash] = news;

			if (big)
			{
				shrinkBigArtCacheIfNeeded();
			}
		}
	}
    
    /// <summary>
    /// Returns the cached full-size art, or decodes it and caches it. When songFilePath is given,
    /// the bytes come from re-reading that song and imageBytes is ignored. The texture is owned by
    /// the cache and is destroyed when the cache evicts it.
    /// </summary>
    public Texture2D GetBigAlbumArt(string artHash, string songFilePath, byte[] imageBytes=null)
    {
        Texture2D tempBigTex = null;

        if (!string.IsNullOrEmpty(artHash))//found something
        {
            tempBigTex = instance.GetCachedArt(artHash, true);
            if (tempBigTex == null)//didn't see it in the temporary cache
            {
                //load full-size!
                byte[] sourceBytes = null;
                if (songFilePath != null)
                {
                    Song backgroundSong = SongBrowser_FileSystem.GetSong(songFilePath, null, false);
                    if (backgroundSong != null && backgroundSong.imagebytes != null)
                    {
                        sourceBytes = backgroundSong.imagebytes;
                    }
                }
                else if (imageBytes != null)
                {
                    sourceBytes = imageBytes;
                }

                if (sourceBytes != null)
                {
                    // The 128x128 DXT1 starting texture is replaced by LoadImage, which sets the
                    // size and format from the decoded data.
                    tempBigTex = new Texture2D(128, 128, TextureFormat.DXT1, false);//potentialy size liability. need to unload if switched etc.
                    tempBigTex.wrapMode = TextureWrapMode.Repeat;
                    ImageConversion.LoadImage(tempBigTex, sourceBytes, false);
                    instance.CacheArt(artHash, tempBigTex, true);
                }
            }
        }

        return tempBigTex;
    }

	/// <summary>
	/// A hit refreshes accessTime, so textures that are read often survive eviction. A null hash or
	/// a miss returns null.
	/// </summary>
	public Texture2D GetCachedArt(string hash, bool big)
	{
		if (hash == null) return null;

		if (bigArts == null)
		{
			bigArts = new Dictionary<string, AlbumArt>();
		}
		if (smallArts == null)
		{
			smallArts = new Dictionary<string, AlbumArt>();
		}
		Dictionary<string, AlbumArt> useDict = big ? bigArts : smallArts;

		if (useDict.ContainsKey(hash))
		{
			AlbumArt al = useDict[hash];
			al.accessTime = SteamWorkshop.GetCurrentUnixTimestampSeconds();
			useDict[hash] = al;
			return al.image;
		}

		return null;
	}


	/// <summary>
	/// Synchronous counterpart of the image part of AddSongAsync. It reuses an images row with the
	/// same hash, or builds a thumbnail, caches it in smallArts, inserts it, and then points the
	/// song's imageid at the row.
	/// </summary>
	void AddImageToSongidIfNeeded(Song theSong, int songid)
	{
		if (songid < 0 || theSong == null || theSong.imagebytes == null || db == null)
		{
			return;
		}
		byte[] smallBytes = null;
		string bigImageHash = ASDatabase.GetImageHash(theSong.imagebytes);
		int imageid = -1;

		if (!string.IsNullOrEmpty(bigImageHash))
		{
			if (selectImageFromHash == null)
			{
				selectImageFromHash = new SQLiteQuery(db, "SELECT * FROM images WHERE bigimagehash = ?");
			}

			try
			{
				selectImageFromHash.Bind(bigImageHash);
				if (selectImageFromHash.Step())
				{
					imageid = selectImageFromHash.GetInteger("imageid");

					if (!selectImageFromHash.IsNULL("small"))
					{
						smallBytes = selectImageFromHash.GetBlob("small");
					}
				}
				else//maybe add to DB, add small bytes
				{
					// The 128x128 size is only a starting point; LoadImage resizes the texture to
					// the decoded image.
					Texture2D texSmall = new Texture2D(128, 128, TextureFormat.RGB24, false);

					ImageConversion.LoadImage(texSmall, theSong.imagebytes);//album art, no compression support needed?

					//small size albumart
					int newSize = cachedLocalSongImagesPreferredSize;
					// For example, a 500x500 cover is sampled down to 32x32 pixels, while one that
					// is already 32x32 or smaller is encoded as is.
					if (texSmall.width > newSize || texSmall.height > newSize)
					{
						Color[] newColors = new Color[newSize * newSize];

						TextureScale.Bilinear(texSmall.GetPixels(),
											  ref newColors,
											  texSmall.width,
											  texSmall.height,
											  newSize,
											  newSize,
											  SystemInfo.processorCount);

						//must abandon changeability of the texture as data, or must populate it first
						texSmall.Resize(newSize, newSize);
						texSmall.SetPixels(newColors);

						texSmall.Apply();
					}

					smallBytes = texSmall.EncodeToPNG();
					CacheArt(bigImageHash, texSmall, false);

					if (insertImageFromHash == null)
					{
						insertImageFromHash = new SQLiteQuery(db, "INSERT INTO images (bigimagehash, small) VALUES (?, ?)");
					}
					insertImageFromHash.Bind(bigImageHash);
					insertImageFromHash.Bind(smallBytes);
					insertImageFromHash.Step();
					imageid = (int)db.LastInsertRowId();
					insertImageFromHash.Reset();
				}
			}
			catch (Exception e)
			{
				Debug.Log("error. failure in AddImageToSongidIfNeeded. exception:" + e.ToString());
			}

			selectImageFromHash.Reset();
		}
		else
		{
			Debug.Log("error AddImageToSongidIfNeeded hit null or empty image hash for:" + theSong.Name + " at " + theSong.Path);
		}

		if (imageid >= 0)
		{
			if (updateSongwithImageid == null)
			{
				updateSongwithImageid = new SQLiteQuery(db, "UPDATE songs SET imageid=? WHERE songid=?");
			}
			updateSongwithImageid.Bind(imageid);
			updateSongwithImageid.Bind(songid);
			updateSongwithImageid.Step();
			updateSongwithImageid.Reset();
		}
	}

	/// <summary>
	/// Background-worker body that runs the bilinear scale into the static output buffer. Any
	/// argument that is not a TexResizeData is ignored.
	/// </summary>
	public static void WorkerThreadResizeTexture(System.Object sender, System.ComponentModel.DoWorkEventArgs e)
	{
		if (e.Argument is TexResizeData)
		{
			TexResizeData d = (TexResizeData)e.Argument;
			TextureScale.Bilinear(d.oldPixels, 
								  ref threadAccessedPixelsNew, 
								  d.oldWidth, 
								  d.oldHeight, 
								  d.newWidth, 
								  d.newHeight, 
								  d.processorCount);
		}

	}

	public static void DoneWorkerThreadResizingTexture(System.Object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
	{
		texResizeWorkerBusy = false;
	}

	/// <summary>
	/// Measures the time since the previous check, not since the last yield, because lastYieldTime
	/// is updated on every call. For example, checks at 1.000 s and 1.003 s give 0.003 s, which is
	/// over 0.002 s, so it returns true.
	/// </summary>
	bool ShouldYield_UpdateYieldTimeIfSo(string desc = null)
	{
		const float maxYieldTime = 0.002f;//see the TextureScale.cs suggested values
		float yieldElapsed = Time.realtimeSinceStartup - lastYieldTime;
		lastYieldTime = Time.realtimeSinceStartup;
		if (yieldElapsed > maxYieldTime)
		{
			lastYieldTime = Time.realtimeSinceStartup;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Coroutine form of AddSong that spreads the work over frames, waiting for the end of a frame
	/// whenever a step has taken more than 2 ms. Unlike AddSong, it keeps the stored duration when
	/// the new one rounds below 1, follows cacheImagesDuringDriveScans, and clears imagebytes after
	/// storing a new thumbnail. It never calls Save.
	/// </summary>
	public IEnumerator AddSongAsync(Song theSong)
	{
		if (db == null)
		{
			yield break;
		}
		lastYieldTime = Time.realtimeSinceStartup;

		int artistid = GetArtistID(theSong);

		if (ShouldYield_UpdateYieldTimeIfSo("get artistid"))
		{
			yield return new WaitForEndOfFrame();
		}

		int songid = -1;
		int existingSongDuration = 0;

		if (selectSongFromFullpath == null)
		{
			selectSongFromFullpath = new SQLiteQuery(db, str_selectSongFromFullpath);
		}
		try
		{
			selectSongFromFullpath.Bind(theSong.Path);
			if (selectSongFromFullpath.Step())
			{
				if (!selectSongFromFullpath.IsNULL("songid"))
				{
					songid = selectSongFromFullpath.GetInteger("songid");
				}
				if (!selectSongFromFullpath.IsNULL("duration"))
				{
					existingSongDuration = selectSongFromFullpath.GetInteger("duration");
				}
			}
		}
		catch (Exception e)
		{
			Debug.Log("caught error AddSongAsync1:" + e.ToString());
		}
		selectSongFromFullpath.Reset();


		if (ShouldYield_UpdateYieldTimeIfSo("get songid"))
		{
			yield return new WaitForEndOfFrame();
		}

		if (ShouldYield_UpdateYieldTimeIfSo("nothing"))
		{
			yield return new WaitForEndOfFrame();
		}

		// Stops before touching songs when the artist could not be found or inserted.
		if (artistid < 0)
			yield break;

		//= AddSong with artistid, songid...
        var fi = new FileInfo(theSong.Path);
        long fileUpdateTime = SteamWorkshop.GetUnixTimestampSeconds(fi.LastWriteTimeUtc);

		if (ShouldYield_UpdateYieldTimeIfSo("get file mod time"))
		{
			yield return new WaitForEndOfFrame();
		}

		string searchName = GetSearchNameForSong(theSong);

		if (songid < 0)//need an insert
		{
			if (songInsert == null)
			{
				songInsert = new SQLiteQuery(db, "INSERT INTO songs (name, artistid, duration, path, filemodifiedtime, searchname) VALUES (?, ?, ?, ?, ?, ?)");
			}
			bool allOK;
			try
			{
				songInsert.Bind(theSong.Name);
				songInsert.Bind(artistid);
				songInsert.Bind(Mathf.RoundToInt(theSong.DurationSeconds));
				songInsert.Bind(theSong.Path);
				// Storing 0 makes the later GetCachedSong(fullpath) staleness check see the row as
				// older than the file and return null, so the song is validated again.
				songInsert.Bind(cacheImagesDuringDriveScans ? fileUpdateTime : 0);
                songInsert.Bind(searchName);
				songInsert.Step();
				songInsert.Reset();
				allOK = true;
			}
			catch (Exception e)
			{
				Debug.Log("caught error AddSongAsync2:" + e.ToString());
				allOK = false;
			}
			if (allOK)
			{
				songid = (int)db.LastInsertRowId();
			}
		}
		else//already in DB: update
		{
			if (songUpdate == null)
			{
				songUpdate = new SQLiteQuery(db, "UPDATE songs SET name=?, artistid=?, duration=?, filemodifiedtime=?, searchname=? WHERE songid=?");
			}
			try
			{
				songUpdate.Bind(theSong.Name);
				songUpdate.Bind(artistid);
				int duration = Mathf.RoundToInt(theSong.DurationSeconds);
				// For example, a new duration of 0.4 s rounds to 0, so the stored 180 is kept
				// instead of being overwritten.
				songUpdate.Bind(duration >= 1 ? duration : existingSongDuration);
				songUpdate.Bind(cacheImagesDuringDriveScans ? fileUpdateTime : 0);
                songUpdate.Bind(searchName);
				songUpdate.Bind(songid);
				songUpdate.Step();
				songUpdate.Reset();
			}
			catch (Exception e)
			{
				Debug.Log("caught error AddSongAsync3:" + e.ToString());
			}
		}

		if (ShouldYield_UpdateYieldTimeIfSo("insert text metadata"))
		{
			yield return new WaitForEndOfFrame();
		}

		// Nothing more is stored when image caching is off or the song carries no embedded art.
		if (!cacheImagesDuringDriveScans || theSong.imagebytes == null)
		{
			yield break;//don't store any image.
		}
		
		//Add songs to images
		string bigImageHash = ASDatabase.GetImageHash(theSong.imagebytes);
		int imageid = -1;

		if (ShouldYield_UpdateYieldTimeIfSo("get image hash"))
		{
			yield return new WaitForEndOfFrame();
		}

		byte[] smallBytes = null;
		
		if (!string.IsNullOrEmpty(bigImageHash))
		{
			if (selectImageFromHash == null)
			{
				selectImageFromHash = new SQLiteQuery(db, "SELECT * FROM images WHERE bigimagehash = ?");
			}
			
			bool foundImageMatch = false;
			try
			{
				selectImageFromHash.Bind(bigImageHash);
				foundImageMatch = selectImageFromHash.Step();
				if (foundImageMatch)
				{
					imageid = selectImageFromHash.GetInteger("imageid");
					if (!selectImageFromHash.IsNULL("small"))
					{
						smallBytes = selectImageFromHash.GetBlob("small");
					}
				}
			}
			catch (Exception e)
			{
				Debug.Log("caught error AddSongAsync4:" + e.ToString());
			}
			// A new thumbnail is built only when no images row already has this hash, so songs
			// with identical art share one row.
			if (!foundImageMatch)//maybe add to DB, add small bytes
			{
				Texture2D texSmall = new Texture2D(128, 128, TextureFormat.RGB24, false);
				ImageConversion.LoadImage(texSmall, theSong.imagebytes);
				// Frame waits between the heavy texture steps keep each frame's work small.
				yield return new WaitForEndOfFrame();
				yield return new WaitForEndOfFrame();

				//small size albumart
				int newSize = cachedLocalSongImagesPreferredSize;
				if (texSmall.width > newSize || texSmall.height > newSize)
				{
					Color[] newColors = new Color[newSize * newSize];

					TextureScale.Bilinear(texSmall.GetPixels(),
										  ref newColors,
										  texSmall.width,
										  texSmall.height,
										  newSize,
										  newSize,
										  SystemInfo.processorCount);
					
					//must abandon changeability of the texture as data, or must populate it first
					yield return new WaitForEndOfFrame();
					texSmall.Resize(newSize, newSize);
					yield return new WaitForEndOfFrame();
					yield return new WaitForEndOfFrame();
					texSmall.SetPixels(newColors);
					yield return new WaitForEndOfFrame();
					yield return new WaitForEndOfFrame();

					texSmall.Apply();
					yield return new WaitForEndOfFrame();
				}
				
				
				smallBytes = texSmall.EncodeToPNG();
				if (ShouldYield_UpdateYieldTimeIfSo("png encode"))
				{
					yield return new WaitForEndOfFrame();
				}


				if (smallBytes != null)
				{
					if (insertImageFromHash == null)
					{
						insertImageFromHash = new SQLiteQuery(db, "INSERT INTO images (bigimagehash, small) VALUES (?, ?)");
					}
					try
					{
						insertImageFromHash.Bind(bigImageHash);
						insertImageFromHash.Bind(smallBytes);
						insertImageFromHash.Step();
						imageid = (int)db.LastInsertRowId();
						insertImageFromHash.Reset();
					}
					catch (Exception e)
					{
						Debug.Log("caught error AddSongAsync5:" + e.ToString());
					}
					if (insertImageFromHash != null)
					{
						insertImageFromHash.Reset();
					}
				}

				// The full-size bytes are dropped only when a new thumbnail was made. A song
				// matching an existing row keeps its bytes.
				theSong.imagebytes = null;//app will page to disk
				GameObject.Destroy(texSmall);
			}

			if (selectImageFromHash != null)
			{
				selectImageFromHash.Reset();
			}
		}

		if (ShouldYield_UpdateYieldTimeIfSo("insert image to DB"))
		{
			yield return new WaitForEndOfFrame();
		}
		
		// imageid stays -1 when hashing, lookup and insert all failed, and then the song keeps its
		// previous imageid.
		if (imageid >= 0)
		{
			if (updateSongwithImageid == null)
			{
				updateSongwithImageid = new SQLiteQuery(db, "UPDATE songs SET imageid=? WHERE songid=?");
			}
			try
			{
				updateSongwithImageid.Bind(imageid);
				updateSongwithImageid.Bind(songid);
				updateSongwithImageid.Step();
			}
			catch (Exception e)
			{
				Debug.Log("caught error AddSongAsync6:" + e.ToString());
			}
			updateSongwithImageid.Reset();
		}
		
		if (ShouldYield_UpdateYieldTimeIfSo("update song imageID in DB"))
		{
			yield return new WaitForEndOfFrame();
		}
	}

	/// <summary>
	/// Ignores paths starting with "http" or "sc" (case-sensitive), "youtube:" (any case), and
	/// built-in songs. Rows are matched through GetSongArtistID, and the real file time and new
	/// duration are always written. When the artist fails, songid stays -1 and the image step
	/// returns at once.
	/// </summary>
	public void AddSong(Song theSong)
	{
		if (theSong == null || db == null || theSong.Path == null || theSong.Path.StartsWith("http")
			|| theSong.Path.StartsWith("sc") || theSong.isBuiltIn || theSong.Path.ToLower().StartsWith("youtube:")) return;


		var query = GetSongArtistID(theSong);
		int artistid = query.artistid;
		int songid = query.songid;
		if (artistid >= 0)
		{
			var fi = new FileInfo(theSong.Path);
			long fileUpdateTime = SteamWorkshop.GetUnixTimestampSeconds(fi.LastWriteTimeUtc);

			string searchName = GetSearchNameForSong(theSong);

			if (songid < 0)
			{
				if (songInsert == null)
				{
					songInsert = new SQLiteQuery(db, "INSERT INTO songs (name, artistid, duration, path, filemodifiedtime, searchname) VALUES (?, ?, ?, ?, ?, ?)");
				}
				songInsert.Bind(theSong.Name);
				songInsert.Bind(artistid);
				songInsert.Bind(Mathf.RoundToInt(theSong.DurationSeconds));
				songInsert.Bind(theSong.Path);
				songInsert.Bind(fileUpdateTime);
				songInsert.Bind(searchName);
				songInsert.Step();
                songInsert.Reset();
				songid = (int)db.LastInsertRowId();
			}
			else//already in DB: update
			{
				if (songUpdate == null)
				{
					songUpdate = new SQLiteQuery(db, "UPDATE songs SET name=?, artistid=?, duration=?, filemodifiedtime=?, searchname=? WHERE songid=?");
				}
				songUpdate.Bind(theSong.Name);
				songUpdate.Bind(artistid);
				songUpdate.Bind(Mathf.RoundToInt(theSong.DurationSeconds));
				songUpdate.Bind(fileUpdateTime);
				songUpdate.Bind(searchName);
				songUpdate.Bind(songid);
				songUpdate.Step();
				songUpdate.Reset();
			}
		}
		else
		{
            Logger.LogError("Failed to find/insert artist while adding song to db");
		}

		AddImageToSongidIfNeeded(theSong, songid);
	}

	/// <summary>
	/// Builds Song objects only from rows whose downloadurl starts with "youtube:". lastplaytime
	/// goes into secondsPerStrength so these rows sort together with local songs. The caller must
	/// Reset sql.
	/// </summary>
	List<Song> ExtractSCSongsFromQuery(SQLiteQuery sql)
	{
		List<Song> songs = new List<Song>();
		if (db == null)
		{
			return songs;
		}
		while (sql.Step())
		{
			if (!sql.IsNULL("downloadurl"))
			{
				Song theSong = new Song();
				theSong.artist = new Artist();
				theSong.specialPath = sql.GetString("downloadurl");
				if (theSong.specialPath.ToLower().StartsWith("youtube:"))
				{
					theSong.Path = sql.GetString("downloadurl");
					if (!sql.IsNULL("lastplaytime")) theSong.secondsPerStrength = ((uint)sql.GetInteger("lastplaytime"));
					songs.Add(theSong);
				}
			}
		}
		return songs;
	}

	/// <summary>
	/// Only sets a flag. OneTimeInit acts on it at the next start by replacing the database with a
	/// fresh copy.
	/// </summary>
	private void HandleCorruptedDatabase()
	{
		Debug.LogError("Corrupted database detected. Will re-create on next game restart.");
		PlayerPrefs.SetInt("db needs reset", 1);
	}

	/// <summary>
	/// Steps sql to the end and builds one Song per row that has a path; the caller must still
	/// Reset sql. Each row costs one artist lookup and, unless cover art is disabled, one image
	/// lookup that may decode a thumbnail into smallArts. If an exception is thrown, the rows
	/// gathered so far are returned.
	/// </summary>
	List<Song> ExtractSongsFromQuery(SQLiteQuery sql)
	{
		List<Song> songs = new List<Song>();
		if (db == null)
		{
			return songs;
		}

		try
		{
			while (sql.Step())
			{
				if (!sql.IsNULL("path"))
				{
					Song theSong = new Song(sql.GetString("path"));
					
					theSong.localDatabaseID = sql.GetInteger("songid");
					theSong.Name = sql.GetString("name");
					theSong.DurationSeconds = sql.GetInteger("duration");
                    // For example, a stored duration of 215 s becomes 215000 ms.
                    theSong.durationMilliseconds = (uint)(theSong.DurationSeconds * 1000);
					theSong.lastModifiedTime = 0;

					//LOL - dirty hack for protecting foreign objects as not to mess with their data
					if (!sql.IsNULL("lastplaytime")) theSong.secondsPerStrength = ((uint)sql.GetInteger("lastplaytime"));
					if (!sql.IsNULL("filemodifiedtime")) theSong.lastModifiedTime = ((long)sql.GetInteger("filemodifiedtime"));
					if (!sql.IsNULL("searchname") && !string.IsNullOrEmpty(sql.GetString("searchname")))
					{
						searchNameFoundInSongSqliteQuery = true;
					}

					int artid = sql.GetInteger("artistid");
					if (artistSelectByID == null)
					{
						artistSelectByID = new SQLiteQuery(db, "SELECT * from artists where artistid=?");
					}
					artistSelectByID.Bind(artid);
					if (artistSelectByID.Step() && !artistSelectByID.IsNULL("name"))
					{
						theSong.artist.Name = artistSelectByID.GetString("name");
					}
					artistSelectByID.Reset();

					if (!sql.IsNULL("imageid") && PlayerPrefs.GetInt("DisableCoverArt", 0) == 0)
					{
						int imageid = sql.GetInteger("imageid");
						if (selectImageStuff == null)
						{
							selectImageStuff = new SQLiteQuery(db, "SELECT * from images WHERE imageid = ?");
						}
						selectImageStuff.Bind(imageid);
						if (selectImageStuff.Step() && !selectImageStuff.IsNULL("bigimagehash"))
						{
							//load image...
							theSong.localDatabaseImageHash = selectImageStuff.GetString("bigimagehash");
							if (instance.GetCachedArt(theSong.localDatabaseImageHash, false) == null &&
							   !selectImageStuff.IsNULL("small"))
							{
								byte[] smallBytes;
								// imagebytes receives the small thumbnail, not the original art.
								smallBytes = theSong.imagebytes = selectImageStuff.GetBlob("small");
								Texture2D newImage = new Texture2D(128, 128, TextureFormat.RGB24, false);
								ImageConversion.LoadImage(newImage, smallBytes);
								CacheArt(theSong.localDatabaseImageHash, newImage, false);
							}
						}
						selectImageStuff.Reset();
					}
					songs.Add(theSong);
				}
			}
		return songs;
		}
		catch (Exception e)
		{
			string exc = e.ToString();
			Debug.LogError(exc);
			if (exc.Contains("database disk image is malformed"))
			{
				HandleCorruptedDatabase();
				return songs;
			}
			else
			{
				return songs;
			}
		}

	}

	/// <summary>
	/// Tries up to four lookups in order, stopping at the first hit. The first two use the name and
	/// artist, with the requested duration and then with any duration. The last two use the
	/// computed search name, again with the duration and then with durationMilliseconds set to 0
	/// and any duration; the fourth runs only if a duration was requested.
	/// </summary>
	public Song GetCachedSong_TrySearchnameIfNeeded(string songName, string artistName, float requestedDurationSeconds = -1)
	{
		Song returned = GetCachedSong(songName, artistName, requestedDurationSeconds);
		if (returned == null)
		{
			returned = GetCachedSong(songName, artistName, -1);
		}

		if (returned == null)
		{
			Song s = new Song();
			s.artist = new Artist();
			s.artist.Name = artistName;
			s.Name = songName;
            s.durationMilliseconds = ((uint)(Mathf.Abs(requestedDurationSeconds) * 1000));
			string search = GetSearchNameForSong(s);
			returned = GetCachedSong(null, null, requestedDurationSeconds, search);
			if (requestedDurationSeconds != -1 && returned == null)
			{
                s.durationMilliseconds = 0;
				search = GetSearchNameForSong(s);
				returned = GetCachedSong(null, null, -1, search);
			}
		}
		return returned;
	}


	/// <summary>
	/// A non-null searchName takes priority over name and artist. An empty artistName searches with
	/// artistid 0. An unknown artist with no searchName returns null. Only candidates whose file
	/// still exists can win.
	/// </summary>
	Song GetCachedSong(string songName, string artistName, float requestedDurationSeconds = -1, string searchName = null)
	{
		Song foundSong = null;

		if (db == null)
		{
			return null;
		}

		int artistid = 0;
		if (!string.IsNullOrEmpty(artistName))
		{
			artistid = GetArtistID_DontInsert(artistName);
		}

		if (artistid >= 0 || searchName != null)
		{
			if (selectSongFromNameAndArtistID == null)
			{
				selectSongFromNameAndArtistID = new SQLiteQuery(db, "SELECT * FROM songs WHERE name=? AND artistid=?");
			}
			if (selectSongFromSearchname == null)
			{
				selectSongFromSearchname = new SQLiteQuery(db, "SELECT * FROM songs WHERE searchname=?");
			}

			SQLiteQuery sqlN;
			if (searchName != null)
			{
				selectSongFromSearchname.Bind(searchName);
				sqlN = selectSongFromSearchname;
			}
			else
			{
				selectSongFromNameAndArtistID.Bind(songName);
				selectSongFromNameAndArtistID.Bind(artistid);
				sqlN = selectSongFromNameAndArtistID;
			}

			List<Song> matching = ExtractSongsFromQuery(sqlN);
			float closestBetterMatch = 9999;
			int winner = -1;
			for (int i = 0; i < matching.Count; i++)
			{
				// With a positive requested duration, only candidates within 10 s qualify and the
				// smallest difference wins. For example, with 200 s requested, 195 and 203 give
				// differences of 5 and 3, so 203 wins. With a negative duration, every existing
				// file qualifies and the last one wins.
				bool allCriteria = (requestedDurationSeconds > 0) ? false : true;
				float durationDifference = 0;
				if (!allCriteria)
				{
					durationDifference = Mathf.Abs((matching[i].DurationSeconds - requestedDurationSeconds));//get closest time match first
					if (durationDifference < 10)
					{
						allCriteria = true;
					}
				}

				if (allCriteria && File.Exists(matching[i].Path))
				{
					if (requestedDurationSeconds < 0 ||
						durationDifference < closestBetterMatch)
					{
						closestBetterMatch = durationDifference;
						winner = i;
					}
				}
			}
			sqlN.Reset();
			if (winner >= 0)
			{
				foundSong = matching[winner];
			}
		}

		return foundSong;
	}

	/// <summary>
	/// Recomputes and stores searchname for a row loaded before that column existed. Ids of 0 or
	/// less are skipped.
	/// </summary>
	void AddSearchnameToDBEntry(Song s)
	{
		if (db == null || s == null || s.localDatabaseID <=0)
		{
			return;
		}
		string searchname = GetSearchNameForSong(s);
		if (songUpdateSearchnameWithSongID == null)
		{
			songUpdateSearchnameWithSongID = new SQLiteQuery(db, "UPDATE songs SET searchname=? WHERE songid=?");
		}
		songUpdateSearchnameWithSongID.Bind(searchname);
		songUpdateSearchnameWithSongID.Bind(s.localDatabaseID);
		songUpdateSearchnameWithSongID.Step();
		songUpdateSearchnameWithSongID.Reset();
	}

	/// <summary>
	/// Returns the first row for the path and backfills a missing searchname. When the check is on,
	/// it returns null if the stored filemodifiedtime is older than the file's last write time,
	/// which tells the caller to read the file again.
	/// </summary>
	public Song GetCachedSong(string fullpath, bool CheckForOutOfDateAndReturnNullIfSo = true)
	{
		Song foundSong = null;
		if (db == null)
		{
			return null;
		}
		if (selectSongFromFullpath == null)
		{
			selectSongFromFullpath = new SQLiteQuery(db, str_selectSongFromFullpath);
		}

		selectSongFromFullpath.Bind(fullpath);
		searchNameFoundInSongSqliteQuery = false;
		List<Song> rowsReturned = ExtractSongsFromQuery(selectSongFromFullpath);

		if (rowsReturned.Count > 0)
		{
			foundSong = rowsReturned[0];
		}
		selectSongFromFullpath.Reset();

		if (foundSong != null && !searchNameFoundInSongSqliteQuery)
		{
			AddSearchnameToDBEntry(foundSong);
		}

		if (foundSong != null & CheckForOutOfDateAndReturnNullIfSo)
		{
			var fi = new FileInfo(fullpath);
			long fileUpdateTime = SteamWorkshop.GetUnixTimestampSeconds(fi.LastWriteTimeUtc);

			if (foundSong.lastModifiedTime < fileUpdateTime)
			{
				return null;//signal that it needs to be re-validated
			}
			else
			{
				return foundSong;
			}
		}
		else
		{
			return foundSong;
		}
	}

	/// <summary>
	/// Requires at least 3 characters. Merges three searches in this order: title LIKE (up to 100),
	/// lowercased searchname LIKE (up to 100), and up to 200 songs by the first 9 artists whose
	/// name matches. Keeps the first song seen for each path, sorts newest play first, and can drop
	/// songs whose file is missing.
	/// </summary>
	public Song[] GetSearchSongs(string searchString, bool verifyFilesExist = true)
	{
		if (string.IsNullOrEmpty(searchString)) return new Song[0];
		if (searchString.Length < 3) return new Song[0];

		if (db == null)
		{
			return new Song[0];
		}
		
		if (SelectSongsByTitle == null)
		{
			SelectSongsByTitle = new SQLiteQuery(db, "SELECT * FROM songs WHERE name LIKE ? LIMIT 100");
		}
		SelectSongsByTitle.Bind("%"+searchString+"%");
		List<Song> sSongs = ExtractSongsFromQuery(SelectSongsByTitle);
		
		SelectSongsByTitle.Reset();

		if (SelectSongsBySearchname == null)
		{
			SelectSongsBySearchname = new SQLiteQuery(db, "SELECT * FROM songs WHERE searchname LIKE ? LIMIT 100");
		}
		SelectSongsBySearchname.Bind("%"+searchString.ToLower()+"%");
		List<Song> sSongsByName = ExtractSongsFromQuery(SelectSongsBySearchname);

		SelectSongsBySearchname.Reset();
		
		if (SelectArtistByName == null)
		{
			SelectArtistByName = new SQLiteQuery(db, "SELECT * FROM artists WHERE name LIKE ? LIMIT 9");
		}

		SelectArtistByName.Bind("%"+searchString+"%");
		List<int> foundArtistIDs = new List<int>();
		while (SelectArtistByName.Step())
		{
			if (!SelectArtistByName.IsNULL("artistid"))
			{
				foundArtistIDs.Add(SelectArtistByName.GetInteger("artistid"));
			}
		}
		SelectArtistByName.Reset();

		List<Song> sSongsArtist = null;

		if (foundArtistIDs.Count > 0)
		{
			int availableArtistCount = Mathf.Min(9, foundArtistIDs.Count);
			string foundArtistsString = string.Empty;
			for (int i = 0; i < availableArtistCount; i++)
			{
				if (i > 0) foundArtistsString += ",";
				foundArtistsString += foundArtistIDs[i].ToString();
			}
		
			// The IN list is built only from integer artist ids read from the database. The
			// statement is made for each call and is released right after use.
			SQLiteQuery artistSongsQuery = new SQLiteQuery(db, "SELECT * FROM songs WHERE artistid IN ("+(foundArtistsString)+") LIMIT 200");
			sSongsArtist = ExtractSongsFromQuery(artistSongsQuery);
			artistSongsQuery.Release();
		}
		

		if (sSongs == null)
		{
			sSongs = new List<Song>();
		}

		if (sSongsArtist != null)
		{
			for (int i = 0; i < sSongsArtist.Count; i++)
			{
				sSongs.Add(sSongsArtist[i]);
			}
		}

		if (sSongsByName != null)
		{
			for (int i = 0; i < sSongsByName.Count; i++)
			{
				sSongs.Add(sSongsByName[i]);
			}
		}

		List<string> strings = new List<string>();
		List<Song> normalized = new List<Song>();
		for (int i = 0; i < sSongs.Count; i++)
		{
			if (!strings.Contains(sSongs[i].Path))
			{
				strings.Add(sSongs[i].Path);
				normalized.Add(sSongs[i]);
			}
		}

		normalized.Sort(delegate (Song p1, Song p2)
		{
			return p2.secondsPerStrength.CompareTo(p1.secondsPerStrength);
		});

		if (verifyFilesExist)
		{
			List<Song> finalChecked = new List<Song>();
			for (int i = 0; i < normalized.Count; i++)
			{
				if (File.Exists(normalized[i].Path))
				{
					finalChecked.Add(normalized[i]);
				}
			}

			return finalChecked.ToArray();
		}
		else//don't validate built-in song paths, because these must be "Assets\levels\#####.xml"
		{
			return normalized.ToArray();
		}
	}

	/// <summary>
	/// Makes up to 2×count probes of random songids in [0, max]; Random.Range excludes its upper
	/// bound, hence the +1. Missing ids give no row, and the same id can be drawn twice. Only
	/// existing files longer than 30 s are kept, with songs that have images listed first. For
	/// example, count 5 allows 10 probes and can return fewer than 5.
	/// </summary>
	public Song[] GetRandomSongs(int count)
	{
		int overcountBy = count * 2;

		List<Song> sSongs = new List<Song>();

		if (db == null)
		{
			return sSongs.ToArray();
		}

		int maxSongid = 0;
		if (selectMaxSongid == null)
		{
			selectMaxSongid = new SQLiteQuery(db, "SELECT MAX(songid) FROM songs");
		}

		if (selectMaxSongid.Step() && !selectMaxSongid.IsNULL("MAX(songid)"))
		{
			maxSongid = selectMaxSongid.GetInteger("MAX(songid)");
		}
		selectMaxSongid.Reset();

		if (randomSongsSelect == null)
		{
			randomSongsSelect = new SQLiteQuery(db, "select * from songs where songid = ?");
		}
		for (int i = 0; (((sSongs.Count) < count) && (i < overcountBy)); i++)
		{
			randomSongsSelect.Bind(UnityEngine.Random.Range(0, maxSongid + 1));
			List<Song> sos = ExtractSongsFromQuery(randomSongsSelect);
			if (sos != null && sos.Count > 0 && sos[0] != null)
				sSongs.Add(sos[0]);
			randomSongsSelect.Reset();
		}

		List<Song> validatedSongs = new List<Song>();
		//first, shaky songs with images
		for ( int i = 0; i < sSongs.Count; i ++)
		{
			if (!string.IsNullOrEmpty(sSongs[i].localDatabaseImageHash) && File.Exists(sSongs[i].Path) && sSongs[i].DurationSeconds > 30)
			{
				validatedSongs.Add(sSongs[i]);
			}
		}
		//then validated songs without images
		for ( int i = 0; i < sSongs.Count; i ++)
		{
			if (string.IsNullOrEmpty(sSongs[i].localDatabaseImageHash) && File.Exists(sSongs[i].Path) && sSongs[i].DurationSeconds > 30)
			{
				validatedSongs.Add(sSongs[i]);
			}
		}

		return validatedSongs.ToArray();
	}

	/// <summary>
	/// Takes the count most recent local rows and, unless localOnly, the count most recent scsongs
	/// rows. Local songs whose file is missing are dropped, the rest are merged newest first, and
	/// the first count are returned.
	/// </summary>
	public Song[] GetRecentSongs(int count, bool localOnly)
	{
		if(db == null)
		{
			Debug.LogError("db is null");
			return new Song[0];
		}
		if (recentSongsSelect == null)
			recentSongsSelect = new SQLiteQuery(db, "SELECT * FROM songs ORDER BY lastplaytime DESC LIMIT ?");
		recentSongsSelect.Bind(count);
		List<Song> sSongs = ExtractSongsFromQuery(recentSongsSelect);
		
		recentSongsSelect.Reset();
		List<Song> combined = new List<Song>();

		if (!localOnly)
		{
			if (recentSongsSelectsc == null)
				recentSongsSelectsc = new SQLiteQuery(db, "SELECT * FROM scsongs ORDER BY lastplaytime DESC LIMIT ?");
			recentSongsSelectsc.Bind(count);
			combined = ExtractSCSongsFromQuery(recentSongsSelectsc);
			recentSongsSelectsc.Reset();
		}

		foreach (Song s in sSongs)
		{
			if (File.Exists(s.Path))
			{
				combined.Add(s);
			}
		}
		combined.Sort(delegate(Song p1, Song p2) {
			return p2.secondsPerStrength.CompareTo(p1.secondsPerStrength);
		});
		
		return combined.Take(count).ToArray();
	}

	/// <summary>
	/// Like GetRecentSongs, but only rows with rating above 0. scsongs always contributes up to 49
	/// favorites whatever count is, and the final Take trims the merged list.
	/// </summary>
	public Song[] GetFavoriteSongs(int count, bool localOnly)
	{
		if(db == null)
		{
			Debug.LogError("db is null");
			return new Song[0];
		}
		if (favoriteSongsSelect == null)
			favoriteSongsSelect = new SQLiteQuery(db, "SELECT * FROM songs WHERE rating>0 ORDER BY lastplaytime DESC LIMIT ?");
		favoriteSongsSelect.Bind(count);
		List<Song> sSongs = ExtractSongsFromQuery(favoriteSongsSelect);
		
		favoriteSongsSelect.Reset();
		List<Song> combined = new List<Song>();

		if (!localOnly)
		{
			int FAVORITES_PER_SITE = 49;

			if (favoriteSongsSelectsc == null)
				favoriteSongsSelectsc = new SQLiteQuery(db, "SELECT * FROM scsongs WHERE rating>0 ORDER BY lastplaytime DESC LIMIT ?");

			favoriteSongsSelectsc.Bind(FAVORITES_PER_SITE);
			combined = ExtractSCSongsFromQuery(favoriteSongsSelectsc);
			favoriteSongsSelectsc.Reset();
		}

		foreach (Song s in sSongs)
		{
			if (File.Exists(s.Path))
			{
				combined.Add(s);
			}
		}
		combined.Sort(delegate(Song p1, Song p2) {
			return p2.secondsPerStrength.CompareTo(p1.secondsPerStrength);
		});
		
		return combined.Take(count).ToArray();
	}

	/// <summary>
	/// Lowercases, rewrites some phrases, removes all spaces and punctuation, strips leading digits
	/// and then removes noise words and track or disc tokens. It returns the most stripped
	/// non-empty stage. For example, "The Beatles" becomes "thebeatles" and then "beatles"; an
	/// input of only "the" falls back to the earlier stage "the".
	/// </summary>
	string StandardizeName(string s)
	{
		s = s.ToLower();

		//specific strings
		StringBuilder sb = new StringBuilder(s);
		sb.Replace(" number ", "#");
		sb.Replace(" and ", "+");
		sb.Replace("&", "+");
		sb.Replace(" n ", "+");
		sb.Replace(" n' ", "+");
		sb.Replace(" gnr ", "guns+roses");
		sb.Replace(" ratm ", "rageagainstthemachine");
		sb.Replace(" ", string.Empty);
		string[] punctMarks = { ",", ".", "'", "’", "`" };
		foreach (string punct in punctMarks)
		{
			sb.Replace(punct, string.Empty);
		}
		s = sb.ToString();

		// Spaces are already gone at this point, so only the leading digits are removed. For
		// example, "03 song" has already become "03song" and ends up as "song".
		string leadStripped = Regex.Replace(s, @"^[\d]*\s*", string.Empty);//trim leading track numbers
		string feat = leadStripped;
		feat.Replace("featuring", "feat");
		feat.Replace("remix", "mix");
		string[] bads = { ">", "<", "(", ")", "[", "]", "-", "album", "version", "the", "original", "amazonexclusive", "soundtrack", "explicit", "single", "demo", "bonus", "edition", "deluxe", "main", "musicalscore" };
		sb = new StringBuilder(feat);
		foreach (string bad in bads)
		{
			sb.Replace(bad, string.Empty);
		}
		string airWolf = sb.ToString();

		// Two-digit track tokens are removed before single-digit ones, so "track12" disappears
		// whole instead of leaving "2" behind.
		string[] tracks = { "track10", "track11", "track12", "track13", "track14", "track15", "track16", "track17", "track18", "track19", "track20"};
		foreach (string track in tracks)
		{
			sb.Replace(track, string.Empty);
		}
		string[] tracks2 = { "disc1", "disc2", "track1", "track2", "track3", "track4", "track5", "track6", "track7", "track8", "track9"};
		foreach (string track in tracks2)
		{
			sb.Replace(track, string.Empty);
		}
		string trackless = sb.ToString();

		if (trackless.Length > 0) return trackless;
		if (airWolf.Length > 0) return airWolf;
		if (leadStripped.Length > 0) return leadStripped;
		return s;
	}

	/// <summary>
	/// Lowercases the name, removes the listed characters and words, and puts the duration digits
	/// in front. For example, 215000 and "Song (Live)" give "215000songlive".
	/// </summary>
	string MangleNameLegacyStyleIfNeeded(ulong duration, string normalSongName)
	{
		string mangledSongName = normalSongName.ToLower();
		string[] bads = { " ", "(", ")", "the", "and", "&", "[", "]", "'", "\"", "-", "albumversion", "originalmix" };
		StringBuilder sb = new StringBuilder(mangledSongName);
		foreach (string bad in bads)
		{
			sb.Replace(bad, string.Empty);
		}
		mangledSongName = sb.ToString();
		
		return (duration.ToString()) + (mangledSongName);
	}

    /// <summary>
    /// Builds "name.artist" from the standardized fields and removes the artist's text from the
    /// name when that leaves something. StandardizeName's leading-digit strip removes the duration
    /// prefix unless nothing else is left. For example, "Song (Live)" by "The Band" gives
    /// "songlive.band".
    /// </summary>
    string GetSearchNameForSong(Song song)
    {
        string standardizedName = StandardizeName(MangleNameLegacyStyleIfNeeded(song.durationMilliseconds, song.Name));
        string standardizedArtist = StandardizeName(song.artist.Name);

        //often names are of the form "songname (artistname)" so try to strip away the artists name if it exists in the song name field...
        string strippedName = standardizedName;
        if (!string.IsNullOrEmpty(standardizedArtist))
        {
            strippedName = strippedName.Replace(standardizedArtist, string.Empty);
        }
        if (strippedName.Length > 0)
        {
            standardizedName = strippedName;
        }

        // The name is capped at 240 characters and the whole key at 255, so the artist part is
        // what gets cut when both are long.
        standardizedName = standardizedName.Substring(0, Mathf.Min(standardizedName.Length, 240));
        string ret = standardizedName + "." + standardizedArtist;
        return ret.Substring(0, Mathf.Min(ret.Length, 255));//sqlite length restriction.
    }

	/// <summary>
	/// Returns the existing id for an exact username match, or inserts the name and returns the new
	/// rowid. Returns -1 when there is no connection or the insert throws.
	/// </summary>
	public int GetLocalUsernameID_AddIfNeeded(string username)
	{
		if (db == null)
		{
			return -1;
		}
		int userid = -1;

		try
		{
			if (ls_usernameSelect == null)
				ls_usernameSelect = new SQLiteQuery(db, "SELECT * FROM ls_usernames WHERE username=?");
			ls_usernameSelect.Bind(username);
			if (ls_usernameSelect.Step())
			{
				userid = ls_usernameSelect.GetInteger("usernameid");
			}
			ls_usernameSelect.Reset();
		}
		catch (Exception e) { Debug.LogWarning("Error trying to find local username in library:" + e); }

		if (userid < 0)
		{
			try
			{
				if (ls_usernameInsert == null)
					ls_usernameInsert = new SQLiteQuery(db, "INSERT INTO ls_usernames (username) VALUES (?)");
				ls_usernameInsert.Bind(username);
				ls_usernameInsert.Step();
				userid = (int)db.LastInsertRowId();
				ls_usernameInsert.Reset();
				return userid;
			}
			catch (Exception e) { Debug.LogWarning("Error trying to add local username to library:" + e); return userid; }
		}
		else
			return userid;
	}

	/// <summary>
	/// With no connection it returns a fixed two-element array. Otherwise it returns every stored
	/// username in row order.
	/// </summary>
	public string[] GetLocalUsernames()
	{
		if (db == null)
		{
			return new string[2] { "username", "username2" };
		}

		List<string> localUsers = new List<string>();
		if (ls_getAllLocalUsernames == null)
			ls_getAllLocalUsernames = new SQLiteQuery(db, "SELECT * FROM ls_usernames");//localscore
		try
		{
			while (ls_getAllLocalUsernames.Step())
			{
				localUsers.Add(ls_getAllLocalUsernames.GetString("username"));
			}
			ls_getAllLocalUsernames.Reset();
		}
		catch (Exception)
		{
			Debug.Log("error trying to retrieve local usernames");
		}
		return localUsers.ToArray();
	}

	/// <summary>
	/// Only mode is lowercased before matching, so title and artist must match exactly. Reading
	/// scores also creates the ridetype row when it is missing.
	/// </summary>
	private int GetLocalRidetypeID_AddIfNeeded(string title, string artist, string mode)
	{
		if (db == null)
		{
			return -1;
		}
		int ridetypeid = -1;

		//lowercase mode to compare with PC submissions, avoid dupes of RECORDIST/recordist
		mode = mode.ToLower();

		try
		{
			if (ls_ridetypeSelect == null)
				ls_ridetypeSelect = new SQLiteQuery(db, "SELECT * FROM ls_ridetypes WHERE title=? AND artist=? AND mode=?");
			ls_ridetypeSelect.Bind(title);
			ls_ridetypeSelect.Bind(artist);
			ls_ridetypeSelect.Bind(mode);
			if (ls_ridetypeSelect.Step())
			{
				ridetypeid = ls_ridetypeSelect.GetInteger("ridetypeid");
			}
			ls_ridetypeSelect.Reset();
		}
		catch (Exception e) { Debug.LogWarning("Error trying to find local ridetype in library:" + e); }

		if (ridetypeid < 0)
		{
			try
			{
				if (ls_ridetypeInsert == null)
					ls_ridetypeInsert = new SQLiteQuery(db, "INSERT INTO ls_ridetypes (title,artist,mode) VALUES (?,?,?)");
				ls_ridetypeInsert.Bind(title);
				ls_ridetypeInsert.Bind(artist);
				ls_ridetypeInsert.Bind(mode);
				ls_ridetypeInsert.Step();
				ridetypeid = (int)db.LastInsertRowId();
				ls_ridetypeInsert.Reset();
				return ridetypeid;
			}
			catch (Exception e) { Debug.LogWarning("Error trying to add local ridetype to library:" + e); return ridetypeid; }
		}
		else
			return ridetypeid;

	}

	/// <summary>
	/// Keeps one best score per ridetype and username. The first score is inserted, and later ones
	/// replace it only if higher. For example, with 5000 stored, 4800 changes nothing and 5200
	/// updates the row. Nothing is saved to disk here.
	/// </summary>
	public void SetLocalScore(string username, string title, string artist, string mode, int score)
	{
		if (db == null)
		{
			return;
		}
		int ridetypeid = GetLocalRidetypeID_AddIfNeeded(title, artist, mode);

		int exId = -1;
		int exScore = -1;

		if (ls_getExistingLocalRide == null)
			ls_getExistingLocalRide = new SQLiteQuery(db, "SELECT * FROM ls_rides WHERE ridetypeid=? AND username=?");
		ls_getExistingLocalRide.Bind(ridetypeid);
		ls_getExistingLocalRide.Bind(username);
		if (ls_getExistingLocalRide.Step())
		{
			exId = ls_getExistingLocalRide.GetInteger("rideid");
			if (exId >= 0)
			{
				exScore = ls_getExistingLocalRide.GetInteger("score");
			}
		}
		ls_getExistingLocalRide.Reset();

		if (exId < 0)
		{
			if (ls_insertLocalRide == null)
				ls_insertLocalRide = new SQLiteQuery(db, "INSERT INTO ls_rides (ridetypeid, username, score) VALUES (?,?,?)");
			ls_insertLocalRide.Bind(ridetypeid);
			ls_insertLocalRide.Bind(username);
			ls_insertLocalRide.Bind(score);
			ls_insertLocalRide.Step();
			ls_insertLocalRide.Reset();
		}
		else
		{
			if (score > exScore)
			{
				if (ls_updateLocalRide == null)
					ls_updateLocalRide = new SQLiteQuery(db, "UPDATE ls_rides SET score=? WHERE ridetypeid=? AND username=?");
				ls_updateLocalRide.Bind(score);
				ls_updateLocalRide.Bind(ridetypeid);
				ls_updateLocalRide.Bind(username);
				ls_updateLocalRide.Step();
				ls_updateLocalRide.Reset();
			}
		}

	}

	/// <summary>
	/// Returns every stored score for the ride in row order, unsorted. It returns null when there
	/// is no connection and an empty array when nothing matches, and it inserts an ls_ridetypes row
	/// for a combination not seen before.
	/// </summary>
	public LocalScore[] GetLocalScores(string title, string artist, string mode)
	{
		if (db == null)
		{
			return null;
		}

		int ridetypeid = GetLocalRidetypeID_AddIfNeeded(title, artist, mode);
		if (getLocalScores == null)
			getLocalScores = new SQLiteQuery(db, "SELECT * FROM ls_rides WHERE ridetypeid=?");
		getLocalScores.Bind(ridetypeid);

		List<LocalScore> localScoresList = new List<LocalScore>();
		while (getLocalScores.Step())
		{
			int thisScore = getLocalScores.GetInteger("score");
			string thisUsername = getLocalScores.GetString("username");
			localScoresList.Add(new LocalScore(thisUsername, thisScore));
		}
		getLocalScores.Reset();
		Debug.Log("Local Scores Found for " + title + " " + artist + " " + mode + " :" + localScoresList.Count);
		return localScoresList.ToArray();

	}


}
