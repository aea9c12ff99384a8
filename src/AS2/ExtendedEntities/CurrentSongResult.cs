/*
 * Pairs one song with a gameplay-scene flag as plain settable properties; Song is null until
 * something assigns it.
 */
using Newtonsoft.Json;

namespace AS2.ExtendedEntities
{
    public class CurrentSongResult
    {
        /// <summary>
        /// Gets or sets the information for the last played song.
        /// </summary>
        /// <value>
        /// The song.
        /// </value>
        public Song Song { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is gameplay scene, or not.
        /// </summary>
        /// <value><c>true</c> if this instance is gameplay scene; otherwise, <c>false</c>.</value>
        public bool IsGameplayScene { get; set; }
    }
}
