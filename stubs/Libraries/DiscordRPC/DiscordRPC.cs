// Stand-in for the discord-rpc C# wrapper: nothing is sent; the last presence is kept in LastPresence.
public static partial class DiscordRPC
{
	public delegate void ReadyCallback();
	public delegate void DisconnectedCallback(int errorCode, string message);
	public delegate void ErrorCallback(int errorCode, string message);

	public struct EventHandlers
	{
		public ReadyCallback readyCallback;
		public DisconnectedCallback disconnectedCallback;
		public ErrorCallback errorCallback;
	}

	public struct RichPresence
	{
		public string state;
		public string details;
		public long startTimestamp;
		public long endTimestamp;
		public string largeImageKey;
		public string largeImageText;
		public string smallImageKey;
		public string smallImageText;
	}

	public static RichPresence LastPresence;

	public static void Initialize(string applicationId, ref EventHandlers handlers, bool autoRegister, string optionalSteamId)
	{
	}

	public static void UpdatePresence(ref RichPresence presence)
	{
		LastPresence = presence;
	}
}
