// Stand-in for the Steamworks.NET library: handle types, enums and callback structs, as the game's scripts name them.
using System;

namespace Steamworks
{
	public struct CSteamID
	{
		public ulong m_SteamID;
		public CSteamID(ulong id) { m_SteamID = id; }
		public override string ToString() { return m_SteamID.ToString(); }
	}

	public struct AccountID_t
	{
		public uint m_AccountID;
		public AccountID_t(uint id) { m_AccountID = id; }
	}

	public struct AppId_t
	{
		public uint m_AppId;
		public AppId_t(uint id) { m_AppId = id; }
		public static explicit operator uint(AppId_t v) { return v.m_AppId; }
		public static explicit operator AppId_t(uint v) { return new AppId_t(v); }
		public override string ToString() { return m_AppId.ToString(); }
	}

	public struct PublishedFileId_t
	{
		public ulong m_PublishedFileId;
		public PublishedFileId_t(ulong id) { m_PublishedFileId = id; }
	}

	public struct UGCHandle_t
	{
		public ulong m_UGCHandle;
		public UGCHandle_t(ulong h) { m_UGCHandle = h; }
	}

	public struct UGCQueryHandle_t
	{
		public ulong m_UGCQueryHandle;
		public UGCQueryHandle_t(ulong h) { m_UGCQueryHandle = h; }
	}

	public struct PublishedFileUpdateHandle_t
	{
		public ulong m_PublishedFileUpdateHandle;
		public PublishedFileUpdateHandle_t(ulong h) { m_PublishedFileUpdateHandle = h; }
	}

	public struct SteamAPICall_t
	{
		public ulong m_SteamAPICall;
		public SteamAPICall_t(ulong h) { m_SteamAPICall = h; }
	}

	public struct HAuthTicket
	{
		public uint m_HAuthTicket;
		public HAuthTicket(uint h) { m_HAuthTicket = h; }
	}

	public struct HHTMLBrowser
	{
		public uint m_HHTMLBrowser;
		public HHTMLBrowser(uint h) { m_HHTMLBrowser = h; }
	}

	public enum EResult { k_EResultOK = 1, k_EResultFail = 2, k_EResultFileNotFound = 9, k_EResultIOFailure = 37 }
	public enum EFriendFlags { k_EFriendFlagAll = 0xFFFF }
	public enum EFriendRelationship { k_EFriendRelationshipNone = 0, k_EFriendRelationshipFriend = 3 }
	public enum EActivateGameOverlayToWebPageMode { k_EActivateGameOverlayToWebPageMode_Default = 0 }
	public enum EGamepadTextInputMode { k_EGamepadTextInputModeNormal = 0, k_EGamepadTextInputModePassword = 1 }
	public enum EGamepadTextInputLineMode { k_EGamepadTextInputLineModeSingleLine = 0, k_EGamepadTextInputLineModeMultipleLines = 1 }
	public enum ERemoteStoragePublishedFileVisibility { k_ERemoteStoragePublishedFileVisibilityPublic = 0 }
	public enum EWorkshopFileType { k_EWorkshopFileTypeCommunity = 0 }
	public enum EUserUGCList { k_EUserUGCList_Published = 0, k_EUserUGCList_Subscribed = 5 }
	public enum EUGCMatchingUGCType { k_EUGCMatchingUGCType_UsableInGame = 10 }
	public enum EUserUGCListSortOrder { k_EUserUGCListSortOrder_LastUpdatedDesc = 2 }
	public enum EUGCReadAction { k_EUGCRead_Close = 2 }

	public struct UserStatsReceived_t
	{
		public ulong m_nGameID;
		public EResult m_eResult;
		public CSteamID m_steamIDUser;
	}

	public struct GameOverlayActivated_t
	{
		public byte m_bActive;
	}

	public struct GamepadTextInputDismissed_t
	{
		public bool m_bSubmitted;
	}

	public struct HTML_BrowserReady_t
	{
		public HHTMLBrowser unBrowserHandle;
	}

	public struct HTML_StartRequest_t
	{
		public HHTMLBrowser unBrowserHandle;
	}

	public struct HTML_NeedsPaint_t
	{
		public HHTMLBrowser unBrowserHandle;
		public IntPtr pBGRA;
		public uint unWide;
		public uint unTall;
	}

	public struct RemoteStorageFileShareResult_t
	{
		public EResult m_eResult;
		public UGCHandle_t m_hFile;
	}

	public struct RemoteStoragePublishFileResult_t
	{
		public EResult m_eResult;
		public PublishedFileId_t m_nPublishedFileId;
	}

	public struct RemoteStorageUpdatePublishedFileResult_t
	{
		public EResult m_eResult;
		public PublishedFileId_t m_nPublishedFileId;
	}

	public struct RemoteStorageUnsubscribePublishedFileResult_t
	{
		public EResult m_eResult;
		public PublishedFileId_t m_nPublishedFileId;
	}

	public struct RemoteStorageDownloadUGCResult_t
	{
		public EResult m_eResult;
		public UGCHandle_t m_hFile;
		public int m_nSizeInBytes;
		public string m_pchFileName;
		public ulong m_ulSteamIDOwner;
	}

	public struct SteamUGCQueryCompleted_t
	{
		public UGCQueryHandle_t m_handle;
		public EResult m_eResult;
		public uint m_unNumResultsReturned;
		public uint m_unTotalMatchingResults;
	}

	public struct SteamUGCDetails_t
	{
		public PublishedFileId_t m_nPublishedFileId;
		public EResult m_eResult;
		public string m_rgchDescription;
		public ERemoteStoragePublishedFileVisibility m_eVisibility;
		public uint m_rtimeUpdated;
		public string m_rgchTags;
		public UGCHandle_t m_hFile;
		public UGCHandle_t m_hPreviewFile;
		public string m_pchFileName;
		public int m_nFileSize;
		public int m_nPreviewFileSize;
		public ulong m_ulSteamIDOwner;
	}
}
