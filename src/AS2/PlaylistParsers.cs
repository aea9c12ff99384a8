/*
 * Turns an M3U or M3U8 playlist into an array of loadable entries: YouTube links, #EXTREQ:
 * metadata lines and local audio paths. ParseM3U drops comment lines, classifies each remaining
 * line, and resolves file URIs and relative paths against the playlist's folder; ParseM3U8 reuses
 * it unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace AS2
{
    public class PlaylistParsers
    {
        /// <summary>
        /// Returns null for a missing file and an empty array when no line qualifies; entries keep
        /// the playlist's order.
        /// </summary>
        public static string[] ParseM3U(string path)
        {
            // does playlist file exist?
            if (!File.Exists(path))
                return null;

            // valid media file extensions
            string[] validExts = new[] { "mp3", "m4a", "flac", "ogg", "aac", "wma", "alac", "wav", "mp4" };

            // skip comment lines but keep metadata entries
            var lines = File.ReadAllLines(path)
                .Where(x => !x.StartsWith("#") || x.StartsWith("#EXTREQ:")).ToArray();

            // parse each entry
            var songs = new List<string>();
            // Checks run in order (YouTube URL, then #EXTREQ: marker, then audio extension), and
            // only the YouTube branch skips the rest. The extension is the text after the last
            // dot, lowercased, so Rock\song.MP3 yields mp3.
            foreach (var line in lines)
            {
                // full URL songs
                if (line.StartsWith("http"))
                {
                    // allow youtube links to be added
                    if (line.Contains("youtube") || line.Contains("youtu.be"))
                    {
                        songs.Add(line);
                        continue;
                    }
                }

                // allow metadata songs
                if (line.Contains("#EXTREQ:"))
                    songs.Add(line);

                // check for audio files
                if (validExts.Contains(line.Split('.').Last().ToLower()))
                {
                    // determine if relative or absolute path
                    var songPath = line;

                    // is file:// prefixed absolute?
                    if (line.StartsWith("file:///"))
                    {
                        songPath = songPath.Replace("file:///", "");
                        // keep the root slash on systems whose absolute paths start with it
                        if (Path.DirectorySeparatorChar == '/')
                            songPath = "/" + songPath;
                        // unescape URI
                        songPath = Uri.UnescapeDataString(songPath);
                    }
                    else if (!line.Contains(':')) // need to add directory for relative path
                        songPath = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, line);

                    // replace double backslashes with single forward slashes
                    songPath = songPath.Replace("\\\\", "/");

                    // add to final file list
                    songs.Add(songPath);
                }
            }
            return songs.ToArray();
        }

        public static string[] ParseM3U8(string path)
        {
            return ParseM3U(path);
        }
    }
}
