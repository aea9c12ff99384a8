/*
 * Builds and runs the mode picker. It scans a mods folder next to the game data for folders that
 * hold a same-named .lua script and lays them out as tiles in a scroll list with gamepad
 * navigation, then records the chosen mode. GetModFolders fills the static mods array. Init places
 * the fixed built-in modes in rows 0 and 1, then recently played and remaining mods from row 2 on,
 * all through AddListItem, which also fills uigrid for ConfigureItemCompasses. The finished list
 * lives in a static GameObject that is kept across scene loads and reused by later Init calls
 * until InvalideCachedUIObjects destroys it. Selecting a tile calls SetModeScript, which stores
 * the mode in selectedModeScript and loads its script into liveCode; upload and delete buttons
 * first wait on a modal confirm coroutine.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;

public class ModeSelect : MonoBehaviour
{
    public UIScrollList scrollList;
    public GameObject prefab_ListRowParent;
    public GameObject prefab_ListItem;
    public GameObject prefab_ListItemLocked;
    public EZAnimation.EASING_TYPE firstSlideIn;
    public GameObject workshopItemsParent_ForHidingWorkshop;
    public GameObject confirmDialog;
    public GameObject prefab_ListRowHeading;
    public GameObject prefab_ListRowHeadingWithLink;
    /// <summary>
    /// Keyed by mod folder full path. PreLoadUITextures and GetModeTexture2D fill it, and tile
    /// setup checks it before falling back to an async load of uigraphic.jpg.
    /// </summary>
    static Dictionary<string, ModeUITextures> uiTextures;
    /// <summary>
    /// Filled by GetModFolders on the build path of Init. Each entry's position is also stored in
    /// Mode.index and in the tile's Index2 and button steamid, so UI callbacks index straight back
    /// into this array.
    /// </summary>
    static Mode[] mods;

    /// <summary>
    /// Mode is a value type, so a Mode read out of mods is a copy; code that must change list state
    /// writes through mods[index] instead.
    /// </summary>
    public struct Mode
    {
        public DirectoryInfo dir;
        public bool isLocked;
        /// <summary>
        /// Set during Init so a mode is placed at most once. Entries in priorityList are also set
        /// here, which keeps them out of the general mods band.
        /// </summary>
        public bool addedToList;
        public int index;
        public bool isDownloadedFromWorkshop;

        /// <summary>
        /// Parses the parent folder name when it is all digits, which is how GetModFolders lays out
        /// workshop mods (mods/&lt;digits&gt;/&lt;name&gt;). Returns null for top-level mods, for a
        /// null dir, and for digit strings that TryParse rejects, such as ones too large for ulong.
        /// </summary>
        public ulong? modderID
        {
            get
            {
                try
                {
                    if (this.dir != null && this.dir.Parent != null && this.dir.Parent.Name != null && Regex.IsMatch(dir.Parent.Name, "^\\d+$"))
                    {
                        ulong val = 0;
                        if (ulong.TryParse(this.dir.Parent.Name, out val))
                        {
                            return val;
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("mode modderID:" + e.ToString());
                }
                return null;
            }
        }

        /// <summary>
        /// Asks SteamWorkshop only when modderID has a value, so top-level mods return null without
        /// that call. Exceptions are logged and also give null.
        /// </summary>
        public ulong? workshopID
        {
            get
            {
                try
                {
                    ulong? m = this.modderID;

                    if (m.HasValue)
                    {
                        return SteamWorkshop.instance.GetWorkshopID(false, this.dir.FullName, this.dir.Name);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("mode workshopID:" + e.ToString());
                }
                return null;
            }
        }

        /// <summary>
        /// The mod's path under the mods folder, used as its stored and compared identifier. For
        /// example, mods/123/foo gives "123/foo" and mods/ninja gives "ninja". It is an empty
        /// string when dir is null.
        /// </summary>
        public string relativePath
        {
            get
            {
                try
                {
                    if (this.dir != null && this.dir.Parent != null && Regex.IsMatch(this.dir.Parent.Name, "^\\d+$"))
                    {
                        return this.dir.Parent.Name + "/" + this.dir.Name;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("mode relativePath:" + e.ToString());
                }
                if (this.dir == null)
                {
                    return string.Empty;
                }
                return this.dir.Name;
            }
        }

        public Mode(DirectoryInfo di, bool isFromWorkshop = false)
        {
            this.dir = di;
            this.isLocked = false;
            this.addedToList = false;
            this.index = 0;
            this.isDownloadedFromWorkshop = isFromWorkshop;
        }
    }

    /// <summary>
    /// Takes the folder that contains Application.dataPath and appends /mods; for example, dataPath
    /// C:/Game/Game_Data gives C:/Game/mods. On the macOS player, dataPath is the bundle's Contents
    /// folder, so it goes up two levels to the folder beside the .app. If that lookup throws, the
    /// path computed first is returned.
    /// </summary>
    static public string GetModsPath()
    {
        int index = Application.dataPath.LastIndexOf('/');
        string path = Application.dataPath.Substring(0, index) + "/mods";

        try
        {
            if (Application.platform == RuntimePlatform.OSXPlayer)
            {
                path = new DirectoryInfo(Application.dataPath).Parent.Parent.FullName + "/mods";
                return path;
            }
            return path;
        }
        catch (Exception e)
        {
            Debug.LogError("exception GetModsPath:" + e.ToString());
            return path;
        }
    }

    /// <summary>
    /// Shared by PopupConfirmDialog and OnModalConfirm. Because the answer sits in these two
    /// fields, only one confirmation can be pending at a time.
    /// </summary>
    bool waitingForConfirm;
    bool confirmAnswerIsOK;

    /// <summary>
    /// Records the answer only while a dialog is waiting, so stray confirm messages are ignored.
    /// Clearing the flag releases the wait loop in PopupConfirmDialog.
    /// </summary>
    public void OnModalConfirm(bool b)
    {
        if (waitingForConfirm)
        {
            waitingForConfirm = false;
            confirmAnswerIsOK = b;
        }
    }

    /// <summary>
    /// Subscribes before the dialog exists so no answer is missed, and passes the three texts by
    /// broadcast. It then yields one frame at a time until OnModalConfirm clears waitingForConfirm.
    /// Callers yield on this coroutine and afterwards read confirmAnswerIsOK.
    /// </summary>
    IEnumerator PopupConfirmDialog(string heading, string okText, string cancelText)
    {
        Messenger<bool>.AddListener("ModalConfirmed", OnModalConfirm);
        confirmDialog = (GameObject)Instantiate(Resources.Load("Modal_Dialog"));
        confirmDialog.BroadcastMessage("SetText", heading);
        confirmDialog.BroadcastMessage("SetText2", okText);
        confirmDialog.BroadcastMessage("SetText3", cancelText);
        waitingForConfirm = true;
        while (waitingForConfirm) yield return null;
        // OnDestroy removes this listener too, which covers the object being destroyed during the
        // wait.
        Messenger<bool>.RemoveListener("ModalConfirmed", OnModalConfirm);
    }

    /// <summary>
    /// A folder counts as a mod when its name is not all digits and it contains a script named
    /// after itself, such as mods/ninja/ninja.lua. All-digit names are reserved for modder folders.
    /// </summary>
    static bool IsValidMod(DirectoryInfo di)
    {
        string modDirName = di.Name;
        if (Regex.IsMatch(modDirName, "^\\d+$"))
        {
            return false;
        }
        if (File.Exists(di.FullName + "/" + di.Name + ".lua"))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Scans the direct children of the mods folder, which must exist, since GetDirectories throws
    /// when it doesn't. An all-digit folder with subfolders is a modder folder, and each valid
    /// subfolder becomes a workshop Mode. An all-digit folder with no subfolders falls through to
    /// IsValidMod, which rejects it.
    /// </summary>
    static public Mode[] GetModFolders()
    {
        List<Mode> validMods = new List<Mode>();
        List<Mode> workshopMods = new List<Mode>();

        DirectoryInfo di = new DirectoryInfo(GetModsPath());
        DirectoryInfo[] dirs = di.GetDirectories();

        foreach (DirectoryInfo d in dirs)
		{
            // m is a struct, so each Add stores a copy, and setting m.dir for the next subfolder
            // doesn't alter entries already added.
            Mode m = new Mode();
            m.isDownloadedFromWorkshop = false;
            bool isSteamWorkshopModderIDFolder = false;

            if (Regex.IsMatch(d.Name, "^\\d+$"))
            {
                DirectoryInfo[] dirsInWorkshopDir = d.GetDirectories();
                if (dirsInWorkshopDir.Length > 0)
                {
                    isSteamWorkshopModderIDFolder = true;
                    foreach (DirectoryInfo subSubDir in dirsInWorkshopDir)
                    {
                        if (IsValidMod(subSubDir))
                        {
                            m.dir = subSubDir;
                            m.isDownloadedFromWorkshop = true;
                            workshopMods.Add(m);
                        }
                    }
                }
            }
            if (!isSteamWorkshopModderIDFolder)
            {
                if (IsValidMod(d))
                {
                    m.dir = d;
                    validMods.Add(m);
                }
            }
        }

        // Workshop mods go after all local ones. GetModeByName takes the first name match, so a
        // local folder wins over a workshop folder with the same name.
        for (int i = 0; i < workshopMods.Count; i++)
        {
            validMods.Add(workshopMods[i]);
        }

        return validMods.ToArray();
    }

    static public string GetFullModPath(string modName)
    {
        return GetModsPath() + "/" + modName + "/";
    }

    /// <summary>
    /// Random.Range with int arguments excludes the upper bound, so ri runs from 0 to Length-1. At
    /// least one mod is required: with none, Range(0,0) returns 0 and indexing the empty array
    /// throws. The disk is rescanned on every call.
    /// </summary>
    static public Mode GetRandomMod()
    {
        Mode[] dirs = GetModFolders();
        int ri = UnityEngine.Random.Range(0, dirs.Length);
        return dirs[ri];
    }
    /// <summary>
    /// Returns relativePath, the form SetModeScript(string) accepts.
    /// </summary>
    static public string GetRandomModName()
    {
        Mode[] dirs = GetModFolders();
        int ri = UnityEngine.Random.Range(0, dirs.Length);
        return dirs[ri].relativePath;
    }

    /// <summary>
    /// Matches the folder name only, not relativePath, ignoring case, and returns the first hit.
    /// mods must already be filled by Init.
    /// </summary>
    Mode? GetModeByName(string name)
    {
        string n = name.ToLower();
        for (int i = 0; i < mods.Length; i++)
        {
            if (mods[i].dir.Name.ToLower() == n)
            {
                return mods[i];
            }
        }
        return null;
    }

    int firstLockedID = -1;

    /// <summary>
    /// Places a fixed built-in mode by folder name at a given column and minimum row, and does
    /// nothing when no folder has that name. Writes go through mods[m2.index] because m2 is a copy.
    /// A non-empty tooltip_EN.txt in the mod folder replaces the given tooltip.
    /// </summary>
    void AddModeToGUI(string name, int col, string tooltip, bool isUnlocked, UIGamepadCompass scrollListCompass, int minRow)
    {
        Mode? m = GetModeByName(name);
        if (m.HasValue)
        {
            Mode m2 = m.Value;
            mods[m2.index].addedToList = true;
            mods[m2.index].isLocked = !isUnlocked;
            string tooltipOverride = null;
            if (File.Exists(mods[m2.index].dir.FullName + "/tooltip_EN.txt"))
            {
                tooltipOverride = Loader.instance.SyncGetText(mods[m2.index].dir.FullName + "/tooltip_EN.txt");
            }
            string tooltip2 = tooltip;
            if (!string.IsNullOrEmpty(tooltipOverride))
            {
                tooltip2 = tooltipOverride;
            }
            // AddListItem returns the button object; the picture renderer is found under its
            // parent as a RingDesignMaterialPointer.
            RingDesignMaterialPointer rp = AddListItem(mods[m2.index], scrollListCompass, col, tooltip2, false, false, minRow).transform.parent.gameObject.GetComponentInChildren<RingDesignMaterialPointer>();
            if (uiTextures != null && uiTextures.ContainsKey(mods[m2.index].dir.FullName))
            {
                rp.gameObject.GetComponent<Renderer>().material.mainTexture = uiTextures[mods[m2.index].dir.FullName].small;
            }
            else
            {
                if (File.Exists(mods[m2.index].dir.FullName + "/uigraphic.jpg")) 
                {
                    // Each async load gets the next number from a counter that Init resets to 0
                    // when it builds a list.
                    int id = numTexturesLoadedSoFar++;
                    Loader.instance.AsyncLoadTextureInto(mods[m2.index].dir.FullName + "/uigraphic.jpg", null, rp.gameObject.GetComponent<Renderer>().material, null, TextureWrapMode.Clamp, false, FilterMode.Bilinear, id);
                }
            }
        }
    }

    static public bool hasCheckedCommandLine = false;
    /// <summary>
    /// Init sets this to true when it builds the list. Mods placed after the fixed ones are locked
    /// only while it is false.
    /// </summary>
    static public bool unlockAll = false;

	void OnEnable() 
	{
		Messenger<bool>.AddListener("UnsubscribeUGCComplete", OnUnsubscribeUGCComplete);
    }

	/// <summary>
	/// Hides the shared list rather than destroying it, so the next Init can reactivate it.
	/// </summary>
	void OnDisable()
	{
		Messenger<bool>.RemoveListener("UnsubscribeUGCComplete", OnUnsubscribeUGCComplete);
        if (static_scrollListGO != null)
        {
            static_scrollListGO.SetActive(false);
        }
    }

    void OnDestroy()
    {
        Messenger<bool>.RemoveListener("ModalConfirmed", OnModalConfirm);
    }

    /// <summary>
    /// Only non-skin unsubscribes drop the list, because removing a mod can leave a tile pointing
    /// at a missing folder.
    /// </summary>
    void OnUnsubscribeUGCComplete(bool isSkin)
    {
        if (!isSkin)
        {
            InvalideCachedUIObjects();
        }
    }

    /// <summary>
    /// Destroys the shared list and clears the reference, so the next Init takes the build path and
    /// rescans the disk. The broadcast doesn't require any listener.
    /// </summary>
    static public void InvalideCachedUIObjects()
    {
        Destroy(static_scrollListGO);
        static_scrollListGO = null;

        Messenger.Broadcast("InvalidateCachedModesDisplay", MessengerMode.DONT_REQUIRE_LISTENER);
    }

    /// <summary>
    /// A single list shared by every ModeSelect instance and kept across scenes.
    /// </summary>
    public static GameObject static_scrollListGO;

    [HideInInspector]
    public GameObject scrollListRootGO;
    /// <summary>
    /// Limits the profiling logs to the first build; set at the very end of Init.
    /// </summary>
    public static bool hasFinishedLoadingAtLeastOnce = false;
    public static Vector3 listPosition;

    bool hasSelectedADesign;
    /// <summary>
    /// Row containers in creation order; the position in this list equals the UI row number.
    /// </summary>
    List<IUIListObject> rowParents;
    /// <summary>
    /// Per column, the number of rows used so far, which is one past the last row that holds a tile
    /// there.
    /// </summary>
    int[] countsPerCol;
    /// <summary>
    /// Tile compasses indexed [row][col], with null where a cell has no tile.
    /// </summary>
    List<List<UIGamepadCompass>> uigrid;
    int biggestRowNum;
    /// <summary>
    /// Compass of the "mods" heading row, and the first tile row beneath it; ConfigureItemCompasses
    /// routes up/down navigation through them.
    /// </summary>
    UIGamepadCompass workshopLinkParentCompass;
    int firstRowUnderWorkshopLink;
    bool hasGivenFocustoInitialGamepadHover;

    /// <summary>
    /// Coroutine that shows the mode list. If a shared list exists, it is reactivated, moved to
    /// listPosition, and its buttons rebound to this instance; mods and the per-instance layout
    /// fields are not rebuilt on that path. Otherwise it creates the list, rescans mods, lays out
    /// all tiles, links gamepad navigation and scrolls to the top. Either way it finishes only
    /// after the waits at the end.
    /// </summary>
    public IEnumerator Init()
    {
        if (!hasFinishedLoadingAtLeastOnce)
        {
            Debug.Log("LoadingProfile - building mode selector for first time timestamp:" + Time.realtimeSinceStartup.ToString());
        }
        if (static_scrollListGO != null)
        {
            this.scrollListRootGO = static_scrollListGO;
            this.scrollListRootGO.SetActive(true);
            this.scrollList = this.scrollListRootGO.GetComponentInChildren<UIScrollList>();
            
            this.scrollListRootGO.transform.position = listPosition;

            // The delegates set in AddListItem call methods of the instance that built the list,
            // so a reused list must point them at this one.
            RetargetWorkshopButtonDeletgatesToThisInstance();
        }
        else
        {
            this.scrollListRootGO = (GameObject)Instantiate(Resources.Load("ModeListRoot"));
            // Survives scene changes; InvalideCachedUIObjects is what ends its lifetime.
            DontDestroyOnLoad(this.scrollListRootGO);
            this.scrollList = this.scrollListRootGO.GetComponentInChildren<UIScrollList>();
            static_scrollListGO = this.scrollListRootGO;

            this.scrollListRootGO.transform.position = listPosition;

            numTexturesLoadedSoFar = 0;
            hasCheckedCommandLine = true;
            unlockAll = true;

            bool b = true;
            if (!b)
            {
                workshopItemsParent_ForHidingWorkshop.SetActive(false);
            }

            rowParents = new List<IUIListObject>();
            // Must be sized before any AddListItem call, which indexes it by column.
            countsPerCol = new int[colCount];

            if (!hasFinishedLoadingAtLeastOnce)
            {
                Debug.Log("LoadingProfile - finding all available mods on this machine timestamp:" + Time.realtimeSinceStartup.ToString());
            }
            mods = GetModFolders();

            if (!hasFinishedLoadingAtLeastOnce)
            {
                Debug.Log("LoadingProfile - done finding all available mods on this machine timestamp:" + Time.realtimeSinceStartup.ToString());
            }

            UIGamepadCompass scrollListCompass = scrollList.gameObject.GetComponent<UIGamepadCompass>();

            // index must equal the array position so tiles can map back to mods; addedToList is
            // cleared because mods was just reloaded.
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i].addedToList = false;
                mods[i].index = i;
            }

            // Row 0 holds the built-in monocolor modes in columns 0 to 5. A name with no matching
            // folder is skipped and leaves an empty cell.
            AddModeToGUI("casual", 0, "Monocolor mode. Hit colors, dodge spikes. Catch power blocks inside twisting loops!", true, scrollListCompass, 0);
            AddModeToGUI("mono",   1, "Monocolor mode. Hit colors, dodge spikes (usually). Catch power blocks inside twisting loops!", true, scrollListCompass, 0);
            AddModeToGUI("ninja",  2, "Monocolor mode. Hit colors, dodge spikes. Catch power blocks inside twisting loops!", true, scrollListCompass, 0);
            AddModeToGUI("wakeboard", 3, "Like mono, except you jump where the power blocks would be (big wavetops).", true, scrollListCompass, 0);
            AddModeToGUI("audiosprint", 4, "Jump hurdles, duck platforms. Up to 4 players!", true, scrollListCompass, 0);
            AddModeToGUI("mono classic",   5, "Collect colors and dodge greys. The mono gameplay you remember from the original Audiosurf.", true, scrollListCompass, 0);

            // minRow 1 pushes these into the second row even though columns 0 to 4 have used only
            // one row so far.
            AddModeToGUI("casual puzzle", 0, "Build color clusters at a relaxed pace.", true, scrollListCompass, 1);
            AddModeToGUI("pusher",       1, "Form color clusters. Left-click to push left. Right-click to push right.", true, scrollListCompass, 1);
            AddModeToGUI("eraser",      2, "Erase puzzle colors and Undo the erase later.", true, scrollListCompass, 1);
            AddModeToGUI("vegas",       3, "Shuffle the grid. Generate random powerups.", true, scrollListCompass, 1);
            AddModeToGUI("pointman",          4, "Scoop up blocks to save for later.", true, scrollListCompass, 1);

            // relativePaths kept out of the general band, compared against lowercased
            // relativePath.
            string[] priorityList = { "76561190000000001/audiosprint", "76561190000000001/visualizer" };

            if (b)
            {
                string defaultTooltip = string.Empty;
                int column = 0;

                // Lowercased folder names that never get an UPLOAD button.
                string[] defaultsList = { "audiosprint", "visualizer", "freeride", "ninja turbo", "casual puzzle", "wakeboard", "wakeboard tricky", "double vision", "audioshmup", "basspusher" };

                if (!hasFinishedLoadingAtLeastOnce)
                {
                    Debug.Log("LoadingProfile - sort mods by play recency timestamp:" + Time.realtimeSinceStartup.ToString());
                }
                List<string> recencyList = ASDatabase.instance.GetModeRelativePathsSortedByPlayRecency(colCount);

                if (!hasFinishedLoadingAtLeastOnce)
                {
                    Debug.Log("LoadingProfile - done sorting mods by play recency timestamp:" + Time.realtimeSinceStartup.ToString());
                }
                // Each recency entry, in order, puts its matching unplaced mod into the next
                // column of the mods band, starting at column 0. An entry matches only if it is
                // lowercase, because only the mod side is lowercased. Fixed modes are already
                // marked placed, so they are never repeated. priorityList is not applied until the
                // next loop, so a priority mod can still appear here.
                foreach (string p in recencyList)
                {
                    for (int i = 0; i < mods.Length; i++)
                    {
                        string nameLower2 = mods[i].relativePath.ToLower();
                        if (p == nameLower2 && !mods[i].addedToList)
                        {
                            string tooltipOverride = null;
                            if (File.Exists(mods[i].dir.FullName + "/tooltip_EN.txt"))
                            {
                                tooltipOverride = Loader.instance.SyncGetText(mods[i].dir.FullName + "/tooltip_EN.txt");
                            }
                            string tooltip2 = defaultTooltip;
                            if (!string.IsNullOrEmpty(tooltipOverride))
                            {
                                tooltip2 = tooltipOverride;
                            }

                            // True for local mods outside defaultsList. It goes to AddListItem's
                            // uploadable argument and so decides the UPLOAD button, while
                            // isDownloadedFromWorkshop goes to isDeletable and decides DELETE and
                            // COMMENT.
                            bool shouldBeDeletable = !mods[i].isDownloadedFromWorkshop;
                            if (shouldBeDeletable)
                            {
                                string modLowerDirName = mods[i].dir.Name.ToLower();
                                for (int j = 0; j < defaultsList.Length; j++)
                                {
                                    if (modLowerDirName == defaultsList[j]) shouldBeDeletable = false;
                                }
                            }
                            GameObject item = AddListItem(mods[i], scrollListCompass, column, tooltip2, shouldBeDeletable, mods[i].isDownloadedFromWorkshop, 2);
                            mods[i].addedToList = true;
                            RingDesignMaterialPointer rp = item.transform.parent.gameObject.GetComponentInChildren<RingDesignMaterialPointer>();
                            if (uiTextures != null && uiTextures.ContainsKey(mods[i].dir.FullName))
                            {
                                rp.gameObject.GetComponent<Renderer>().material.mainTexture = uiTextures[mods[i].dir.FullName].small;
                            }
                            else
                            {
                                if (File.Exists(mods[i].dir.FullName + "/uigraphic.jpg")) 
                                {
                                    int id = numTexturesLoadedSoFar++;
                                    Loader.instance.AsyncLoadTextureInto(mods[i].dir.FullName + "/uigraphic.jpg", null, rp.gameObject.GetComponent<Renderer>().material, null, TextureWrapMode.Clamp, false, FilterMode.Bilinear, id);
                                }
                            }
                            column++;
                        }
                    }
                }

                // Places every mod not yet placed, after marking priorityList entries as placed.
                for (int i = 0; i < mods.Length; i++)
                {
                    string nameLower2 = mods[i].relativePath.ToLower();
                    for (int j = 0; j < priorityList.Length; j++)
                    {
                        if (nameLower2 == priorityList[j])
                        {
                            mods[i].addedToList = true;
                        }
                    }
                    if (!mods[i].addedToList)
                    {
                        defaultTooltip = "todo";

                        mods[i].isLocked = !unlockAll;
                        // The column advances before placement and wraps, for example 5 to 6 and
                        // then to 0. After two recency tiles, column is 2, so the first remaining
                        // mod lands in column 3.
                        column++;
                        if (column > colCount - 1) column = 0;
                        string tooltipOverride = null;
                        if (File.Exists(mods[i].dir.FullName + "/tooltip_EN.txt"))
                        {
                            tooltipOverride = Loader.instance.SyncGetText(mods[i].dir.FullName + "/tooltip_EN.txt");
                        }
                        string tooltip2 = defaultTooltip;
                        if (!string.IsNullOrEmpty(tooltipOverride))
                        {
                            tooltip2 = tooltipOverride;
                        }

                        bool shouldBeDeletable = !mods[i].isDownloadedFromWorkshop;
                        if (shouldBeDeletable)
                        {
                            string modLowerDirName = mods[i].dir.Name.ToLower();
                            for (int j = 0; j < defaultsList.Length; j++)
                            {
                                if (modLowerDirName == defaultsList[j]) shouldBeDeletable = false;
                            }
                        }
                        RingDesignMaterialPointer rp = AddListItem(mods[i], scrollListCompass, column, tooltip2, shouldBeDeletable, mods[i].isDownloadedFromWorkshop, 2).transform.parent.gameObject.GetComponentInChildren<RingDesignMaterialPointer>();
                        if (uiTextures != null && uiTextures.ContainsKey(mods[i].dir.FullName))
                        {
                            rp.gameObject.GetComponent<Renderer>().material.mainTexture = uiTextures[mods[i].dir.FullName].small;
                        }
                        else
                        {
                            if (File.Exists(mods[i].dir.FullName + "/uigraphic.jpg")) 
                            {
                                int id = numTexturesLoadedSoFar++;
                                Loader.instance.AsyncLoadTextureInto(mods[i].dir.FullName + "/uigraphic.jpg", null, rp.gameObject.GetComponent<Renderer>().material, null, TextureWrapMode.Clamp, false, FilterMode.Bilinear, id);
                            }
                        }
                    }
                }
            }
            // Walks keys 0 to colCount-1 of each row compass and links consecutive present
            // children left and right, skipping gaps.
            if (scrollListCompass != null)
            {
                if (scrollListCompass.children != null)
                {
                    for (int j = 0; j < scrollListCompass.children.Count; j++)
                    {
                        UIGamepadCompass rowC = scrollListCompass.children[j];
                        UIGamepadCompass leftC = null;
                        UIGamepadCompass child = null;
                        for (int i = 0; i < colCount; i++)
                        {
                            if (rowC.children.TryGetValue(i, out child))
                            {
                                if (leftC != null)
                                {
                                    child.nextLeft = leftC;
                                    leftC.nextRight = child;
                                }
                                leftC = child;
                            }
                        }
                    }
                }
            }

            scrollList.PositionItems();

            scrollList.ScrollPosition = 0f;
            // Runs after every tile exists and sets all four links from uigrid, including the left
            // and right links just made.
            ConfigureItemCompasses();
        }

        if (!hasFinishedLoadingAtLeastOnce)
        {
            Debug.Log("LoadingProfile - mode selector built timestamp:" + Time.realtimeSinceStartup.ToString());
        }

        // Init completes only after these waits, so a caller yielding on it resumes after them.
        yield return new UnityEngine.WaitForEndOfFrame();

        yield return new WaitForSeconds(0.5f);
        yield return new WaitForEndOfFrame();

        if (!hasFinishedLoadingAtLeastOnce)
        {
            Debug.Log("LoadingProfile - reporting mode selector built timestamp:" + Time.realtimeSinceStartup.ToString());
        }
        hasFinishedLoadingAtLeastOnce = true;
    }

    public void ItemSelectedDelegate(IUIObject obj)
    {
        if (obj is IUIListObject)
        {
            // Index2 holds the mods index that AddListItem copied from Mode.index.
            OnListItemSelected(((IUIListObject)obj).Index2, obj.gameObject);
        }
    }

    public void UploadButtonSelectedDelegate(IUIObject obj)
    {
        if (obj is UIButton)
        {
            // steamid carries the mods index set in AddListItem, not a workshop ID; it is cast
            // back to int to index mods.
            OnListItemUploadSelected((int)((UIButton)obj).steamid);
        }
    }

    public void DeleteButtonSelectedDelegate(IUIObject obj)
    {
        if (obj is UIButton)
        {
            OnListItemDeleteSelected((int)((UIButton)obj).steamid);
        }
    }

    public void CommentButtonSelectedDelegate(IUIObject obj)
    {
        if (obj is UIButton)
        {
            OnListItemCommentSelected((int)((UIButton)obj).steamid);
        }
    }

    /// <summary>
    /// big is only ever filled by PreLoadUITextures.
    /// </summary>
    struct ModeUITextures
    {
        public Texture2D small;
        public Texture2D big;
    }

    /// <summary>
    /// Loads every mod's images synchronously. An entry is stored only when uigraphic.jpg loaded,
    /// so a mod with only uigraphic_big.jpg is not cached. Entries for the same path are
    /// overwritten.
    /// </summary>
    public static void PreLoadUITextures()
    {
        Mode[] dirs = GetModFolders();
        for (int i = 0; i < dirs.Length; i++)
        {
            string fullPath = dirs[i].dir.FullName;
            ModeUITextures t;
            t = default(ModeUITextures);
            if (File.Exists(fullPath + "/uigraphic.jpg"))
            {
                t.small = Loader.instance.SyncLoadTexture(fullPath + "/uigraphic.jpg", false, TextureWrapMode.Clamp);
            }
            if (File.Exists(fullPath + "/uigraphic_big.jpg"))
            {
                t.big = Loader.instance.SyncLoadTexture(fullPath + "/uigraphic_big.jpg", false, TextureWrapMode.Clamp);
            }
            if (uiTextures == null)
            {
                uiTextures = new Dictionary<string, ModeUITextures>();
            }
            if (t.small != null)
            {
                uiTextures[fullPath] = t;
            }
        }
    }

    /// <summary>
    /// Until a SetModeScript call succeeds, this is a default Mode with a null dir.
    /// </summary>
    public static Mode GetCurrentMode()
    {
        return selectedModeScript;
    }

    static Dictionary<string, string> cachedModeTips;

    /// <summary>
    /// Caches whatever SyncGetText returns per folder in a static dictionary that nothing here
    /// clears, so each file is read once per run. m.dir must not be null.
    /// </summary>
    public static string GetModeTipText(Mode m)
    {
        string tip = null;

        if (cachedModeTips == null)
        {
            cachedModeTips = new Dictionary<string, string>();
        }
        if (cachedModeTips.ContainsKey(m.dir.FullName))
        {
            tip = cachedModeTips[m.dir.FullName];
        }
        else
        {
            tip = Loader.instance.SyncGetText(m.dir.FullName + "/tooltip_EN.txt");
            cachedModeTips[m.dir.FullName] = tip;
        }
        return tip;
    }

    static Dictionary<string, string> cachedModeMicroTips;

    /// <summary>
    /// Same caching scheme as GetModeTipText, for tooltip_micro_EN.txt.
    /// </summary>
    public static string GetModeMicroTipText(Mode m)
    {
        string tip = null;

        if (cachedModeMicroTips == null)
        {
            cachedModeMicroTips = new Dictionary<string, string>();
        }
        if (cachedModeMicroTips.ContainsKey(m.dir.FullName))
        {
            tip = cachedModeMicroTips[m.dir.FullName];
        }
        else
        {
            tip = Loader.instance.SyncGetText(m.dir.FullName + "/tooltip_micro_EN.txt");
            cachedModeMicroTips[m.dir.FullName] = tip;
        }
        return tip;
    }

    /// <summary>
    /// Returns the cached small image. Otherwise it loads uigraphic.jpg synchronously and caches it
    /// as a new entry with no big image. It returns null when the file is absent.
    /// </summary>
    public static Texture2D GetModeTexture2D(Mode m)
    {
        if (uiTextures != null && uiTextures.ContainsKey(m.dir.FullName))
        {
            return uiTextures[m.dir.FullName].small;
        }

        if (File.Exists(m.dir.FullName + "/uigraphic.jpg"))
        {
            string graphicPath = m.dir.FullName + "/uigraphic.jpg";
            Texture2D t = Loader.instance.SyncLoadTexture(graphicPath, false, TextureWrapMode.Clamp);
            if (uiTextures == null)
            {
                uiTextures = new Dictionary<string, ModeUITextures>();
            }
            ModeUITextures u;
            u = default(ModeUITextures);
            u.small = t;
            uiTextures[m.dir.FullName] = u;
            return t;
        }
        return null;
    }

    /// <summary>
    /// Builds a Mode with only dir set, so isDownloadedFromWorkshop is false and index is 0. The
    /// path may be a top-level name like "ninja" or a modder path like "123/foo".
    /// </summary>
    public static void SetModeScript(string modeRelativePath, bool forceSkinChangeIfNeeded = true)
    {
        SetModeScript(new Mode { dir = new DirectoryInfo(GetModsPath() + "/" + modeRelativePath) }, forceSkinChangeIfNeeded);
    }

    public static string GetSelectedModFullFilePath()
    {
        return GetModFullFilePath(selectedModeScript);
    }

    /// <summary>
    /// Builds &lt;mods&gt;/&lt;relativePath&gt;/&lt;folder name&gt;.lua; for example, relativePath
    /// 123/foo gives .../mods/123/foo/foo.lua. If that file is missing, it retries under dataPath's
    /// parent. If that fails too, it returns mono/mono.lua there without checking that it exists.
    /// On an exception it returns filepath, which is null if the failure came before the
    /// assignment.
    /// </summary>
    static string GetModFullFilePath(Mode m)
    {
        Debug.Log("GetModFullFilePath");
        Debug.Log("m.relativePath:" + m.relativePath);
        Debug.Log("m.dir.Name:" + m.dir.Name);
        string filepath = null;
        try
        {
            int index = Application.dataPath.LastIndexOf('/');
            string path = Application.dataPath.Substring(0, index) + "/mods/" +
                m.relativePath + "/" + m.dir.Name + ".lua";

            if (Application.platform == RuntimePlatform.OSXPlayer)
            {
                path = new DirectoryInfo(Application.dataPath).Parent.Parent.FullName + "/mods/" +
                    m.relativePath + "/" + m.dir.Name + ".lua";
            }

            //correct path if fails
            filepath = path.Replace("\\", "/");
            // Linux file names are case-sensitive, so the path is resolved case-insensitively
            // there.
            if (Application.platform == RuntimePlatform.LinuxPlayer)
            {
                filepath = Loader.FindLocalFilePath_SearchCaseInsensitive(filepath);
            }

            if (!File.Exists(filepath))
            {
                filepath = new DirectoryInfo(Application.dataPath).Parent.FullName + "/mods/" +
                    m.relativePath + "/" + m.dir.Name + ".lua";
            }

            if (!File.Exists(filepath))
            {
                filepath = new DirectoryInfo(Application.dataPath).Parent.FullName + "/mods/" +
                    "mono" + "/" + "mono" + ".lua";
                return filepath;
            }
            else
            {
                return filepath;
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error exception GetModFullFilePath:" + e.ToString());
            return filepath;
        }
    }

    /// <summary>
    /// Text of the selected mode's script, or null when the last read failed.
    /// </summary>
    public static string liveCode;

    public static string ReadModCode()
    {
        try
        {
            liveCode = File.ReadAllText(GetSelectedModFullFilePath());
        }
        catch (Exception e)
        {
            Debug.LogError("ReadModCode:"+ e.ToString());
            liveCode = null;
        }
        return liveCode;
    }

    public static Mode selectedModeScript;

    /// <summary>
    /// Accepts a mode only when its resolved script exists and is not the mono fallback, unless the
    /// mode itself is mono. Otherwise the selection, saved preference and liveCode stay unchanged
    /// and nothing is broadcast. For example, a mode whose folder was deleted resolves to the
    /// fallback and is ignored.
    /// </summary>
    public static void SetModeScript(Mode newMode, bool forceSkinChangeIfNeeded = true)
    {
        string fullPath = GetModFullFilePath(newMode);
        string fallbackPath = new DirectoryInfo(Application.dataPath).Parent.FullName + "/mods/" + "mono" + "/" + "mono" + ".lua";
        if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath) && (fullPath != fallbackPath || newMode.relativePath.ToLower() == "mono"))
        {
            PlayerPrefs.SetString("Audiosurf2PreviousMode", newMode.relativePath);
            // Must be set before ReadModCode, which resolves its path from selectedModeScript, so
            // ModeChanged listeners see the new liveCode.
            selectedModeScript = newMode;
            ReadModCode();
            Messenger.Broadcast("ModeChanged");
            if (forceSkinChangeIfNeeded)
            {
                RingDesignManager.PickValidSkinIfNeeded();
            }
        }
    }

    void OnListItemUploadSelected(int index)
    {
        StartCoroutine(AskUploadMod(index));
    }

    /// <summary>
    /// index is a mods position; the Mode is copied before the dialog, so it names the mod that was
    /// clicked.
    /// </summary>
    IEnumerator AskUploadMod(int index)
    {
        Mode mod = mods[index];

        yield return StartCoroutine(PopupConfirmDialog("Want to upload " + mod.dir.Name + " to Workshop?", "Upload", "Cancel"));

        if (confirmAnswerIsOK)
        {
            Debug.Log("uploading mod ugc index " + index);
            SteamWorkshop.instance.UploadContent(false, mod.dir.FullName, mod.dir.Name, "description");
        }
    }

    void OnListItemCommentSelected(int index)
    {
        Mode mod = mods[index];

        SteamWorkshop.instance.OpenWorkshopToContent(false, mod.dir.FullName, mod.dir.Name);
    }

    void OnListItemDeleteSelected(int index)
    {
        StartCoroutine(AskDeleteMod(index));
    }

    /// <summary>
    /// Unsubscribes, then deletes the folder recursively, and logs a failed delete. The list isn't
    /// rebuilt here; OnUnsubscribeUGCComplete drops it when the unsubscribe completes for non-skin
    /// content.
    /// </summary>
    IEnumerator AskDeleteMod(int index)
    {
        Mode mod = mods[index];

        yield return StartCoroutine(PopupConfirmDialog("Want to remove (delete and unsubscribe) " + mod.dir.Name + "?", "Remove", "Cancel"));

        if (confirmAnswerIsOK)
        {
            SteamWorkshop.instance.UnsubscribeContent(false, mod.dir.FullName, mod.dir.Name);

            Debug.LogWarning("About to delete: " + mod.dir.Name);
            try
            {
                Directory.Delete(mod.dir.FullName, true);
            }
            catch (Exception e)
            {
                Logger.LogError("Error deleting folder " + mod.dir.FullName + "   message:" + e);
            }
        }
    }

    /// <summary>
    /// A locked tile gets a "Punch" message instead of being selected.
    /// </summary>
    public void OnListItemSelected(int index, GameObject tile)
    {
        if ((mods[index].isLocked))
        {
            tile.BroadcastMessage("Punch");
        }
        else
        {
            SetModeScript(mods[index]);
        }
    }

    public static bool shouldAutoAdvanceAfterSelection = true;

    /// <summary>
    /// The first rows are created as a heading followed by a row container, so list item 1 is the
    /// first row of tiles.
    /// </summary>
    public void SetStartingHover()
    {
        UIGamepadCompass a = scrollList.GetItem(1).gameObject.GetComponentInChildren<UIGamepadCompass>(); //skip race item
        UIGamepadManager.instance.HoverFocusTo(a.gameObject);
    }

    /// <summary>
    /// Number of grid columns; it sizes countsPerCol and each uigrid row, and limits the recency
    /// query.
    /// </summary>
    int colCount = 6;
    /// <summary>
    /// Places one tile for mod in column col at row max(countsPerCol[col], minRow) and returns the
    /// tile's button object. Example: countsPerCol[0]=0 and minRow=2 give count 0, one increment to
    /// 1, then two more in the loop, so 3 and row 2; with countsPerCol[0]=3 it becomes 4 and row 3.
    /// At most one row is created per call, so callers must fill rows in order.
    /// </summary>
    GameObject AddListItem(Mode mod, UIGamepadCompass scrollListCompass, int col, string tooltip, bool uploadable, bool isDeletable, int minRow)
    {
        int kind = mod.index;
        string displayName = mod.dir.Name;
        IUIListObject li = null;
        int count = countsPerCol[col];
        countsPerCol[col]++;

        for (int i = 0; i < minRow - count; i++)
        {
            countsPerCol[col]++;
        }

        bool isWorkshopLink = false;
        if (rowParents.Count < countsPerCol[col])
        {
            IUIListObject row = null;
            // Only the first three rows get a heading; the third one carries the workshop link.
            // Later rows get none.
            switch (rowParents.Count)
            {
                case 0:
                    row = scrollList.CreateItem(prefab_ListRowHeading);
                    row.gameObject.BroadcastMessage("SetText", "mono-color modes +");
                    break;
                case 1:
                    row = scrollList.CreateItem(prefab_ListRowHeading);
                    row.gameObject.BroadcastMessage("SetText", "puzzle league modes");
                    break;
                case 2:
                    row = scrollList.CreateItem(prefab_ListRowHeadingWithLink);
                    row.gameObject.BroadcastMessage("SetText", "mods");
                    workshopLinkParentCompass = row.gameObject.GetComponent<UIGamepadCompass>();
                    isWorkshopLink = true;
                    break;
            }

            IUIListObject row2 = scrollList.CreateItem(prefab_ListRowParent);
            rowParents.Add(row2);
            
            scrollListCompass.AddChild(rowParents[countsPerCol[col] - 1].gameObject.GetComponent<UIGamepadCompass>(), -1);
        }
        // Index of the row the tile lands in; biggestRowNum tracks the largest so far.
        int uiRowIndex = countsPerCol[col] - 1;
        biggestRowNum = Mathf.Max(biggestRowNum, uiRowIndex);
        if (isWorkshopLink)
        {
            firstRowUnderWorkshopLink = uiRowIndex;
        }
        li = rowParents[countsPerCol[col] - 1];
        UIGamepadCompass liCompass = li.gameObject.GetComponent<UIGamepadCompass>();
        liCompass.parentCompass = scrollListCompass;
        GameObject go = (GameObject)GameObject.Instantiate((!mod.isLocked) ? prefab_ListItem : prefab_ListItemLocked);
        go.transform.parent = li.transform;
        li = go.GetComponentInChildren<UIListButton>();
        // Column 0 sits at -125 and column 5 at 125, 50 apart.
        float xPos = ((-25) - (50 * 2)) + (50 * col);
        go.transform.localPosition = new Vector3(xPos, -15, 0f);
        go.BroadcastMessage("SetText2", displayName, SendMessageOptions.DontRequireReceiver);

        VideoSurface vs = li.gameObject.GetComponentInChildren<VideoSurface>();

        string potentialUiVidPath = mod.dir.FullName + "/uivid.ogv";
        potentialUiVidPath = potentialUiVidPath.Replace("\\\\", "/");
        potentialUiVidPath = potentialUiVidPath.Replace("\\", "/");
        if (File.Exists(potentialUiVidPath))
        {
            if (vs != null)
            {
                vs.moviePath = "file://"+ potentialUiVidPath;
            }
        }

        if (!mod.isLocked)
        {
            // Locked tiles get no tooltip text.
            go.BroadcastMessage("SetText3", tooltip, SendMessageOptions.DontRequireReceiver);
        }

        bool workaroundIsSteamworksInitialized = true;

        bool wasUpload_RN_ecks_dee = false;
        // Only direct children named "UPLOAD Button" are found. steamid carries the mods index for
        // the callback.
        if (workaroundIsSteamworksInitialized && uploadable)
        {
            for (int i = 0; i < go.transform.childCount; i++)
            {
                if (go.transform.GetChild(i).name == "UPLOAD Button")
                {
                    UIButton b = go.transform.GetChild(i).gameObject.GetComponent<UIButton>();
                    b.gameObject.SetActive(true);
                    b.SetValueChangedDelegate(UploadButtonSelectedDelegate);
                    b.steamid = (ulong)kind;
                    wasUpload_RN_ecks_dee = true;
                }
            }
        }

        if (isDeletable)
        {
            for (int i = 0; i < go.transform.childCount; i++)
            {
                if (go.transform.GetChild(i).name == "DELETE Button")
                {
                    UIButton b = go.transform.GetChild(i).gameObject.GetComponent<UIButton>();
                    b.gameObject.SetActive(true);
                    b.SetValueChangedDelegate(DeleteButtonSelectedDelegate);
                    b.steamid = (ulong)kind;
                }
            }
            
            // COMMENT is shown only when no UPLOAD button was.
            if (!wasUpload_RN_ecks_dee)
            {
                for (int i = 0; i < go.transform.childCount; i++)
                {
                    if (go.transform.GetChild(i).name == "COMMENT Button")
                    {
                        UIButton b = go.transform.GetChild(i).gameObject.GetComponent<UIButton>();
                        b.gameObject.SetActive(true);
                        b.SetValueChangedDelegate(CommentButtonSelectedDelegate);
                        b.steamid = (ulong)kind;
                    }
                }
            }
        }

        li.Index2 = kind;
        li.SetValueChangedDelegate(ItemSelectedDelegate);

        UIGamepadCompass itemCompass = li.gameObject.GetComponent<UIGamepadCompass>();
        itemCompass.parentCompass = liCompass;
        liCompass.AddChild(itemCompass, -1);

        // The first tile placed while the hub is in the modes state takes gamepad focus, once per
        // instance.
        if (!hasGivenFocustoInitialGamepadHover)
        {
            if (!hasGivenFocustoInitialGamepadHover && HubManager.currentState == HubManager.HubState.modes)
            {
                Game.Instance.startingHover = itemCompass.gameObject;
                UIGamepadManager.instance.HoverFocusTo(itemCompass.gameObject);
                hasGivenFocustoInitialGamepadHover = true;
            }
        }
        if (uigrid == null)
        {
            uigrid = new List<List<UIGamepadCompass>>();
        }
        // Adds at most one row of colCount nulls per call, which relies on the same in-order
        // filling as rows.
        if (uigrid.Count < uiRowIndex + 1)
        {
            List<UIGamepadCompass> newOne = new List<UIGamepadCompass>();
            for (int i = 0; i < colCount; i++)
            {
                newOne.Add(null);
            }
            uigrid.Add(newOne);
        }
        uigrid[uiRowIndex][col] = itemCompass;

        return li.gameObject;
    }

    int numTexturesLoadedSoFar;
    /// <summary>
    /// Rebinds by object name every button under the scroll list. The steamid values stay valid
    /// because mods isn't rebuilt when the list is reused.
    /// </summary>
    void RetargetWorkshopButtonDeletgatesToThisInstance()
    {
        UIButton[] allButtons = scrollList.GetComponentsInChildren<UIButton>();
        for (int i = 0; i < allButtons.Length; i++)
        {
            UIButton b = allButtons[i];
            switch (b.gameObject.name)
            {
                case "UPLOAD Button":
                    b.SetValueChangedDelegate(UploadButtonSelectedDelegate);
                    break;
                case "DELETE Button":
                    b.SetValueChangedDelegate(DeleteButtonSelectedDelegate);
                    break;
                case "COMMENT Button":
                    b.SetValueChangedDelegate(CommentButtonSelectedDelegate);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Sets four-way links for each tile in uigrid. Left and right go to neighbouring cells in the
    /// row, null at gaps and edges. Up goes to the cell above, or to nav tab 2 from row 0. Down
    /// goes to the cell below, or to the launch compass when that cell is empty or the row is last.
    /// Rows beside the workshop heading link to it instead.
    /// </summary>
    void ConfigureItemCompasses()
    {
        if (uigrid == null) return;
        List<UIGamepadCompass> nullset = new List<UIGamepadCompass>();
        // Sized at least colCount, so above[col0] and below[col0] stay in range on the first and
        // last rows.
        int b = Mathf.Max(colCount, biggestRowNum);
        for (int i = 0; i < b; i++)
        {
            nullset.Add(null);
        }
        for(int row0 = 0; row0 < uigrid.Count; ++row0)
        {
            List<UIGamepadCompass> line = uigrid[row0]; //row
            List<UIGamepadCompass> above = nullset; //row
            List<UIGamepadCompass> below = nullset;
            bool isTop = false;
            if (row0 > 0)
            {
                above = uigrid[row0 - 1];
            }
            else
            {
                isTop = true;
            }
            if (row0 < uigrid.Count - 1)
            {
                below = uigrid[row0 + 1];
            }
            for (int col0 = 0; col0 < line.Count; col0++) //size of an uigrid row
            {
                UIGamepadCompass item = line[col0];
                if (item != null)
                {
                    item.nextRight = (col0 >= line.Count - 1) ? null : line[col0 + 1];
                    item.nextLeft = (col0 <= 0) ? null : line[col0 - 1];
                    // Tiles under the heading go up to it, and the heading's down link goes to
                    // column 0.
                    if (row0 == firstRowUnderWorkshopLink)
                    {
                        item.nextUp = workshopLinkParentCompass;
                        if (col0 == 0)
                        {
                            if (workshopLinkParentCompass != null)
                            {
                                workshopLinkParentCompass.nextDown = item;
                            }
                        }
                    }
                    else
                    {
                        if (isTop)
                        {
                            item.nextUp = NavFrame.instance.GetTabCompass(2);
                        }
                        else
                        {
                            item.nextUp = above[col0];
                        }
                    }
                    // The row just above the heading goes down to it, and the heading's up link
                    // goes to that row's column 0.
                    if (row0 == (firstRowUnderWorkshopLink - 1))
                    {
                        item.nextDown = workshopLinkParentCompass;
                        if (col0 == 0)
                        {
                            if (workshopLinkParentCompass != null)
                            {
                                workshopLinkParentCompass.nextUp = item;
                            }
                        }
                    }
                    else
                    {
                        item.nextDown = below[col0];
                        if (item.nextDown == null)
                        {
                            item.nextDown = NavFrame.instance.GetLaunchCompass();
                        }
                    }
                }
            }
        }
    }
}
