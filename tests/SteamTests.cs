// The Steam account and the workshop on the Steamworks stand-in (which owns no app; its state is under <cwd>/steam_standin/):
// demo then free version, full only when the store says owned, and a mod uploaded, subscribed to, unpacked and unsubscribed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Steamworks;
using UnityEngine;
using Xunit;
using static SteamUserFriends;

public class SteamTests : IDisposable
{
	readonly string dir = PlayerRun.NewFolder();
	readonly string baseUrl = AS2.Globals.BaseUrl;

	public SteamTests()
	{
		AS2.Globals.BaseUrl = "http://127.0.0.1:9";
	}

	public void Dispose()
	{
		SteamApps.subscribed = false;
		AS2.Globals.BaseUrl = baseUrl;
		EngineLoop.Reset();
	}

	// Starts the game's Steam object as its first scene does (here in a scene of its own, added after the player's), in the
	// working folder, and runs it until the account is ready and the workshop's first downloads are done. The local user's
	// profile is given, so no web page is fetched.
	void Boot()
	{
		Directory.SetCurrentDirectory(dir);
		Application.SetBaseFolder(dir);
		EngineLoop.Reset();
		PlayerPrefs.Reload();
		Scenes.Register();
		var scenes = UnityEngine.SceneManagement.SceneManager.SceneTable;
		if (!scenes.Any(p => p.Key == "SteamTest")) scenes.Add(new KeyValuePair<string, Action>("SteamTest", null));
		UnityEngine.SceneManagement.SceneManager.LoadNow("SteamTest");
		GameObject go = new GameObject("SteamManager");
		go.AddComponent<SteamManagerAS2>();
		SteamUserFriends friends = go.AddComponent<SteamUserFriends>();
		go.AddComponent<SteamWorkshop>();
		typeof(SteamUserFriends).GetField("userDatas", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(friends,
			new Dictionary<ulong, SteamUserdata> { [SteamUser.GetSteamID().m_SteamID] = new SteamUserdata() });
		EngineLoop.Run(() => friends.ready, 600);
		EngineLoop.Run(null, 60);
		Assert.True(friends.ready);
	}

	[Fact]
	public void DemoBecomesFreeAfterFourRidesAndStaysFreeAfterARestart()
	{
		Boot();
		for (int i = 0; i < 4; i++)
		{
			Assert.Equal(GameVersions.demo, GameVersion);
			Messenger.Broadcast("GameplayStart");	// as Game.cs does when a ride starts
		}
		Assert.Equal(GameVersions.free, GameVersion);
		Boot();
		Assert.Equal(GameVersions.free, GameVersion);
	}

	[Fact]
	public void StoreSayingOwnedMakesItFull()
	{
		SteamApps.subscribed = true;
		Boot();
		Assert.Equal(GameVersions.full, GameVersion);
		for (int i = 0; i < 4; i++) Messenger.Broadcast("GameplayStart");
		Assert.Equal(GameVersions.full, GameVersion);
	}

	[Fact]
	public void ModUploadedThenSubscribedLandsInModsWithTheFilesTheIgnoreListKeeps()
	{
		Boot();
		string mod = Path.Combine(dir, "mods", "mymod");
		foreach (string f in new[] { "mymod.lua", "sub/a.txt", "private/secret.txt", "old.bak", "tool.exe", "uigraphic.jpg" })
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(mod, f)));
			File.WriteAllText(Path.Combine(mod, f), f);
		}
		File.WriteAllText(Path.Combine(mod, ".as2ignore"), "// no backups, nothing private\n\\.bak$\n^/private/\n");
		bool busy = true;
		Callback<int> idle = i => busy = false;
		Messenger<int>.AddListener("HideBusyAnimation", idle);
		SteamWorkshop.instance.UploadContent(false, mod, "My mod", "a test mod");
		EngineLoop.Run(() => !busy, 600);
		ulong id = Workshop.Items().Single();

		// Subscribed to on the workshop page; closing the Steam overlay then checks for new subscriptions.
		SteamUGC.SubscribeItem(new PublishedFileId_t(id));
		SteamWorkshop.instance.CheckForNewSubscriptions();
		string got = Path.Combine(dir, "mods", SteamUser.GetSteamID().m_SteamID.ToString(), "mymod");
		EngineLoop.Run(() => Directory.Exists(got) && !SteamWorkshop.CurrentlyDownloadingAllUGC, 600);
		Assert.Equal(new[] { "/.as2ignore", "/mymod.lua", "/sub/a.txt", "/uigraphic.jpg" },
			Directory.GetFiles(got, "*", SearchOption.AllDirectories).Select(f => f.Substring(got.Length)).OrderBy(f => f, StringComparer.Ordinal));

		// Pressed until the workshop takes it: it ignores the press while it still checks for the default subscriptions, which the stand-in does not hold.
		busy = true;
		EngineLoop.Run(() => { if (busy) SteamWorkshop.instance.UnsubscribeContent(false, got, "mymod"); return !busy; }, 600);
		Messenger<int>.RemoveListener("HideBusyAnimation", idle);
		Assert.DoesNotContain(id, Workshop.Subscribed());
	}
}
