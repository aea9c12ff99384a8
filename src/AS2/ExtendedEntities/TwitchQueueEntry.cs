/*
 * Binds a queue entry's JSON keys to properties; only id is numeric, song_id and duration arrive
 * as strings, and this type does no parsing of them.
 */
using Newtonsoft.Json;

namespace AS2.ExtendedEntities
{
    public class TwitchQueueEntry
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("song_id")]
        public string SongId { get; set; }
        [JsonProperty("song")]
        public string Song { get; set; }
        [JsonProperty("channel")]
        public string Channel { get; set; }
        [JsonProperty("duration")]
        public string Duration { get; set; }
        [JsonProperty("requested_by")]
        public string RequestedBy { get; set; }
    }
}
