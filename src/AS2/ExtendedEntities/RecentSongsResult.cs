/*
 * Holds a list of songs with a gameplay-scene flag as plain settable properties; no JSON names are
 * set, so serializers use the property names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AS2.ExtendedEntities
{
    /// <summary>
    /// Songs stays null until something assigns it.
    /// </summary>
    public class RecentSongsResult
    {
        /// <summary>
        /// Gets or sets the recent songs.
        /// </summary>
        /// <value>
        /// The recent songs.
        /// </value>
        public List<Song> Songs { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is gameplay scene, or not.
        /// </summary>
        /// <value><c>true</c> if this instance is gameplay scene; otherwise, <c>false</c>.</value>
        public bool IsGameplayScene { get; set; }
    }
}
