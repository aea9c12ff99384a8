/*
 * Holds the song and mode that the leaderboard is currently about, and forwards score, fetch,
 * comment and cheat-report requests to the LeaderboardContents singleton. setSong must run first.
 * It fills the current fields and derives the song key that getNmEntries, setScore, SetRideComment
 * and ReportCheatRide all send. setNoSong clears those fields, so the fetch calls fall back to
 * their no-song results. The private scoreboard wrappers are the points where this class runs,
 * sets and gets entries through LeaderboardContents.
 */
using UnityEngine;
using System;

public class LeaderboardData
{
  public Data data;
  public static LeaderboardData instance;

  public string currentSongKey;
  public string currentSongDisplayTitle;
  public string currentSongDisplayArtist;
  public string currentSongTitle;
  public string currentSongLink;
  public string currentSongArtist;
  public int currentSongDuration;
  public string currentModeSource;
  public string currentModeName;
  /// <summary>
  /// Nullable so that having no mode database id passes straight through to fetches; setNoSong
  /// resets it to null.
  /// </summary>
  public uint? currentMode_ASDatabaseID;
  /// <summary>
  /// Set by setSong from its rivalSteamID argument and cleared by setNoSong.
  /// </summary>
  public UInt64? currentScoreboardRival;

  public LeaderboardData()
  {
    data = new Data();
    currentSongKey = null;
    currentSongTitle = null;
    currentSongLink = null;
    currentSongArtist = null;
    currentModeName = null;
  }

  private bool scoreboardRun(int _activePlayer)
  {
    return LeaderboardContents.instance.leaderboardRun(_activePlayer);
  }

  private bool scoreboardSet(string username,
                             string title,
                             string artist,
                             string namekey,
                             int universe,
                             int score,
                             int characterId,
                             int duration,
                             int density,
                             byte[] shape,
                             float[] scoreHistory,
                             string linkURL,
                             string streamURL,
                             string imageURL)
  {
    return LeaderboardContents.instance.leaderboardSet(
      username, title, artist, namekey, universe, score, characterId,
      duration, density, shape, scoreHistory, linkURL, streamURL, imageURL);
  }

  private int scoreboardGet(string namekey,
                            int universe,
                            int duration,
                            int rating,
                            string modeSource = null,
                            int numRows = 11,
                            uint? modeID = null,
                            string comment = null,
                            Leaderboard.tab commentType = Leaderboard.tab.global)
  {
    // The title and artist sent are the current ones set by setSong, not parameters, so the
    // namekey argument and these fields must describe the same song.
    return LeaderboardContents.instance.leaderboardGet(
      currentSongTitle,
      currentSongArtist,
      namekey,
      universe,
      duration,
      rating,
      modeSource,
      numRows,
      comment,
      modeID,
      commentType
      );
  }

  /// <summary>
  /// Builds the leaderboard key from the lower-cased name with spaces, brackets, quotes, dashes,
  /// ampersands and the substrings the, and, albumversion and originalmix removed, prefixed by
  /// duration / 10000 in integer division. Example: duration 215000 and "The Band - Song (Album
  /// Version)" become "theband-song(albumversion)", then "bsong" after the word removals (the "and"
  /// inside "band" goes too), giving "21bsong". Durations 210000 to 219999 all share the prefix 21.
  /// </summary>
  public static string mangleName(int duration, string name)
  {
    string mangledName = name;
    mangledName = mangledName.ToLower();

    string[] banned = { " ", "(", ")", "the", "and", "&", "[", "]", "'", "\"", "-", "albumversion", "originalmix" };

    // remove forbidden characters
    foreach (string s in banned)
    {
      // Removals run in array order, so a later pattern can match text joined up by an earlier
      // removal, such as "a n d" becoming "and" once spaces are gone.
      mangledName = mangledName.Replace(s, string.Empty);
    }

    return (duration / 10000) + mangledName;
  }
  
  public int GetSongID()
  {
    return GetSongID(currentSongArtist, currentSongTitle, currentSongDuration);
  }

  /// <summary>
  /// Returns LeaderboardContents' song id only when all three arguments match the current song
  /// exactly; any mismatch, including after setNoSong, yields -3.
  /// </summary>
  public int GetSongID(string artist, string title, int duration)
  { 
    if(artist == currentSongArtist && title == currentSongTitle && duration == currentSongDuration)
    {
      return LeaderboardContents.instance.GetSongID();
    }
    return -3;
  }
  
  /// <summary>
  /// Does nothing without a current song; otherwise reports the comment for the achievement and
  /// sends it with a fetch of the current song, with universe and rating 0 and the current row
  /// count and mode.
  /// </summary>
  public void SetRideComment(string comment, Leaderboard.tab tab)
  {
    if (currentSongTitle != null)
    {
      SteamAchievements.instance.Report_ScoreboardCommentAdded(tab);
      
      scoreboardGet(currentSongKey, 0, currentSongDuration, 0, currentModeSource, currentNumScoreboardRows, currentMode_ASDatabaseID, comment, tab);
    }
  }
  
  public void ReportCheatRide(UInt64 cheaterSteamID)
  {
    // Reports are dropped while the ride summary is open and also when no song is set; both cases
    // only log.
    if (!RideSummaryManager.isOpen)
    {
      if (currentSongTitle != null)
      {
        LeaderboardContents.instance.ReportCheatRide(cheaterSteamID, currentSongTitle, currentSongArtist, currentSongKey, currentSongDuration, currentModeSource, currentNumScoreboardRows, currentMode_ASDatabaseID);
      }
      else
      {
        Debug.Log("not sending report, no song currently set");
      }
    }
    else
    {
      Debug.Log("Ride summary is open. Don't show cheat reported confirm box");
    }
  }

  public void setSong(string path,
      string artist, string title, int duration, 
      string modeName = null,
      string modeSource = null,
      int maxResultCount = 11,
      uint? mode_ASDatabaseID = null,
      string songLink = null,
      UInt64? rivalSteamID = null)
  {
    currentScoreboardRival = rivalSteamID;
    currentModeSource = modeSource;
    currentMode_ASDatabaseID = mode_ASDatabaseID;
    currentModeName = modeName;
    currentNumScoreboardRows = maxResultCount;
    
    currentSongDisplayTitle = title;
    currentSongDisplayArtist = artist;
    
    // ToLower makes the "youtube:" prefix check case-insensitive. When blocking is on, the path
    // replaces both title and artist, so the key below is built from the path twice, while the
    // display fields keep the real names.
    if (LeaderboardContents.blockSendingYoutubeTitles && path != null && path.ToLower().StartsWith("youtube:"))
    {
      // Make sure the title and the artist of the song don't get passed to leaderboard.
      currentSongTitle = path;
      currentSongArtist = path;
    }
    else
    {
      currentSongTitle = title;
      currentSongArtist = artist;
    }
    
    currentSongLink = songLink;
    // The key is artist followed by title after any replacement above, so the same song gets a
    // different key depending on the blocking setting.
    currentSongKey = mangleName(duration, currentSongArtist + currentSongTitle) ;
    currentSongDuration = duration;
    // Broadcast without requiring a listener, so setting a song works even when nothing is
    // subscribed.
    Messenger.Broadcast("ScoreboardRollingIn", MessengerMode.DONT_REQUIRE_LISTENER);
  }

  /// <summary>
  /// Clears every current field except currentNumScoreboardRows, which keeps its last value for the
  /// next fetch.
  /// </summary>
  public void setNoSong()
  {
    currentSongKey = null;
    currentScoreboardRival = null;
    
    currentSongDisplayTitle = null;
    currentSongDisplayArtist = null;
    
    currentSongTitle = null;
    currentSongLink = null;
    currentSongArtist = null;
    
    currentModeSource = null;
    currentMode_ASDatabaseID = null;
    currentModeName = null;
    
    currentSongDuration = 0;
  }

  /// <summary>
  /// The title and artist arguments are passed on as given, but the key is always currentSongKey,
  /// so the score is filed under whatever song setSong last set.
  /// </summary>
  public void setScore(string username,
                       string title,
                       string artist,
                       int score,
                       int universe,
                       int characterId,
                       int duration,
                       int density,
                       byte[] shape,
                       float[] scoreHistory,
                       string linkURL,
                       string streamURL,
                       string imageURL)
  {
    Debug.Log("$#$ setting score " + score.ToString() + " for song: " + currentSongTitle);
    scoreboardSet(username, title, artist, currentSongKey, universe, score, characterId, duration, density, shape, scoreHistory, linkURL, streamURL, imageURL);
  }

  public bool startDemoSong()
  {
    return true;
  }

  /// <summary>
  /// Last value returned by getNmEntries; -2 means there was no current song.
  /// </summary>
  int numEntriesFetchedIn_getNmEntries = -2;
  public int getNmEntries(int universe)
  {
    if (currentSongKey == null)
    {
      numEntriesFetchedIn_getNmEntries = -2;
      return numEntriesFetchedIn_getNmEntries;
    }
    else
    {
      // Otherwise the result is the count that LeaderboardContents' fetch returns for the current
      // key, duration, mode and row limit.
      numEntriesFetchedIn_getNmEntries = scoreboardGet(currentSongKey, universe, currentSongDuration, 0, currentModeSource, currentNumScoreboardRows, currentMode_ASDatabaseID);
      return numEntriesFetchedIn_getNmEntries;
    }
  }

  public void loadLocalStorage()
  {
  }

  int activeUser = 0;

  /// <summary>
  /// Row limit sent with fetches, comments and cheat reports; setSong overwrites it from
  /// maxResultCount, default 11.
  /// </summary>
  public int currentNumScoreboardRows = 11;

  public void run()
  {
    // Runs the leaderboard for the local user index that Game holds.
    int _user = (int)Game.Instance.userIndex;
    scoreboardRun(_user);
  }
}
