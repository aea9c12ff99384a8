/*
 * Mirrors what the player is doing to both Discord and Steam rich presence. A single shared
 * presence object is filled in by whichever show method the game calls and is then sent whole to
 * Discord, while Steam has its keys cleared and rewritten each time. showBrowsingHub is the only
 * method that calls Initialize, so it must run before any other show method, and the large image
 * it sets carries into every later state. Each public method returns at once when the blockRPC
 * setting is on.
 */
using System;
using UnityEngine;

namespace Discord
{
    class DiscordController
    {
        // Create variables for later use
        public static DiscordRPC.RichPresence presence;
        /// <summary>
        /// Kept in a static field so the callback delegates handed to Discord stay referenced after
        /// Initialize returns.
        /// </summary>
        private static DiscordRPC.EventHandlers handlers;

        // The Discord Application ID
        public static string applicationId = "YOUR_DISCORD_APPLICATION_ID";

        // The Steam ID is optional
        public static string optionalSteamId;

        // Our init check
        public static bool init = false;

        /// <summary>
        /// Registers the callbacks, starts the Discord client with the library's autoRegister flag
        /// on and optionalSteamId (null unless assigned), then shows an idle menus state on both
        /// services. It neither checks nor sets init, and it builds a new presence, so every field
        /// set earlier is dropped. When blockRPC is on it returns before presence is created.
        /// </summary>
        public static void Initialize()
        {
            // Log
            UnityEngine.Debug.Log("DiscordController.Initialize()");

            // Block the RPC if our settings deem that not to be... perferred
            if(Game.Instance.settings.blockRPC)
                return;

            // Setup the RPC handlers
            handlers = new DiscordRPC.EventHandlers();

            handlers.readyCallback = ReadyCallback;
            // Disconnects and errors only print their code and message; neither one changes init
            // or presence.
            handlers.disconnectedCallback += DisconnectedCallback;
            handlers.errorCallback += ErrorCallback;

            // Init the RPC with our info
            DiscordRPC.Initialize(applicationId, ref handlers, true, optionalSteamId);

            // Init rich presence
            presence = new DiscordRPC.RichPresence();
            presence.state = "In the menus";
            presence.details = "Idle";

            // Set the initial presence
            DiscordRPC.UpdatePresence(ref presence);

            // Clear Steam presence
            Steamworks.SteamFriends.ClearRichPresence();

            // Set Steam to basic
            Steamworks.SteamFriends.SetRichPresence("text", "In the menus");
            // steam_display is the key Steam reads to pick a localization token, here '#Status',
            // from the app's rich presence setup; the text key above is the value this code
            // supplies.
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");
        }

        /// <summary>
        /// Registered as readyCallback in Initialize; it only writes to the console.
        /// </summary>
        public static void ReadyCallback()
        {
            Console.WriteLine("Discord RPC is ready!");
        }

        // Called when disconnected
        public static void DisconnectedCallback(int errorCode, string message)
        {
            // Uses the same 'Error:' format as ErrorCallback, so a disconnect and an error print
            // alike. init stays true, so the next hub visit does not initialize again.
            Console.WriteLine("Error: {0} - {1}", errorCode, message);
        }

        // Called if random errors occur
        public static void ErrorCallback(int errorCode, string message)
        {
            Console.WriteLine("Error: {0} - {1}", errorCode, message);
        }

        // Show the browsing modes presense
        public static void showBrowsingModes()
        {
            // Are we blocking RPC?
            if(Game.Instance.settings.blockRPC)
                return;

            // Set the presence
            presence.details = "Browsing modes";
            // Blanking state and smallImageText removes song or score text left over from an
            // earlier state. The small image key selects an art asset of the Discord application.
            presence.state = "";
            presence.smallImageKey = "mode";
            presence.smallImageText = "";
            // Whole seconds since the Unix epoch in UTC. The cast truncates, so 1234.9 becomes
            // 1234. Discord counts elapsed time from this value, so every visit to this screen
            // restarts the timer.
            presence.startTimestamp = (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;

            // Update the presence
            DiscordRPC.UpdatePresence(ref presence);

            // Update Steam presence
            Steamworks.SteamFriends.ClearRichPresence();
            // Clearing first keeps keys set by an earlier state from lingering on Steam.
            // CombinePresenceString builds the shown text from the label.
            Steamworks.SteamFriends.SetRichPresence("text", AS2.Utilities.CombinePresenceString("Browsing modes"));
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");
        }

        // Show the browsing skins presence
        public static void showBrowsingSkins()
        {
            // Are we blocking RPC?
            if(Game.Instance.settings.blockRPC)
                return;

            // Set the presence
            presence.details = "Browsing skins";
            presence.state = "";
            presence.smallImageKey = "skin";
            presence.smallImageText = "";
            presence.startTimestamp = (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;

            // Update the presence
            DiscordRPC.UpdatePresence(ref presence);

            // Update Steam presence
            Steamworks.SteamFriends.ClearRichPresence();
            Steamworks.SteamFriends.SetRichPresence("text", AS2.Utilities.CombinePresenceString("Browsing skins"));
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");
        }

        // Show the browsing the hub presence
        public static void showBrowsingHub()
        {
            // Are we blocking RPC?
            if(Game.Instance.settings.blockRPC)
                return;

            // Do we need to init?
            if(!init)
            {
                // Init, customize, and remember inited RPC
                Initialize();
                // Set only here, right after Initialize has replaced presence. No other method
                // writes the large image, so it stays in place through every later state.
                presence.largeImageKey = "as2";
                presence.largeImageText = "gamehub.example";
                init = true;
            }

            // Set the presence
            presence.details = "Browsing hub";
            presence.state = "";
            presence.smallImageKey = "hub";
            presence.smallImageText = "";
            presence.startTimestamp = (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;

            // Update the presence
            DiscordRPC.UpdatePresence(ref presence);

            // Update Steam presence
            Steamworks.SteamFriends.ClearRichPresence();
            Steamworks.SteamFriends.SetRichPresence("text", AS2.Utilities.CombinePresenceString("Browsing hub"));
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");
        }

        // Show the browsing songs presence
        public static void showBrowsingSongs()
        {
            // Are we blocking RPC?
            if(Game.Instance.settings.blockRPC)
                return;

            // Set the presence
            presence.details = "Browsing songs";
            presence.state = "";
            presence.smallImageKey = "song";
            presence.smallImageText = "";
            presence.startTimestamp = (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;

            // Update the presence
            DiscordRPC.UpdatePresence(ref presence);

            // Update Steam presence
            Steamworks.SteamFriends.ClearRichPresence();
            Steamworks.SteamFriends.SetRichPresence("text", AS2.Utilities.CombinePresenceString("Browsing songs"));
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");
        }

        // Show the final score presence
        public static void showFinalScore()
        {
            // Block RPC?
            if(Game.Instance.settings.blockRPC)
                return;

            // Get the song
            Song song = Music.Instance.GetCurrentSong();

            // Setup presence
            presence.state = string.Format("Final Score: {0:n0}", ScorecardFinal.finalScore);
            presence.details = song.Name + " - " + song.artist.Name;
            presence.smallImageKey = "score";
            presence.smallImageText = "";
            // Zeroing endTimestamp removes the song countdown set by showPlaying, and the new
            // startTimestamp starts an elapsed timer on the results screen.
            presence.endTimestamp = 0;
            presence.startTimestamp = (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;

            // Update presence
            DiscordRPC.UpdatePresence(ref presence);

            // Update Steam presence
            Steamworks.SteamFriends.ClearRichPresence();
            // n0 adds group separators and drops decimals, matching the Discord state. For
            // example, 1234567 shows as 1,234,567 under en-US formatting.
            Steamworks.SteamFriends.SetRichPresence("text", AS2.Utilities.CombinePresenceString("Final Score: " + string.Format("{0:n0}", ScorecardFinal.finalScore)));
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");
        }

        // Show the playing presence
        public static void showPlaying()
        {
            // Block RPC?
            if(Game.Instance.settings.blockRPC)
                return;

            // Setup presence
            Song song = Music.Instance.GetCurrentSong();
            presence.smallImageKey = "play";
            presence.smallImageText = "Playing";
            // Zeroed so Discord shows only the countdown to the song's end and no elapsed timer.
            presence.startTimestamp = 0;
            presence.details = song.Name + " - " + song.artist.Name;
            presence.state = ModeSelect.GetCurrentMode().dir.Name;
            // The time left in the song is added to the current Unix second, so Discord counts
            // down to the end. Duration and position are each truncated first: a 240.8 s song at
            // position 90.6 s gives now + 240 - 90, a 150 s countdown. After a pause this must be
            // called again to recompute the end.
            presence.endTimestamp = (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds + (long)song.DurationSeconds - (long)Music.Instance.GetPosition();

            // Update presence
            DiscordRPC.UpdatePresence(ref presence);

            // Update Steam presence
            Steamworks.SteamFriends.ClearRichPresence();
            Steamworks.SteamFriends.SetRichPresence("text", "Surfing " + AS2.Utilities.GetCurrentSongTitleArtistString() + " on " + AS2.Utilities.GetCurrentModeString());
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");
        }

        // Show the loading a song presense
        public static void showLoadingSong()
        {
            // Block RPC?
            if(Game.Instance.settings.blockRPC)
                return;

            // Setup presence
            presence.smallImageKey = "loading";
            presence.smallImageText = "";
            // Zeroed so no elapsed timer shows while the song loads.
            presence.startTimestamp = 0;
            presence.details = "Loading song";
            presence.state = "";

            // Update presence
            DiscordRPC.UpdatePresence(ref presence);

            // Update Steam presence
            Steamworks.SteamFriends.ClearRichPresence();
            Steamworks.SteamFriends.SetRichPresence("text", AS2.Utilities.CombinePresenceString("Loading song"));
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");
        }

        // Show the paused during a song presence
        public static void showPaused()
        {
            // Block RPC?
            if(Game.Instance.settings.blockRPC)
                return;

            // Setup presence
            presence.smallImageKey = "pause";
            // details and state are left as they were, so the song and mode from showPlaying stay
            // visible beside the pause icon.
            presence.smallImageText = "Paused";
            // Stops the song countdown. The new startTimestamp counts how long the game has been
            // paused.
            presence.endTimestamp = 0;
            presence.startTimestamp = (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;

            // Update presence
            DiscordRPC.UpdatePresence(ref presence);

            // Update Steam presence
            Steamworks.SteamFriends.ClearRichPresence();
            // Same Steam text as showPlaying, with a '[Paused]' prefix.
            Steamworks.SteamFriends.SetRichPresence("text", "[Paused] Surfing " + AS2.Utilities.GetCurrentSongTitleArtistString() + " on " + AS2.Utilities.GetCurrentModeString());
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");
        }
    }
}
