// The player's scene table, menu scenes: title, name entry, hub, options and the other front-end scenes.
using System;
using UnityEngine;

public static partial class Scenes
{
	static void RegisterMenus()
	{
		Add("PreTitleScreen", () =>
		{
			Make("SteamManager", typeof(SteamManagerAS2), typeof(SteamUserFriends), typeof(SteamWorkshop));
			Make("LoadingPopup", typeof(LoadingPopup));
			Make("Advance").AddComponent<AdvanceSceneAfterTime>().nextScene = "Hub";
		});
		Add("LocalnameEntry", () => Make("LocalnameEntry", typeof(LocalnameEntry), typeof(HotseatPlayerNames)));
		Add("TitleScreen", () => Make("TitleScreen", typeof(UIGamepadManager), typeof(ButtonScripts), typeof(ChangeMainMenuToTrial), typeof(TrialCheck)));
		Add("Hub", () =>
		{
			Make("UIGamepadManager", typeof(UIGamepadManager));
			Make("HubManager", typeof(HubManager));
		});
		Add("alphadump", () => Make("alphadump", typeof(alphadump)));
	}
}
