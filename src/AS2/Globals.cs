/*
 * Holds process-wide static state: a few flags and settings, a per-song retry table, and a
 * string-keyed store of objects of any type. The store is one dictionary made by the static
 * constructor, which also seeds DevBranch and Version strings. AddOrUpdateResource overwrites or
 * adds an entry. The readers return a stored value only when its runtime type equals T exactly.
 * GetShortVersionString joins the two seeded entries into a short label.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;

namespace AS2
{
    /// <summary>
    ///     Represents All Globals For AS2
    /// </summary>
    public class Globals
    { 
        /// <summary>
        ///     The Key/Values For Universal Object Stuff
        /// </summary>
        private static Dictionary<string, object> _globalResources
        {
            // Only the static constructor assigns this, so every member works on the one
            // dictionary created there.
            get;
            set;
        }

        public static bool PlaylistGo = false;
        public static bool PlaylistClicked = false;

        /// <summary>
        ///     The Base Url
        /// </summary>
        public static string BaseUrl = "https://gamehub.example";
        
        /// <summary>
        ///     The Offset For ScoreHud
        /// </summary>
        public static float ScoreHudOffset = 4.0f;
        
        /// <summary>
        ///     The Last Line Count For ScoreHud
        /// </summary>
        public static int ScoreNoteLastLineCount = 1;

        /// <summary>
        ///     The Nav Bottom Bar GameObject
        /// </summary>
        public static GameObject NavBottomBar;

        /// <summary>
        ///     List Of Song Retries (SongKey, Retries)
        /// </summary>
        public static Dictionary<string, int> SongRetries;

        /// <summary>
        ///     If The Leaderboard Is Busy And Fetching Data
        /// </summary>
        public static bool LeaderboardIsBusy = false;

        /// <summary>
        /// Builds the first letter of DevBranch, an underscore, then Version, so 'Tux' and '1.0.3'
        /// give 'T_1.0.3'. The try results are ignored, so DevBranch must be a non-empty string or
        /// the index throws. A missing Version yields just 'T_'.
        /// </summary>
        public static string GetShortVersionString()
        {
            string AS2Version;
            AS2.Globals.TryGetResource<string>("Version", out AS2Version);
            string DevBranch;
            AS2.Globals.TryGetResource<string>("DevBranch", out DevBranch);
            return DevBranch[0].ToString() + "_" + AS2Version;
        }

        /// <summary>
        ///     Add Or Update A Global Resource
        /// </summary>
        /// <param name="key">The Key Of The Resource To Add/Update</param>
        /// <param name="Item">The Item To Add/Update</param>
        /// <returns>Whatever The Item Was Passed Was</returns>
        public static T AddOrUpdateResource<T>(string key, T Item)
        {
            // Check If We Contain A Resource With Specified Key
            if (_globalResources.ContainsKey(key))
            {
                // Set Resource As The New Resource
                _globalResources[key] = Item;

                // Return The Resource
                return Item;
            }

            // Add Resource With Given Key
            _globalResources.Add(key, Item);

            // Return The Item Passed
            return Item;
        }

        /// <summary>
        ///     Attempts To Get A Resource With The Specific Key
        /// </summary>
        /// <typeparam name="T">Type Of The Object To Get</typeparam>
        /// <param name="key">The Key Of The Object To Get</param>
        /// <param name="result">The Out Result</param>
        /// <returns>If It Managed To Return The Object Or Not</returns>
        public static bool TryGetResource<T>(string key, out T result)
        {
            // Check If ResourceList Contains Key
            if (_globalResources.ContainsKey(key) && _globalResources[key].GetType() == typeof(T))
            {
                // Set The Result As The Resource
                result = (T)_globalResources[key];

                // "Return" True
                return true;
            }

            // "Return" False
            result = default(T);
            // Also reached when the key exists but holds a different runtime type, because the
            // check is exact: a stored string is not returned for T = object. result is then
            // default(T), which is null for reference types.
            return false;
        }

        /// <summary>
        ///     Gets A Resource Of The Given Type Based On The Key
        /// </summary>
        /// <typeparam name="T">Type Of The Object To Get</typeparam>
        /// <param name="key">The Key Of The Resource To Get</param>
        /// <returns>The Object With The Specified Key</returns>
        public static T GetResource<T>(string key)
        {
            // Check If Key Exists
            if (_globalResources.ContainsKey(key))
            {
                // Check If The Resource Is Of Type T
                if (_globalResources[key].GetType() == typeof(T))
                {
                    // Reached only on an exact type match. A stored subtype of T throws the Wrong
                    // Type exception, and a null stored value makes GetType throw before either
                    // branch.
                    return (T)_globalResources[key];
                }

                // Throw An Exception Warning Of Wrong Type Casting
                throw new Exception("Wrong Type!\n The resource you're trying to get is of Type:\"" + _globalResources[key].GetType().FullName);
            }
            else
            {
                // Throw An Exception Warning Of Unknown Key
                throw new KeyNotFoundException("Resource with key " + key + " wasn't found");
            }
        }

        /// <summary>
        ///     If We Have The Specific Key In Our Resources
        /// </summary>
        /// <param name="key">The Key To Check Against</param>
        /// <returns>If We Have The Key</returns>
        public static bool ContainsKey(string key)
        {
            // Check Resource Dictionary For Key
            return _globalResources.ContainsKey(key);
        }


        /// <summary>
        /// Runs once, before the first use of any Globals member. The dictionary must exist before
        /// the AddOrUpdateResource calls below, which read and write it.
        /// </summary>
        static Globals()
        {
            _globalResources = new Dictionary<string, object>();
            // Starts empty here, so code that reads it sees an empty table rather than null.
            SongRetries = new Dictionary<string, int>();
            // Seeds the two values GetShortVersionString reads. They stay until
            // AddOrUpdateResource is called again with the same key.
            AddOrUpdateResource<string>("DevBranch", "Tux");
            AddOrUpdateResource<string>("Version", "1.0.3");
        }

    }
}
