/*
 * Manages the player's workshop content through the Steamworks remote storage and UGC APIs. It
 * lists subscribed and published items, downloads subscribed zips and extracts them into skins or
 * mods folders under rootPath, uploads a local folder as a zip, unsubscribes, and opens an item's
 * page. The steamState field serializes the work: most coroutines wait until it is back to
 * nothing, set their own state, and reset it when done. Steam results arrive through the
 * CallResult callbacks registered in Start. These fill result containers or counters that the
 * waiting coroutines poll each frame, and Start then begins a full download pass.
 */
using Ionic.Zip;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Meant to exist once in a scene; instance and Exists look it up lazily and cache it in
/// s_Instance.
/// </summary>
public class SteamWorkshop : MonoBehaviour
{
	/// <summary>
	/// Filled by OnFileShareResult. UploadUGC clears ready before calling FileShare and polls it
	/// each frame until the callback sets it.
	/// </summary>
	private struct FileShareResultContainer
	{
		public bool ready;

		public ulong handle;

		public bool ioFailure;
	}

	/// <summary>
	/// One workshop item's details, copied out of a SteamUGCDetails_t by StoreRemoteFileDetails and
	/// kept in both the subscribed and the published lists.
	/// </summary>
	private struct GetPublishedFileDetailsResultContainer
	{
		public bool ioFailure;

		public ulong handle;

		public ulong publishedFileID;

		public uint timeUpdated;

		/// <summary>
		/// Tag text from Steam; the code only tests it with Contains for "skin" or "mod".
		/// </summary>
		public string tags;

		public string description;

		public ulong previewHandle;

		public int previewSize;

		/// <summary>
		/// Owner's id. It also names the folder between skins/ or mods/ and the item's folder, and
		/// GetWorkshopID and UnsubscribeUGC parse that folder name back.
		/// </summary>
		public ulong steamIDOwner;

		/// <summary>
		/// Cloud file name of the zip; the local item folder is this name without its extension.
		/// </summary>
		public string fileName;

		public int fileSize;

		public ERemoteStoragePublishedFileVisibility visibility;
	}

	/// <summary>
	/// Filled by OnPublishFileResult; ioFailure is true for a transport failure or for any result
	/// other than OK.
	/// </summary>
	private struct PublishFileResultContainer
	{
		public bool ready;

		public ulong publishedFileId;

		public bool ioFailure;
	}

	/// <summary>
	/// nothing must stay the first member (value 0), because the code tests idleness with
	/// steamState != 0.
	/// </summary>
	private enum SteamState
	{
		nothing,
		enumeratingSubscribedFiles,
		enumeratingPublishedFiles,
		uploadingUGC,
		downloadingUGC,
		unsubscribing,
		openingworkshoptoitem
	}

	/// <summary>
	/// Filled by OnUpdatePublishedFileResult with the same ready/poll pattern, for
	/// CommitPublishedFileUpdate.
	/// </summary>
	private struct UpdatePublishedFileResultContainer
	{
		public bool ready;

		public ulong publishedFileId;

		public bool ioFailure;
	}

	/// <summary>
	/// Counts the results OnQueryCompleted has stored during the current GetUGC run. GetUGC treats
	/// a change in this value as the sign that a page has arrived.
	/// </summary>
	private uint currentSubscribedEnumerationIndex;

	private SteamState steamState;

	private CallResult<RemoteStorageDownloadUGCResult_t> m_DownloadUGCResult;

	private CallResult<RemoteStorageFileShareResult_t> m_OnFileShareResult;

	private CallResult<RemoteStoragePublishFileResult_t> m_OnPublishFileResult;

	private CallResult<RemoteStorageUpdatePublishedFileResult_t> m_OnUpdatePublishedFileResult;

	private CallResult<RemoteStorageUnsubscribePublishedFileResult_t> m_OnUnsubscribePublishedFileResult;

	private CallResult<SteamUGCQueryCompleted_t> m_OnQueryCompleted;

	/// <summary>
	/// Ids that parallel mySubscribedFiles. They are used for set differences against rankedModes
	/// and patchSkins, and to detect new subscriptions.
	/// </summary>
	private List<ulong> mySubscribedFileIDs;

	private List<GetPublishedFileDetailsResultContainer> myPublishedFiles;

	private FileShareResultContainer fileShareResultContainer;

	private PublishFileResultContainer publishFileResultContainer;

	private UpdatePublishedFileResultContainer updatePublishedFileResultContainer;

	/// <summary>
	/// Set by UnsubscribeUGC before each call and cleared by the callback on any outcome.
	/// </summary>
	private bool waitingForUnsubscribeToComplete;

	/// <summary>
	/// GetUGC waits four times this value, 24 seconds of real time, for each page before giving up.
	/// </summary>
	private float enumerationTimeoutPerFile = 6f;

	/// <summary>
	/// Shared by both kinds of enumeration. -1 means no page has answered yet, 0 means failure
	/// (which ends the loops), and a positive value is the capped total of expected results.
	/// </summary>
	private int totalSubscribedFilesEnumerating = -1;

	/// <summary>
	/// Folder that holds the skins/ and mods/ directories; set in Start.
	/// </summary>
	public static string rootPath;

	private List<GetPublishedFileDetailsResultContainer> mySubscribedFiles;

	/// <summary>
	/// Incremented each time DownloadAllUGC starts a download. countUnzippedFiles is incremented by
	/// OnUGCDownload on every callback, whether it succeeds or fails, and DownloadAllUGC waits
	/// until the two counts match.
	/// </summary>
	private int totalFilesToUnzip;

	private int countUnzippedFiles;

	/// <summary>
	/// OnQueryCompleted reads its results from this handle, so only one query can be in flight at a
	/// time.
	/// </summary>
	private UGCQueryHandle_t activeQuery;

	private List<ulong> myPublishedFileIDs;

	private int timesDownloadAllUGC_completed;

	/// <summary>
	/// Static, so it can be read without the instance; true only while a DownloadAllUGC pass is
	/// running.
	/// </summary>
	public static bool CurrentlyDownloadingAllUGC = false;

	/// <summary>
	/// Carries the skin or mod choice from DownloadAllUGC to OnUGCDownload, because the download
	/// result carries no tags. This works because downloads are issued and awaited one at a time.
	/// </summary>
	private bool gCurrentDownloadIsSkin;

	private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// Workshop item ids that DownloadAllUGC subscribes to whenever they are missing from the
	/// subscription list.
	/// </summary>
	private ulong[] rankedModes = new ulong[7]
	{
		1743266413uL,
		449742483uL,
		1284989366uL,
		936441665uL,
		183052346uL,
		2405899348uL,
		936512005uL
	};

	/// <summary>
	/// Also subscribed automatically by DownloadAllUGC when missing.
	/// </summary>
	private ulong[] patchSkins = new ulong[2]
	{
		859341385uL,
		2423276176uL
	};

	private static SteamWorkshop s_Instance = null;

	/// <summary>
	/// Finds the scene object on first use. It stays null when none exists, and the warning is
	/// logged only in the editor.
	/// </summary>
	public static SteamWorkshop instance
	{
		get
		{
			if ((UnityEngine.Object)s_Instance == (UnityEngine.Object)null)
			{
				s_Instance = ((UnityEngine.Object.FindObjectOfType(typeof(SteamWorkshop)) as SteamWorkshop) as SteamWorkshop);
				if ((UnityEngine.Object)s_Instance == (UnityEngine.Object)null && UnityEngine.Application.isEditor)
				{
					UnityEngine.Debug.LogWarning("Could not locate a SteamWorkshop object. You should have exactly one SteamWorkshop in the scene.");
				}
			}
			return s_Instance;
		}
	}

	private void OnUpdatePublishedFileResult(RemoteStorageUpdatePublishedFileResult_t value, bool bIOFailure)
	{
		updatePublishedFileResultContainer.publishedFileId = value.m_nPublishedFileId.m_PublishedFileId;
		updatePublishedFileResultContainer.ready = true;
		updatePublishedFileResultContainer.ioFailure = (bIOFailure || value.m_eResult != EResult.k_EResultOK);
	}

	private void OnPublishFileResult(RemoteStoragePublishFileResult_t value, bool bIOFailure)
	{
		publishFileResultContainer.ready = true;
		publishFileResultContainer.publishedFileId = value.m_nPublishedFileId.m_PublishedFileId;
		publishFileResultContainer.ioFailure = (bIOFailure || value.m_eResult != EResult.k_EResultOK);
	}

	private void OnFileShareResult(RemoteStorageFileShareResult_t value, bool bIOFailure)
	{
		fileShareResultContainer.ready = true;
		fileShareResultContainer.ioFailure = (value.m_eResult == EResult.k_EResultIOFailure);
		fileShareResultContainer.handle = value.m_hFile.m_UGCHandle;
	}

	/// <summary>
	/// Always clears waitingForUnsubscribeToComplete, so the wait loop in UnsubscribeUGC ends on
	/// success and failure alike.
	/// </summary>
	private void OnUnsubscribePublishedFileResult(RemoteStorageUnsubscribePublishedFileResult_t value, bool bIOFailure)
	{
		bool flag = value.m_eResult == EResult.k_EResultIOFailure;
		bool flag2 = value.m_eResult == EResult.k_EResultOK;
		if (flag || !flag2)
		{
			UnityEngine.Debug.Log("error Problem unsubscribing from ugc. code: " + value.m_eResult.ToString() + " ioFailure:" + flag.ToString());
		}
		else
		{
			UnityEngine.Debug.Log("Unsubscribe successful");
		}
		waitingForUnsubscribeToComplete = false;
	}

	/// <summary>
	/// Maps a local item folder back to a subscribed item. An item matches when its tags contain
	/// the kind, its fileName equals the folder name plus ".zip" ignoring case, and the parent
	/// folder name parses to its owner id. Example: path ".../mods/123/mymod" matches "MyMod.zip"
	/// owned by 123. Returns null when nothing matches, including when the list is empty.
	/// </summary>
	public ulong? GetWorkshopID(bool isSkin, string path, string title)
	{
		UnityEngine.Debug.Log("GetWorkshopID");
		for (int i = 0; i < mySubscribedFiles.Count; i++)
		{
			if (mySubscribedFiles[i].tags.Contains(isSkin ? "skin" : "mod"))
			{
				DirectoryInfo directoryInfo = new DirectoryInfo(path);
				if (mySubscribedFiles[i].fileName.ToLower() == directoryInfo.Name.ToLower() + ".zip")
				{
					ulong result = 0uL;
					if (ulong.TryParse(directoryInfo.Parent.Name, out result) && result == mySubscribedFiles[i].steamIDOwner)
					{
						return mySubscribedFiles[i].publishedFileID;
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Opens the item's community page in the browser through SteamUserFriends.
	/// </summary>
	public void OpenWorkshopToContent(ulong workshopID)
	{
		SteamUserFriends.instance.BrowseTo("https://steamcommunity.com/sharedfiles/filedetails/?id=" + workshopID, false);
	}

	/// <summary>
	/// Refuses instead of queuing when another operation is running; the call is only logged.
	/// </summary>
	public void OpenWorkshopToContent(bool isSkin, string path, string title)
	{
		UnityEngine.Debug.Log("Open workshop to content " + path);
		if (steamState != 0)
		{
			UnityEngine.Debug.Log("Cant open workshop page because busy:" + steamState);
		}
		else
		{
			StartCoroutine(OpenWorkshopToUGC(isSkin, path, title));
		}
	}

	/// <summary>
	/// Holds the openingworkshoptoitem state and the busy animation for at least one frame, then
	/// returns to idle whether or not a match was found.
	/// </summary>
	private IEnumerator OpenWorkshopToUGC(bool isSkin, string path, string title)
	{
		if (steamState != 0)
		{
			UnityEngine.Debug.Log("OpenWorkshopToUGC Waiting while: " + steamState);
		}
		while (steamState != 0)
		{
			yield return new WaitForEndOfFrame();
		}
		Messenger<int>.Broadcast("ShowBusyAnimation", 0);
		steamState = SteamState.openingworkshoptoitem;
		// Only logs here; with an empty list GetWorkshopID returns null and no page opens.
		if (mySubscribedFiles.Count < 1)
		{
			UnityEngine.Debug.Log("Trying to open to workshop page, but Subscribed files count:" + mySubscribedFiles.Count);
		}
		ulong? workshopID = GetWorkshopID(isSkin, path, title);
		if (workshopID.HasValue)
		{
			OpenWorkshopToContent(workshopID.Value);
		}
		yield return new WaitForEndOfFrame();
		steamState = SteamState.nothing;
		Messenger<int>.Broadcast("HideBusyAnimation", 0);
	}

	public void UnsubscribeContent(bool isSkin, string path, string title)
	{
		if (steamState == SteamState.nothing)
		{
			StartCoroutine(UnsubscribeUGC(isSkin, path, title));
		}
	}

	/// <summary>
	/// Uses the same matching rules as GetWorkshopID, but unsubscribes from every match. Each call
	/// gets up to 5 seconds of real time for its callback. Once one wait times out, fubar stays
	/// true and the later waits are skipped. Afterwards the cached UI for that kind is invalidated
	/// and completion is broadcast.
	/// </summary>
	private IEnumerator UnsubscribeUGC(bool isSkin, string path, string title)
	{
		while (steamState != 0)
		{
			yield return new WaitForEndOfFrame();
		}
		Messenger<int>.Broadcast("ShowBusyAnimation", 0);
		steamState = SteamState.unsubscribing;
		bool fubar = false;
		for (int i = 0; i < mySubscribedFiles.Count; i++)
		{
			if (!mySubscribedFiles[i].tags.Contains(isSkin ? "skin" : "mod"))
			{
				continue;
			}
			DirectoryInfo directoryInfo = new DirectoryInfo(path);
			if (!(mySubscribedFiles[i].fileName.ToLower() == directoryInfo.Name.ToLower() + ".zip"))
			{
				continue;
			}
			ulong result = 0uL;
			if (!ulong.TryParse(directoryInfo.Parent.Name, out result) || result != mySubscribedFiles[i].steamIDOwner)
			{
				continue;
			}
			// Set before the call so that the callback's clearing of the flag cannot be lost.
			waitingForUnsubscribeToComplete = true;
			SteamAPICall_t hAPICall = SteamRemoteStorage.UnsubscribePublishedFile(new PublishedFileId_t(mySubscribedFiles[i].publishedFileID));
			m_OnUnsubscribePublishedFileResult.Set(hAPICall);
			float startSeconds = Time.realtimeSinceStartup;
			while (!fubar && waitingForUnsubscribeToComplete)
			{
				if (Time.realtimeSinceStartup - startSeconds > 5f)
				{
					fubar = true;
				}
				yield return new WaitForEndOfFrame();
			}
		}
		// Rebuilds the cached selection UI for the kind that changed, so the removed item
		// disappears from it.
		if (isSkin)
		{
			RingDesignManager.InvalideCachedUIObjects();
		}
		else
		{
			ModeSelect.InvalideCachedUIObjects();
		}
		steamState = SteamState.nothing;
		Messenger<int>.Broadcast("HideBusyAnimation", 0);
		Messenger<bool>.Broadcast("UnsubscribeUGCComplete", isSkin, MessengerMode.DONT_REQUIRE_LISTENER);
	}

	public void UploadContent(bool isSkin, string path, string title, string description)
	{
		if (steamState == SteamState.nothing)
		{
			StartCoroutine(UploadUGC(isSkin, path, title, description));
		}
	}

	/// <summary>
	/// First refreshes the published list to choose between publishing a new item and updating an
	/// existing one, matching by lower-case folder name plus ".zip". It then zips the files that
	/// are not ignored into memory and picks a preview image.
	/// </summary>
	private IEnumerator UploadUGC(bool isSkin, string path, string title, string description)
	{
		while (steamState != 0)
		{
			yield return new WaitForEndOfFrame();
		}
		Messenger<int>.Broadcast("ShowBusyAnimation", 0);
		steamState = SteamState.enumeratingPublishedFiles;
		// GetUGC sets steamState to nothing when it ends, so the upload state has to be set again
		// right after it.
		yield return StartCoroutine(GetMyUploadedContent());
		steamState = SteamState.uploadingUGC;
		// Example: path "C:/x/MyMod" gives text "mymod", zipFileName "mymod.zip" and, with a jpg
		// preview, previewImageName "premymod.jpg".
		string text = new DirectoryInfo(path).Name;
		text = text.ToLower();
		string zipFileName = text;
		zipFileName += ".zip";
		bool flag = false;
		ulong ugcId = 0uL;
		foreach (GetPublishedFileDetailsResultContainer myPublishedFile in myPublishedFiles)
		{
			if (myPublishedFile.fileName.ToLower() == zipFileName)
			{
				flag = true;
				ugcId = myPublishedFile.publishedFileID;
				break;
			}
		}
		byte[] array = null;
		using (ZipFile zipFile = new ZipFile())
		{
			// As2Ignore decides which files from the folder go into the zip; the title is stored
			// as the zip comment.
			As2Ignore.Get(path).ZipNonIgnoredFiles(path, zipFile);
			zipFile.Comment = title;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				zipFile.Save(memoryStream);
				array = memoryStream.ToArray();
			}
		}
		string value = null;
		// Preview candidates in order: the folder's jpg, its png, its uigraphic.jpg, then a
		// default from streaming assets. value stays null if none exists.
		if (File.Exists(path + "/workshop_image_640x360.jpg"))
		{
			value = path + "/workshop_image_640x360.jpg";
		}
		else if (File.Exists(path + "/workshop_image_640x360.png"))
		{
			value = path + "/workshop_image_640x360.png";
		}
		else if (File.Exists(path + "/uigraphic.jpg"))
		{
			value = path + "/uigraphic.jpg";
		}
		else if (File.Exists(UnityEngine.Application.streamingAssetsPath + "/workshop_image_640x360.jpg"))
		{
			value = UnityEngine.Application.streamingAssetsPath + "/workshop_image_640x360.jpg";
		}
		byte[] imgBytes = null;
		if (value != null)
		{
			imgBytes = File.ReadAllBytes(value);
		}
		// When value is null, Path.GetExtension returns null and the name becomes just "pre" plus
		// text.
		string previewImageName = "pre" + text + Path.GetExtension(value);
		List<string> tags = new List<string>
		{
			isSkin ? "skin" : "mod"
		};
		bool flag2 = false;
		// New item: write the zip to cloud storage, share it, and wait. Then write the preview and
		// publish it as public with the single kind tag, and wait again. On success ugcId becomes
		// the new item's id.
		if (!flag)
		{
			SteamRemoteStorage.FileWrite(zipFileName, array, array.Length);
			fileShareResultContainer.ready = false;
			SteamAPICall_t hAPICall = SteamRemoteStorage.FileShare(zipFileName);
			m_OnFileShareResult.Set(hAPICall);
			while (!fileShareResultContainer.ready)
			{
				yield return new WaitForEndOfFrame();
			}
			SteamRemoteStorage.FileWrite(previewImageName, imgBytes, imgBytes.Length);
			publishFileResultContainer.ready = false;
			SteamAPICall_t hAPICall2 = SteamRemoteStorage.PublishWorkshopFile(zipFileName, previewImageName, SteamManagerAS2.appid, title, description, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic, tags, EWorkshopFileType.k_EWorkshopFileTypeCommunity);
			m_OnPublishFileResult.Set(hAPICall2);
			while (!publishFileResultContainer.ready)
			{
				yield return new WaitForEndOfFrame();
			}
			flag2 = !publishFileResultContainer.ioFailure;
			ugcId = publishFileResultContainer.publishedFileId;
		}
		else
		{
			// Existing item: overwrite the same cloud file name, then build an update request that
			// replaces the file and the tags. The preview is replaced only when an image was
			// found. The request is committed and the code waits for the result.
			SteamRemoteStorage.FileWrite(zipFileName, array, array.Length);
			PublishedFileUpdateHandle_t updateHandle = SteamRemoteStorage.CreatePublishedFileUpdateRequest(new PublishedFileId_t(ugcId));
			SteamRemoteStorage.UpdatePublishedFileFile(updateHandle, zipFileName);
			SteamRemoteStorage.UpdatePublishedFileTags(updateHandle, tags);
			if (value != null)
			{
				SteamRemoteStorage.FileWrite(previewImageName, imgBytes, imgBytes.Length);
				SteamRemoteStorage.UpdatePublishedFilePreviewFile(updateHandle, previewImageName);
			}
			updatePublishedFileResultContainer.ready = false;
			SteamAPICall_t hAPICall = SteamRemoteStorage.CommitPublishedFileUpdate(updateHandle);
			m_OnUpdatePublishedFileResult.Set(hAPICall);
			while (!updatePublishedFileResultContainer.ready)
			{
				yield return new WaitForEndOfFrame();
			}
			flag2 = !updatePublishedFileResultContainer.ioFailure;
		}
		// On success, reports the upload achievement and opens the item's page.
		if (flag2)
		{
			SteamAchievements.instance.Report_JustUploadedWorkshopContent(isSkin);
			SteamUserFriends.instance.BrowseTo("https://steamcommunity.com/sharedfiles/filedetails/?id=" + ugcId.ToString(), false);
		}
		steamState = SteamState.nothing;
		Messenger<int>.Broadcast("HideBusyAnimation", 0);
	}

	/// <summary>
	/// Registers all CallResults once Steam is ready, then runs the first full download pass.
	/// </summary>
	private IEnumerator Start()
	{
		UnityEngine.Debug.Log("SteamWorkshop Start");
		// rootPath is the parent of Application.dataPath, e.g. "/Games/X/X_Data" gives "/Games/X".
		// On macOS dataPath is the bundle's Contents folder, so the code goes up two levels to
		// reach the folder that holds the app.
		rootPath = UnityEngine.Application.dataPath.Substring(0, UnityEngine.Application.dataPath.LastIndexOf('/'));
		if (UnityEngine.Application.platform == RuntimePlatform.OSXPlayer)
		{
			rootPath = new DirectoryInfo(UnityEngine.Application.dataPath).Parent.Parent.FullName;
		}
		// Created early so that CheckForNewSubscriptionsCO can read it before the first
		// enumeration.
		mySubscribedFileIDs = new List<ulong>();
		while (!SteamManagerAS2.hasFinishedAttemptingInit)
		{
			yield return new WaitForEndOfFrame();
		}
		// If initialization failed, no CallResults are created and no download pass starts.
		if (!SteamManagerAS2.Initialized)
		{
			UnityEngine.Debug.Log("error SteamInterface startup failed!");
			yield break;
		}
		UnityEngine.Debug.Log("is cloud enabled for account:" + SteamRemoteStorage.IsCloudEnabledForAccount().ToString());
		UnityEngine.Debug.Log("is cloud enabled for app:" + SteamRemoteStorage.IsCloudEnabledForApp().ToString());
		m_DownloadUGCResult = CallResult<RemoteStorageDownloadUGCResult_t>.Create(OnUGCDownload);
		m_OnFileShareResult = CallResult<RemoteStorageFileShareResult_t>.Create(OnFileShareResult);
		m_OnPublishFileResult = CallResult<RemoteStoragePublishFileResult_t>.Create(OnPublishFileResult);
		m_OnUpdatePublishedFileResult = CallResult<RemoteStorageUpdatePublishedFileResult_t>.Create(OnUpdatePublishedFileResult);
		m_OnUnsubscribePublishedFileResult = CallResult<RemoteStorageUnsubscribePublishedFileResult_t>.Create(OnUnsubscribePublishedFileResult);
		m_OnQueryCompleted = CallResult<SteamUGCQueryCompleted_t>.Create(OnQueryCompleted);
		// A failed As2Ignore initialization is only logged and does not stop the download pass.
		try
		{
			As2Ignore.Init();
		}
		catch (Exception ex)
		{
			UnityEngine.Debug.LogError("*** AS2Ignore failed to Init: " + ex);
		}
		StartCoroutine(DownloadAllUGC());
	}

	/// <summary>
	/// Copies one query result into a container and adds it to the list chosen by the current
	/// steamState. In any other state the details are dropped.
	/// </summary>
	private void StoreRemoteFileDetails(SteamUGCDetails_t value)
	{
		GetPublishedFileDetailsResultContainer getPublishedFileDetailsResultContainer = default(GetPublishedFileDetailsResultContainer);
		getPublishedFileDetailsResultContainer.ioFailure = (value.m_eResult == EResult.k_EResultIOFailure);
		getPublishedFileDetailsResultContainer.handle = value.m_hFile.m_UGCHandle;
		getPublishedFileDetailsResultContainer.publishedFileID = value.m_nPublishedFileId.m_PublishedFileId;
		getPublishedFileDetailsResultContainer.timeUpdated = value.m_rtimeUpdated;
		getPublishedFileDetailsResultContainer.tags = value.m_rgchTags;
		getPublishedFileDetailsResultContainer.description = value.m_rgchDescription;
		getPublishedFileDetailsResultContainer.previewHandle = value.m_hPreviewFile.m_UGCHandle;
		getPublishedFileDetailsResultContainer.previewSize = value.m_nPreviewFileSize;
		getPublishedFileDetailsResultContainer.steamIDOwner = value.m_ulSteamIDOwner;
		getPublishedFileDetailsResultContainer.fileName = value.m_pchFileName;
		getPublishedFileDetailsResultContainer.fileSize = value.m_nFileSize;
		getPublishedFileDetailsResultContainer.visibility = value.m_eVisibility;
		if (steamState == SteamState.enumeratingSubscribedFiles)
		{
			mySubscribedFileIDs.Add(value.m_nPublishedFileId.m_PublishedFileId);
			mySubscribedFiles.Add(getPublishedFileDetailsResultContainer);
		}
		else if (steamState == SteamState.enumeratingPublishedFiles)
		{
			myPublishedFileIDs.Add(value.m_nPublishedFileId.m_PublishedFileId);
			myPublishedFiles.Add(getPublishedFileDetailsResultContainer);
		}
	}

	/// <summary>
	/// On an I/O failure, or a total above 1500, the total is set to 0; that ends GetUGC's loops
	/// and makes it clear the lists. Otherwise the total is capped at 600 and each returned result
	/// is stored while the index advances. Example: a total of 75 with 50 per page leaves the index
	/// at 50 after page 1, so page 2 is requested, and the loop stops at 75.
	/// </summary>
	private void OnQueryCompleted(SteamUGCQueryCompleted_t value, bool bIOFailure)
	{
		UnityEngine.Debug.Log("OnQueryCompleted. NumResultsReturned:" + value.m_unNumResultsReturned + value.ToString());
		if (bIOFailure || value.m_unTotalMatchingResults < 0 || value.m_unTotalMatchingResults > 1500)
		{
			totalSubscribedFilesEnumerating = 0;
			UnityEngine.Debug.Log("query failure");
			return;
		}
		totalSubscribedFilesEnumerating = (int)Mathf.Min(600f, Mathf.Max(0f, value.m_unTotalMatchingResults));
		SteamUGCDetails_t pDetails = default(SteamUGCDetails_t);
		for (uint i = 0u; i < value.m_unNumResultsReturned; i++)
		{
			SteamUGC.GetQueryUGCResult(activeQuery, i, out pDetails);
			StoreRemoteFileDetails(pDetails);
			currentSubscribedEnumerationIndex++;
		}
	}

	/// <summary>
	/// Runs GetUGC for the user's published list and waits for it to finish.
	/// </summary>
	private IEnumerator GetMyUploadedContent()
	{
		yield return StartCoroutine(GetUGC(true));
	}

	/// <summary>
	/// Runs GetUGC for the user's subscribed list and waits for it to finish.
	/// </summary>
	private IEnumerator GetMySubscribedContent(bool getDetails)
	{
		yield return StartCoroutine(GetUGC(false));
	}

	/// <summary>
	/// Resets the counters and the chosen list, then requests pages starting at 1: usable-in-game
	/// items for this app, most recently updated first. The loop runs while the total is unknown
	/// (-1) or not yet reached, and stops on 0 or on a timeout. It always leaves steamState at
	/// nothing.
	/// </summary>
	private IEnumerator GetUGC(bool gettingPublishedFiles)
	{
		UnityEngine.Debug.Log("GetUGC");
		steamState = (gettingPublishedFiles ? SteamState.enumeratingPublishedFiles : SteamState.enumeratingSubscribedFiles);
		totalSubscribedFilesEnumerating = -1;
		currentSubscribedEnumerationIndex = 0u;
		if (gettingPublishedFiles)
		{
			myPublishedFiles = new List<GetPublishedFileDetailsResultContainer>();
			myPublishedFileIDs = new List<ulong>();
		}
		else
		{
			mySubscribedFiles = new List<GetPublishedFileDetailsResultContainer>();
			mySubscribedFileIDs = new List<ulong>();
		}
		bool bailDueToQueryTimeout = false;
		uint prev_currentSuscribedEnumerationIndex = currentSubscribedEnumerationIndex;
		for (uint page = 1u; totalSubscribedFilesEnumerating != 0 && !bailDueToQueryTimeout && (totalSubscribedFilesEnumerating < 0 || (ulong)currentSubscribedEnumerationIndex < (ulong)totalSubscribedFilesEnumerating); page++)
		{
			yield return new WaitForEndOfFrame();
			activeQuery = SteamUGC.CreateQueryUserUGCRequest(new AccountID_t((uint)SteamUserFriends.instance.steamid), (!gettingPublishedFiles) ? EUserUGCList.k_EUserUGCList_Subscribed : EUserUGCList.k_EUserUGCList_Published, EUGCMatchingUGCType.k_EUGCMatchingUGCType_UsableInGame, EUserUGCListSortOrder.k_EUserUGCListSortOrder_LastUpdatedDesc, SteamManagerAS2.appid, SteamManagerAS2.appid, page);
			SteamAPICall_t hAPICall = SteamUGC.SendQueryUGCRequest(activeQuery);
			m_OnQueryCompleted.Set(hAPICall);
			float startSeconds = Time.realtimeSinceStartup;
			int timesWaitPrinted = 0;
			// Waits until the callback advances the index or sets the total to 0, or until the
			// timeout is reached.
			while (totalSubscribedFilesEnumerating != 0 && !bailDueToQueryTimeout && currentSubscribedEnumerationIndex == prev_currentSuscribedEnumerationIndex)
			{
				if (timesWaitPrinted < 10)
				{
					int num = timesWaitPrinted;
					timesWaitPrinted = num + 1;
				}
				yield return new WaitForEndOfFrame();
				if (Time.realtimeSinceStartup - startSeconds > enumerationTimeoutPerFile * 4f)
				{
					UnityEngine.Debug.LogWarning("Timed out waiting for subscribed fileIDs. Bailing");
					bailDueToQueryTimeout = true;
				}
			}
			prev_currentSuscribedEnumerationIndex = currentSubscribedEnumerationIndex;
			// Each page's query is released after it is answered or times out.
			SteamUGC.ReleaseQueryUGCRequest(activeQuery);
		}
		// A timed-out or failed run empties the list, so callers see no items rather than a
		// partial set.
		if (bailDueToQueryTimeout || totalSubscribedFilesEnumerating == 0)
		{
			if (gettingPublishedFiles)
			{
				myPublishedFiles.Clear();
				myPublishedFileIDs.Clear();
			}
			else
			{
				mySubscribedFiles.Clear();
				mySubscribedFileIDs.Clear();
			}
		}
		steamState = SteamState.nothing;
	}

	public void CheckForNewSubscriptions()
	{
		UnityEngine.Debug.Log("CheckForNewSubscriptions");
		StartCoroutine(CheckForNewSubscriptionsCO());
	}

	/// <summary>
	/// Snapshots the known ids, enumerates the subscriptions again, and starts a full
	/// DownloadAllUGC as soon as any id is new.
	/// </summary>
	private IEnumerator CheckForNewSubscriptionsCO()
	{
		bool hadToWait = false;
		if (steamState != 0)
		{
			hadToWait = true;
			UnityEngine.Debug.Log("waiting in CheckForNewSubscriptionsCO while steamstate is:" + steamState.ToString());
		}
		while (steamState != 0)
		{
			yield return new WaitForEndOfFrame();
		}
		List<ulong> alreadyKnownSubscriptions = new List<ulong>();
		for (int i = 0; i < mySubscribedFileIDs.Count; i++)
		{
			alreadyKnownSubscriptions.Add(mySubscribedFileIDs[i]);
		}
		yield return StartCoroutine(GetMySubscribedContent(false));
		bool flag = false;
		for (int j = 0; j < mySubscribedFileIDs.Count; j++)
		{
			if (!alreadyKnownSubscriptions.Contains(mySubscribedFileIDs[j]))
			{
				flag = true;
				break;
			}
		}
		if (flag)
		{
			StartCoroutine(DownloadAllUGC());
		}
		else
		{
			steamState = SteamState.nothing;
		}
	}

	/// <summary>
	/// Converts whole seconds since the Unix epoch to a UTC DateTime; for example, 86400 gives one
	/// day after the epoch.
	/// </summary>
	public static DateTime DateTimeFromUnixTimestampSeconds(long seconds)
	{
		return UnixEpoch.AddSeconds(seconds);
	}

	/// <summary>
	/// Truncates the fractional seconds when casting to long.
	/// </summary>
	public static long GetCurrentUnixTimestampSeconds()
	{
		return (long)(DateTime.UtcNow - UnixEpoch).TotalSeconds;
	}

	public static long GetUnixTimestampSeconds(DateTime dt_utc)
	{
		return (long)(dt_utc - UnixEpoch).TotalSeconds;
	}

	/// <summary>
	/// Waits until idle, enumerates subscriptions, and subscribes to any built-in items that are
	/// missing. It then decides per item whether to download, awaiting each download before moving
	/// to the next. At the end it invalidates caches, reports subscription counts to achievements,
	/// and checks again for subscriptions when it subscribed to anything.
	/// </summary>
	public IEnumerator DownloadAllUGC()
	{
		UnityEngine.Debug.Log("DownloadALLUGC");
		yield return new WaitForEndOfFrame();
		bool hadToWait = false;
		if (steamState != 0)
		{
			UnityEngine.Debug.Log("DowloadAllUGC waiting while steamState is " + steamState + ". wait start time:" + Time.realtimeSinceStartup);
			hadToWait = true;
		}
		while (steamState != 0)
		{
			yield return new WaitForEndOfFrame();
		}
		if (hadToWait)
		{
			UnityEngine.Debug.Log("DowloadAllUGC done waiting. continue. wait end time:" + Time.realtimeSinceStartup);
		}
		UnityEngine.Debug.Log("starting UGC download ALL");
		CurrentlyDownloadingAllUGC = true;
		yield return StartCoroutine(GetMySubscribedContent(true));
		steamState = SteamState.downloadingUGC;
		// Except is deferred, so these differences are computed when the foreach loops iterate
		// them and again by Count at the end.
		IEnumerable<ulong> missingRankedInstalled = rankedModes.ToList().Except(mySubscribedFileIDs);
		IEnumerable<ulong> missingPatchSkinsInstalled = patchSkins.ToList().Except(mySubscribedFileIDs);
		foreach (ulong item in missingRankedInstalled)
		{
			Console.WriteLine("Subbing to: " + item);
			// The subscription results are not awaited. New items are therefore not in this pass's
			// list, which is why CheckForNewSubscriptions runs at the end.
			SteamUGC.SubscribeItem(new PublishedFileId_t(item));
		}
		foreach (ulong item2 in missingPatchSkinsInstalled)
		{
			Console.WriteLine("Subbing to: " + item2);
			SteamUGC.SubscribeItem(new PublishedFileId_t(item2));
		}
		totalFilesToUnzip = 0;
		countUnzippedFiles = 0;
		int totalSkinsDownloaded = 0;
		int totalModsDownloaded = 0;
		// Downloads pause while a gameplay scene is loaded; the StartsWith test also covers the
		// third name.
		string[] sceneHintsForGameplay = new string[3]
		{
			"GameplayTricky",
			"RestartGameplay",
			"GameplayTricky_GI"
		};
		int numSkinsSubscribed = 0;
		int numModsSubscribed = 0;
		for (int i = 0; i < mySubscribedFiles.Count; i++)
		{
			GetPublishedFileDetailsResultContainer kv = mySubscribedFiles[i];
			while (UnityEngine.Application.loadedLevelName == sceneHintsForGameplay[0] || UnityEngine.Application.loadedLevelName == sceneHintsForGameplay[1] || UnityEngine.Application.loadedLevelName.StartsWith("GameplayTricky"))
			{
				yield return new WaitForEndOfFrame();
			}
			ulong num = 0uL;
			// flag starts as true and stays true when the try block throws before assigning it, so
			// such items count as skins.
			bool flag = true;
			string text = null;
			if (kv.fileName != null && kv.handle != 0L)
			{
				try
				{
					flag = kv.tags.ToLower().Contains("skin");
					num = kv.steamIDOwner;
					// Example: owner 123 and "Cool.zip" give rootPath + "/mods/123/Cool". This is
					// the same layout OnUGCDownload writes and GetWorkshopID parses.
					text = rootPath + (flag ? "/skins/" : "/mods/") + num + "/" + Path.GetFileNameWithoutExtension(kv.fileName);
				}
				catch (Exception ex)
				{
					UnityEngine.Debug.LogWarning("UGC download path problem (possibly deleted content you were subscribed to): " + ex.ToString());
					text = null;
				}
			}
			if (kv.tags == null)
			{
				UnityEngine.Debug.LogWarning("tags not found, defaulting to MOD");
			}
			if (flag)
			{
				numSkinsSubscribed++;
			}
			else
			{
				numModsSubscribed++;
			}
			if (text != null && !string.IsNullOrEmpty(kv.fileName))
			{
				bool flag2 = true;
				// The download is skipped when the local folder's last write time (in UTC) is at
				// or after the item's update time. OnUGCDownload stamps that time after
				// extracting.
				DateTime t = DateTimeFromUnixTimestampSeconds(kv.timeUpdated);
				if (Directory.Exists(text))
				{
					DirectoryInfo directoryInfo = new DirectoryInfo(text);
					DateTime t2 = directoryInfo.LastWriteTime.ToUniversalTime();
					if (DateTime.Compare(t2, t) >= 0)
					{
						flag2 = false;
						// Inside a fixed window of write times, a folder holding at most one file
						// is downloaded again anyway.
						if (t2 < new DateTime(2022, 3, 12, 0, 0, 0, DateTimeKind.Utc) && t2 > new DateTime(2022, 3, 2, 14, 0, 0, DateTimeKind.Utc) && directoryInfo.GetFiles().Length <= 1)
						{
							flag2 = true;
						}
					}
				}
				if (flag2)
				{
					totalFilesToUnzip++;
					UnityEngine.Debug.Log("starting download for UGC:" + kv.fileName);
					// OnUGCDownload increments the counter on every outcome, so this wait ends
					// even when a download fails.
					int oldCountUnzippedFiles = countUnzippedFiles;
					gCurrentDownloadIsSkin = flag;
					if (flag)
					{
						totalSkinsDownloaded++;
					}
					else
					{
						totalModsDownloaded++;
					}
					SteamAPICall_t hAPICall = SteamRemoteStorage.UGCDownload(new UGCHandle_t(kv.handle), 0u);
					m_DownloadUGCResult.Set(hAPICall);
					while (countUnzippedFiles == oldCountUnzippedFiles)
					{
						yield return new WaitForEndOfFrame();
					}
				}
			}
			else
			{
				UnityEngine.Debug.LogWarning("not downloading ugc. Filename:" + kv.fileName + "+ Handle:" + kv.handle.ToString());
			}
		}
		// Because each download was awaited above, the final wait is normally satisfied already.
		int totalFilesDownloaded = totalFilesToUnzip;
		UnityEngine.Debug.Log("downloaded " + totalFilesToUnzip + " UGCs");
		while (countUnzippedFiles < totalFilesToUnzip)
		{
			yield return new WaitForEndOfFrame();
		}
		// State is cleared before CheckForNewSubscriptions, which waits for nothing before it
		// proceeds.
		steamState = SteamState.nothing;
		timesDownloadAllUGC_completed++;
		if (totalFilesDownloaded > 0)
		{
			if (totalSkinsDownloaded > 0)
			{
				RingDesignManager.InvalideCachedUIObjects();
			}
			if (totalModsDownloaded > 0)
			{
				ModeSelect.InvalideCachedUIObjects();
			}
		}
		CurrentlyDownloadingAllUGC = false;
		SteamAchievements.instance.Report_HasSubscribedToMods(numModsSubscribed);
		SteamAchievements.instance.Report_HasSubscribedToSkins(numSkinsSubscribed);
		if (missingRankedInstalled.Count() != 0 || missingPatchSkinsInstalled.Count() != 0)
		{
			CheckForNewSubscriptions();
		}
	}

	/// <summary>
	/// For an OK result, reads the whole file with one UGCRead that also closes it, and logs when
	/// the size differs. The zip is unpacked from memory into the path DownloadAllUGC uses, built
	/// from gCurrentDownloadIsSkin and the result's owner and file name. Exceptions are logged, and
	/// the counter is incremented on every path.
	/// </summary>
	private void OnUGCDownload(RemoteStorageDownloadUGCResult_t value, bool bIOFailure)
	{
		bool flag = value.m_eResult == EResult.k_EResultOK;
		if (!bIOFailure & flag)
		{
			byte[] array = new byte[value.m_nSizeInBytes];
			if (SteamRemoteStorage.UGCRead(value.m_hFile, array, value.m_nSizeInBytes, 0u, EUGCReadAction.k_EUGCRead_Close) != value.m_nSizeInBytes)
			{
				UnityEngine.Debug.Log("error SteamWorkshop file read wasn't expected size!");
			}
			else
			{
				try
				{
					using (ZipFile zipFile = ZipFile.Read(new MemoryStream(array)))
					{
						ulong steamIDOwner = value.m_ulSteamIDOwner;
						bool flag2 = gCurrentDownloadIsSkin;
						string text = rootPath + (flag2 ? "/skins/" : "/mods/") + steamIDOwner + "/" + Path.GetFileNameWithoutExtension(value.m_pchFileName);
						if (!Directory.Exists(text))
						{
							Directory.CreateDirectory(text);
						}
						UnityEngine.Debug.Log("Extracting UGC to:" + text);
						// Extraction goes through As2Ignore with the list returned by VirusesGet.
						As2Ignore.VirusesSafeExtract(zipFile, text, As2Ignore.VirusesGet());
						// Stamping the folder with the current time makes the next pass treat this
						// item as up to date.
						new DirectoryInfo(text).LastWriteTime = DateTime.Now;
					}
				}
				catch (Exception ex)
				{
					UnityEngine.Debug.LogError("*** UGC download (with scan) failed: " + ex);
				}
			}
		}
		else
		{
			UnityEngine.Debug.Log("ioFailure error on CallbackUGCDownload");
		}
		countUnzippedFiles++;
	}

	/// <summary>
	/// Performs the same lazy lookup as instance, without the warning, and returns whether a
	/// SteamWorkshop was found.
	/// </summary>
	public static bool Exists()
	{
		if ((UnityEngine.Object)s_Instance == (UnityEngine.Object)null)
		{
			s_Instance = ((UnityEngine.Object.FindObjectOfType(typeof(SteamWorkshop)) as SteamWorkshop) as SteamWorkshop);
		}
		return (UnityEngine.Object)s_Instance != (UnityEngine.Object)null;
	}
}
