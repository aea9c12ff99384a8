/*
 * A song the player can ride: where it is (a file path, or a web address in specialPath), its name,
 * artist and duration, the analysis rate (sums per second) and what the library and the online
 * boards know of it. The artist is never null.
 */
using System.IO;

public class Song
{
    public string Name { get; set; }
    public Artist artist { get; set; }
    public string Path { get; set; }
    public string specialPath;
    public string iOS_uniqueID;
    public float DurationSeconds { get; set; }
    public uint durationMilliseconds;
    public float specialDuration;
    public float sumsPerSecond;
    public double secondsPerStrength;
    public bool isBuiltIn;
    public bool doYoutubeFetching = true;
    public string Link;
    public string pictureUrl;
    public string ownerAvatarUrl;
    public string requesterName;
    public string localDatabaseImageHash;
    public int localDatabaseID;
    public long lastModifiedTime;
    public byte[] imagebytes { get; set; }

    public Song()
    {
        Name = "";
        Path = "";
        artist = new Artist { Name = "" };
    }

    public Song(string path) : this(path, null)
    {
    }

    // The name is the file name without its extension until tags or the library say otherwise.
    public Song(string path, Artist songArtist)
    {
        Path = path ?? "";
        Name = System.IO.Path.GetFileNameWithoutExtension(Path);
        artist = songArtist ?? new Artist { Name = "" };
    }

    // The address the media player opens: the web address for web songs, else the file path.
    public string getSpecialPath()
    {
        return string.IsNullOrEmpty(specialPath) ? Path : specialPath;
    }

    // Identifies the song on the boards and in the retry count: its link for web songs, else its path.
    public string GetIdentifier()
    {
        return string.IsNullOrEmpty(Link) ? getSpecialPath() : Link;
    }
}
