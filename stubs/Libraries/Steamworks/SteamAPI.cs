// Stand-in for the Steamworks.NET library: one local signed-in user with no friends, stats kept in steam_standin/stats.json; owns no app.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace Steamworks
{
	internal static class StandIn
	{
		internal static readonly CSteamID User = new CSteamID(76561197970265729UL);

		internal static string Root
		{
			get { return Path.Combine(Directory.GetCurrentDirectory(), "steam_standin"); }
		}

		internal static Dictionary<string, string> ReadMap(string path)
		{
			return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : null;
		}

		internal static void WriteMap(string path, Dictionary<string, string> map)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
		}
	}

	public static class SteamAPI
	{
		public static bool Init()
		{
			return true;
		}

		public static void Shutdown()
		{
		}

		public static void RunCallbacks()
		{
			Dispatcher.Run();
		}

		public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
		{
			return false;
		}
	}

	public static class SteamUser
	{
		private static uint tickets;

		public static bool BLoggedOn()
		{
			return true;
		}

		public static CSteamID GetSteamID()
		{
			return StandIn.User;
		}

		public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
		{
			tickets++;
			List<byte> t = new List<byte>(BitConverter.GetBytes(StandIn.User.m_SteamID));
			t.AddRange(BitConverter.GetBytes(SteamUtils.GetAppID().m_AppId));
			t.AddRange(BitConverter.GetBytes(tickets));
			t.AddRange(BitConverter.GetBytes((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
			int n = Math.Min(t.Count, Math.Min(cbMaxTicket, pTicket.Length));
			t.CopyTo(0, pTicket, 0, n);
			pcbTicket = (uint)n;
			return new HAuthTicket(tickets);
		}
	}

	public static class SteamFriends
	{
		public static string GetPersonaName()
		{
			string name = Environment.UserName;
			return string.IsNullOrEmpty(name) ? "Player" : name;
		}

		public static int GetFriendCount(EFriendFlags iFriendFlags)
		{
			return 0;
		}

		public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags)
		{
			return new CSteamID(0);
		}

		public static EFriendRelationship GetFriendRelationship(CSteamID steamIDFriend)
		{
			return EFriendRelationship.k_EFriendRelationshipNone;
		}

		public static string GetFriendPersonaName(CSteamID steamIDFriend)
		{
			return string.Empty;
		}

		public static void ActivateGameOverlayToWebPage(string pchURL, EActivateGameOverlayToWebPageMode eMode)
		{
		}

		public static bool SetRichPresence(string pchKey, string pchValue)
		{
			return true;
		}

		public static void ClearRichPresence()
		{
		}
	}

	public static class SteamUserStats
	{
		private static Dictionary<string, string> values;

		private static string FilePath
		{
			get { return Path.Combine(StandIn.Root, "stats.json"); }
		}

		private static Dictionary<string, string> Values
		{
			get { return values ?? (values = StandIn.ReadMap(FilePath) ?? new Dictionary<string, string>()); }
		}

		private static double Get(string key)
		{
			return Values.TryGetValue(key, out string v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
		}

		private static bool Set(string key, double value)
		{
			Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
			return true;
		}

		public static bool RequestCurrentStats()
		{
			values = null;
			Dispatcher.Post(new UserStatsReceived_t { m_nGameID = SteamUtils.GetAppID().m_AppId, m_eResult = EResult.k_EResultOK, m_steamIDUser = StandIn.User });
			return true;
		}

		public static bool GetStat(string pchName, out int pData)
		{
			pData = (int)Get("stat:" + pchName);
			return true;
		}

		public static bool GetStat(string pchName, out float pData)
		{
			pData = (float)Get("stat:" + pchName);
			return true;
		}

		public static bool SetStat(string pchName, int nData)
		{
			return Set("stat:" + pchName, nData);
		}

		public static bool SetStat(string pchName, float fData)
		{
			return Set("stat:" + pchName, fData);
		}

		public static bool GetAchievement(string pchName, out bool pbAchieved)
		{
			pbAchieved = Get("achievement:" + pchName) != 0;
			return true;
		}

		public static bool SetAchievement(string pchName)
		{
			return Set("achievement:" + pchName, 1);
		}

		public static bool ClearAchievement(string pchName)
		{
			return Set("achievement:" + pchName, 0);
		}

		public static bool StoreStats()
		{
			StandIn.WriteMap(FilePath, Values);
			return true;
		}

		public static bool ResetAllStats(bool bAchievementsToo)
		{
			foreach (string key in new List<string>(Values.Keys))
			{
				if (bAchievementsToo || key.StartsWith("stat:"))
				{
					Values.Remove(key);
				}
			}
			return StoreStats();
		}
	}

	public static class SteamApps
	{
		internal static bool subscribed;

		public static bool BIsSubscribed()
		{
			return subscribed;
		}

		public static bool BIsSubscribedApp(AppId_t appID)
		{
			return subscribed;
		}

		public static bool BIsDlcInstalled(AppId_t appID)
		{
			return subscribed;
		}

		public static string GetCurrentGameLanguage()
		{
			return "english";
		}
	}

	public static class SteamUtils
	{
		public static AppId_t GetAppID()
		{
			return new AppId_t(480);
		}

		public static string GetSteamUILanguage()
		{
			return "english";
		}

		public static bool IsOverlayEnabled()
		{
			return false;
		}

		public static bool IsSteamInBigPictureMode()
		{
			return false;
		}

		public static bool ShowGamepadTextInput(EGamepadTextInputMode eInputMode, EGamepadTextInputLineMode eLineInputMode, string pchDescription, uint unCharMax, string pchExistingText)
		{
			return false;
		}

		public static uint GetEnteredGamepadTextLength()
		{
			return 0;
		}

		public static bool GetEnteredGamepadTextInput(out string pchText, uint cchText)
		{
			pchText = string.Empty;
			return false;
		}
	}

	public static class SteamHTMLSurface
	{
		private static uint browsers;

		public static bool Init()
		{
			return true;
		}

		public static bool Shutdown()
		{
			return true;
		}

		public static SteamAPICall_t CreateBrowser(string pchUserAgent, string pchUserCSS)
		{
			return Dispatcher.Complete(new HTML_BrowserReady_t { unBrowserHandle = new HHTMLBrowser(++browsers) });
		}

		public static void RemoveBrowser(HHTMLBrowser unBrowserHandle)
		{
		}

		public static void SetSize(HHTMLBrowser unBrowserHandle, uint unWidth, uint unHeight)
		{
		}

		public static void LoadURL(HHTMLBrowser unBrowserHandle, string pchURL, string pchPostData)
		{
		}

		public static void AllowStartRequest(HHTMLBrowser unBrowserHandle, bool bAllowed)
		{
		}
	}
}
