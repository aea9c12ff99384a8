/*
 * Builds status text from the current song and mode; CombinePresenceString joins a caller prefix,
 * the song text and the current mode folder's name with " | " separators.
 */
namespace AS2
{
    public class Utilities
    {
        /// <summary>
        /// Gets the current song title and artist name.
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentSongTitleArtistString()
        {
            var song = Music.Instance.GetCurrentSong();

            // With no current song the song part is empty, so the combined text reads "prefix |  |
            // mode".
            if (song == null)
                return "";

            // allow custom songs to pass
            if (song.Name.Contains(song.artist.Name))
                return song.Name;

            // Example: "Intro" by "Band" gives "Intro - Band", while a name that already contains
            // "Band" is returned unchanged.
            return song.Name + " - " + song.artist.Name;
        }

        /// <summary>
        /// Gets the current mode string.
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentModeString()
        {
            return ModeSelect.GetCurrentMode().dir.Name;
        }

        /// <summary>
        /// Combines a preStatus string and the current song.
        /// </summary>
        /// <param name="preStatus">The preStatus.</param>
        /// <returns></returns>
        public static string CombinePresenceString(string preStatus)
        {
            return preStatus + " | " + GetCurrentSongTitleArtistString() + " | " + GetCurrentModeString();
        }
    }
}
