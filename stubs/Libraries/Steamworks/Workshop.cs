// Stand-in for the Steamworks.NET library: cloud files in steam_standin/remote/, workshop items in steam_standin/workshop/<id>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
	internal static class Workshop
	{
		internal const ulong PreviewBit = 1UL << 63;
		internal const ulong FirstId = 5000000001UL;

		internal static string Remote(string name)
		{
			return Path.Combine(StandIn.Root, "remote", name);
		}

		internal static string ItemDir(ulong id)
		{
			return Path.Combine(StandIn.Root, "workshop", id.ToString());
		}

		private static string SubscribedFile
		{
			get { return Path.Combine(StandIn.Root, "workshop", "subscribed.txt"); }
		}

		internal static Dictionary<string, string> Meta(ulong id)
		{
			return StandIn.ReadMap(Path.Combine(ItemDir(id), "item.json"));
		}

		internal static List<ulong> Items()
		{
			string dir = Path.Combine(StandIn.Root, "workshop");
			List<ulong> ids = new List<ulong>();
			if (Directory.Exists(dir))
			{
				foreach (string d in Directory.GetDirectories(dir))
				{
					if (ulong.TryParse(Path.GetFileName(d), out ulong id) && File.Exists(Path.Combine(d, "item.json")))
					{
						ids.Add(id);
					}
				}
			}
			return ids;
		}

		internal static List<ulong> Subscribed()
		{
			List<ulong> ids = new List<ulong>();
			if (File.Exists(SubscribedFile))
			{
				foreach (string line in File.ReadAllLines(SubscribedFile))
				{
					if (ulong.TryParse(line.Trim(), out ulong id) && !ids.Contains(id))
					{
						ids.Add(id);
					}
				}
			}
			return ids;
		}

		internal static void Subscribe(ulong id, bool on)
		{
			List<ulong> ids = Subscribed();
			ids.Remove(id);
			if (on)
			{
				ids.Add(id);
			}
			Directory.CreateDirectory(Path.GetDirectoryName(SubscribedFile));
			File.WriteAllLines(SubscribedFile, ids.Select(i => i.ToString()));
		}

		internal static uint Updated(ulong id)
		{
			Dictionary<string, string> m = Meta(id);
			return m != null && m.TryGetValue("updated", out string u) && uint.TryParse(u, out uint t) ? t : 0;
		}

		internal static EResult Save(ulong id, Dictionary<string, string> meta, string file, string preview, List<string> tags)
		{
			if ((file != null && !File.Exists(Remote(file))) || (preview != null && !File.Exists(Remote(preview))))
			{
				return EResult.k_EResultFileNotFound;
			}
			string dir = ItemDir(id);
			Directory.CreateDirectory(dir);
			foreach (string key in new[] { "file", "preview" })
			{
				string name = key == "file" ? file : preview;
				if (name != null)
				{
					if (meta.TryGetValue(key, out string old) && old != name)
					{
						File.Delete(Path.Combine(dir, old));
					}
					File.Copy(Remote(name), Path.Combine(dir, name), true);
					meta[key] = name;
				}
			}
			if (tags != null)
			{
				meta["tags"] = string.Join(",", tags);
			}
			meta["updated"] = ((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToString();
			StandIn.WriteMap(Path.Combine(dir, "item.json"), meta);
			return EResult.k_EResultOK;
		}

		internal static string Content(ulong handle, out Dictionary<string, string> meta)
		{
			meta = Meta(handle & ~PreviewBit);
			string key = (handle & PreviewBit) != 0 ? "preview" : "file";
			if (handle == 0 || meta == null || !meta.TryGetValue(key, out string name))
			{
				return null;
			}
			string path = Path.Combine(ItemDir(handle & ~PreviewBit), name);
			return File.Exists(path) ? path : null;
		}

		internal static SteamUGCDetails_t Details(ulong id)
		{
			SteamUGCDetails_t d = new SteamUGCDetails_t { m_nPublishedFileId = new PublishedFileId_t(id), m_eResult = EResult.k_EResultFileNotFound, m_rgchTags = string.Empty, m_rgchDescription = string.Empty, m_pchFileName = string.Empty };
			Dictionary<string, string> m = Meta(id);
			if (m == null)
			{
				return d;
			}
			string Get(string key)
			{
				return m.TryGetValue(key, out string v) ? v : string.Empty;
			}
			d.m_eResult = EResult.k_EResultOK;
			d.m_rgchTags = Get("tags");
			d.m_rgchDescription = Get("description");
			d.m_rtimeUpdated = Updated(id);
			d.m_ulSteamIDOwner = ulong.TryParse(Get("owner"), out ulong owner) ? owner : 0;
			string file = Content(id, out m);
			if (file != null)
			{
				d.m_hFile = new UGCHandle_t(id);
				d.m_pchFileName = Path.GetFileName(file);
				d.m_nFileSize = (int)new FileInfo(file).Length;
			}
			string preview = Content(id | PreviewBit, out m);
			if (preview != null)
			{
				d.m_hPreviewFile = new UGCHandle_t(id | PreviewBit);
				d.m_nPreviewFileSize = (int)new FileInfo(preview).Length;
			}
			return d;
		}
	}

	public static class SteamRemoteStorage
	{
		private static ulong shares;
		private static ulong updates;
		private static readonly Dictionary<ulong, Dictionary<string, object>> pendingUpdates = new Dictionary<ulong, Dictionary<string, object>>();

		public static bool IsCloudEnabledForAccount()
		{
			return true;
		}

		public static bool IsCloudEnabledForApp()
		{
			return true;
		}

		public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
		{
			if (pvData == null || cubData < 0 || cubData > pvData.Length)
			{
				return false;
			}
			string path = Workshop.Remote(pchFile);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, pvData.Take(cubData).ToArray());
			return true;
		}

		public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
		{
			if (!FileExists(pchFile))
			{
				return 0;
			}
			byte[] data = File.ReadAllBytes(Workshop.Remote(pchFile));
			int n = Math.Min(data.Length, Math.Min(cubDataToRead, pvData.Length));
			Array.Copy(data, pvData, n);
			return n;
		}

		public static bool FileExists(string pchFile)
		{
			return File.Exists(Workshop.Remote(pchFile));
		}

		public static bool FileDelete(string pchFile)
		{
			if (!FileExists(pchFile))
			{
				return false;
			}
			File.Delete(Workshop.Remote(pchFile));
			return true;
		}

		public static int GetFileSize(string pchFile)
		{
			return FileExists(pchFile) ? (int)new FileInfo(Workshop.Remote(pchFile)).Length : 0;
		}

		public static SteamAPICall_t FileShare(string pchFile)
		{
			bool ok = FileExists(pchFile);
			return Dispatcher.Complete(new RemoteStorageFileShareResult_t { m_eResult = ok ? EResult.k_EResultOK : EResult.k_EResultFileNotFound, m_hFile = new UGCHandle_t(ok ? (1UL << 62) + ++shares : 0) });
		}

		public static SteamAPICall_t PublishWorkshopFile(string pchFile, string pchPreviewFile, AppId_t nConsumerAppId, string pchTitle, string pchDescription, ERemoteStoragePublishedFileVisibility eVisibility, List<string> pTags, EWorkshopFileType eWorkshopFileType)
		{
			List<ulong> items = Workshop.Items();
			ulong id = Math.Max(Workshop.FirstId, items.Count > 0 ? items.Max() + 1 : 0);
			Dictionary<string, string> meta = new Dictionary<string, string>
			{
				["owner"] = StandIn.User.m_SteamID.ToString(),
				["title"] = pchTitle ?? string.Empty,
				["description"] = pchDescription ?? string.Empty,
				["visibility"] = eVisibility.ToString()
			};
			string preview = pchPreviewFile != null && FileExists(pchPreviewFile) ? pchPreviewFile : null;
			EResult r = Workshop.Save(id, meta, pchFile, preview, pTags ?? new List<string>());
			return Dispatcher.Complete(new RemoteStoragePublishFileResult_t { m_eResult = r, m_nPublishedFileId = new PublishedFileId_t(r == EResult.k_EResultOK ? id : 0) });
		}

		public static PublishedFileUpdateHandle_t CreatePublishedFileUpdateRequest(PublishedFileId_t unPublishedFileId)
		{
			pendingUpdates[++updates] = new Dictionary<string, object> { ["id"] = unPublishedFileId.m_PublishedFileId };
			return new PublishedFileUpdateHandle_t(updates);
		}

		private static bool Change(PublishedFileUpdateHandle_t h, string key, object value)
		{
			if (!pendingUpdates.TryGetValue(h.m_PublishedFileUpdateHandle, out Dictionary<string, object> u))
			{
				return false;
			}
			u[key] = value;
			return true;
		}

		public static bool UpdatePublishedFileFile(PublishedFileUpdateHandle_t updateHandle, string pchFile)
		{
			return Change(updateHandle, "file", pchFile);
		}

		public static bool UpdatePublishedFilePreviewFile(PublishedFileUpdateHandle_t updateHandle, string pchPreviewFile)
		{
			return Change(updateHandle, "preview", pchPreviewFile);
		}

		public static bool UpdatePublishedFileTags(PublishedFileUpdateHandle_t updateHandle, List<string> pTags)
		{
			return Change(updateHandle, "tags", new List<string>(pTags));
		}

		public static SteamAPICall_t CommitPublishedFileUpdate(PublishedFileUpdateHandle_t updateHandle)
		{
			RemoteStorageUpdatePublishedFileResult_t r = new RemoteStorageUpdatePublishedFileResult_t { m_eResult = EResult.k_EResultFileNotFound };
			if (pendingUpdates.Remove(updateHandle.m_PublishedFileUpdateHandle, out Dictionary<string, object> u))
			{
				ulong id = (ulong)u["id"];
				r.m_nPublishedFileId = new PublishedFileId_t(id);
				Dictionary<string, string> meta = Workshop.Meta(id);
				if (meta != null)
				{
					r.m_eResult = Workshop.Save(id, meta, u.GetValueOrDefault("file") as string, u.GetValueOrDefault("preview") as string, u.GetValueOrDefault("tags") as List<string>);
				}
			}
			return Dispatcher.Complete(r);
		}

		public static SteamAPICall_t UnsubscribePublishedFile(PublishedFileId_t unPublishedFileId)
		{
			Workshop.Subscribe(unPublishedFileId.m_PublishedFileId, false);
			return Dispatcher.Complete(new RemoteStorageUnsubscribePublishedFileResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = unPublishedFileId });
		}

		public static SteamAPICall_t UGCDownload(UGCHandle_t hContent, uint unPriority)
		{
			RemoteStorageDownloadUGCResult_t r = new RemoteStorageDownloadUGCResult_t { m_eResult = EResult.k_EResultFileNotFound, m_hFile = hContent };
			string path = Workshop.Content(hContent.m_UGCHandle, out Dictionary<string, string> meta);
			if (path != null)
			{
				r.m_eResult = EResult.k_EResultOK;
				r.m_nSizeInBytes = (int)new FileInfo(path).Length;
				r.m_pchFileName = Path.GetFileName(path);
				r.m_ulSteamIDOwner = meta.TryGetValue("owner", out string o) && ulong.TryParse(o, out ulong owner) ? owner : 0;
			}
			return Dispatcher.Complete(r);
		}

		public static int UGCRead(UGCHandle_t hContent, byte[] pvData, int cubDataToRead, uint cOffset, EUGCReadAction eAction)
		{
			string path = Workshop.Content(hContent.m_UGCHandle, out _);
			if (path == null)
			{
				return 0;
			}
			using (FileStream s = File.OpenRead(path))
			{
				s.Position = Math.Min(cOffset, s.Length);
				int total = 0;
				int want = Math.Min(cubDataToRead, pvData.Length);
				int n;
				while (total < want && (n = s.Read(pvData, total, want - total)) > 0)
				{
					total += n;
				}
				return total;
			}
		}
	}

	public static class SteamUGC
	{
		private const int PageSize = 50;
		private static ulong queries;
		private static readonly Dictionary<ulong, Query> open = new Dictionary<ulong, Query>();

		private sealed class Query
		{
			public uint account;
			public EUserUGCList list;
			public uint page;
			public List<SteamUGCDetails_t> results = new List<SteamUGCDetails_t>();
		}

		public static UGCQueryHandle_t CreateQueryUserUGCRequest(AccountID_t unAccountID, EUserUGCList eListType, EUGCMatchingUGCType eMatchingUGCType, EUserUGCListSortOrder eSortOrder, AppId_t nCreatorAppID, AppId_t nConsumerAppID, uint unPage)
		{
			open[++queries] = new Query { account = unAccountID.m_AccountID, list = eListType, page = Math.Max(1, unPage) };
			return new UGCQueryHandle_t(queries);
		}

		public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
		{
			if (!open.TryGetValue(handle.m_UGCQueryHandle, out Query q))
			{
				return Dispatcher.Complete(new SteamUGCQueryCompleted_t { m_handle = handle, m_eResult = EResult.k_EResultFail });
			}
			List<ulong> ids = q.list == EUserUGCList.k_EUserUGCList_Subscribed ? Workshop.Subscribed() : Workshop.Items();
			List<SteamUGCDetails_t> all = ids.Select(Workshop.Details)
				.Where(d => d.m_eResult == EResult.k_EResultOK && (q.list == EUserUGCList.k_EUserUGCList_Subscribed || (uint)d.m_ulSteamIDOwner == q.account))
				.OrderByDescending(d => d.m_rtimeUpdated).ToList();
			q.results = all.Skip((int)(q.page - 1) * PageSize).Take(PageSize).ToList();
			return Dispatcher.Complete(new SteamUGCQueryCompleted_t { m_handle = handle, m_eResult = EResult.k_EResultOK, m_unNumResultsReturned = (uint)q.results.Count, m_unTotalMatchingResults = (uint)all.Count });
		}

		public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
		{
			pDetails = default(SteamUGCDetails_t);
			if (!open.TryGetValue(handle.m_UGCQueryHandle, out Query q) || index >= q.results.Count)
			{
				return false;
			}
			pDetails = q.results[(int)index];
			return true;
		}

		public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle)
		{
			return open.Remove(handle.m_UGCQueryHandle);
		}

		public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID)
		{
			Workshop.Subscribe(nPublishedFileID.m_PublishedFileId, true);
			return Dispatcher.Complete(null);
		}
	}
}
