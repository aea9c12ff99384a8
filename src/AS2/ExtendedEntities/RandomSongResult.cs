/*
 * Maps a JSON record with snake_case keys onto one result for a song in a mode for a user: play
 * count, retries, points, density, bonus, score, comment, two timestamps and a nested song object.
 * Each JsonProperty attribute binds one key to one property, so renaming a C# property leaves the
 * wire format unchanged, while editing an attribute string breaks matching with incoming data.
 */
using System;
using Newtonsoft.Json;

namespace AS2.ExtendedEntities
{
    public class RandomSongResult
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("song_id")]
        public int SongId { get; set; }
        [JsonProperty("mode_id")]
        public int ModeId { get; set; }
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        [JsonProperty("played")]
        public int Played { get; set; }
        [JsonProperty("retries")]
        public int Retries { get; set; }
        [JsonProperty("points")]
        public int Points { get; set; }
        [JsonProperty("density")]
        public int Density { get; set; }
        [JsonProperty("bonus")]
        public int Bonus { get; set; }
        [JsonProperty("score")]
        public int Score { get; set; }
        [JsonProperty("comment")]
        public string Comment { get; set; }
        /// <summary>
        /// A key missing from the JSON leaves its property at the default, so absent timestamps
        /// read as DateTime.MinValue and absent counters as zero.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }
        [JsonProperty("last_played")]
        public DateTime LastPlayed { get; set; }
        [JsonProperty("song")]
        public SongField Song { get; set; }

        /// <summary>
        /// Nested record for the song key; its own Id and Played are read separately from the outer
        /// SongId and Played.
        /// </summary>
        public class SongField
        {
            [JsonProperty("id")]
            public int Id { get; set; }
            [JsonProperty("artist")]
            public string Artist { get; set; }
            [JsonProperty("title")]
            public string Title { get; set; }
            [JsonProperty("song_duration")]
            public int SongDuration { get; set; }
            [JsonProperty("song_type")]
            public int SongType { get; set; }
            [JsonProperty("external_id")]
            public string ExternalId { get; set; }
            [JsonProperty("played")]
            public int Played { get; set; }
            [JsonProperty("created_at")]
            public DateTime CreatedAt { get; set; }
            [JsonProperty("last_played")]
            public DateTime LastPlayed { get; set; }
            //Additional info
            [JsonProperty("song_type_html")]
            public string SongTypeHtml { get; set; }
            [JsonProperty("song_name")]
            public string SongName { get; set; }
            /// <summary>
            /// Holds a preformatted duration text next to the integer SongDuration; both come from
            /// separate keys, and nothing here keeps them consistent.
            /// </summary>
            [JsonProperty("song_duration_parsed")]
            public string SongDurationParsed { get; set; }

        }
    }
}
