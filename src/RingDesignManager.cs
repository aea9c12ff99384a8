/*
 * Finds skin folders on disk, builds a four-column grid of selectable skin tiles, and records the
 * chosen skin in static state that lasts across scenes. FindSkins picks either the current mode's
 * own skins folder or the shared skins folder. It fills the static skinFolders array and two flag
 * lists that run parallel to it, which Init, the random helpers and the texture helpers all read,
 * so it must run before them. Init turns those folders into RingDesign entries, places them
 * through AddDesignToUI and AddListItem into rows and a navigation grid, then links neighbours in
 * ConfigureItemCompasses. Selecting, uploading, deleting or commenting on a tile maps back to the
 * static designs array by index, and SetSkinPath stores the choice and broadcasts SkinChanged.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public class RingDesignManager : MonoBehaviour
{		
    public static bool shouldAutoAdvanceAfterSelection = true;
    public UIScrollList scrollList;
	
    public GameObject prefab_ListRowParent;
    public GameObject prefab_ListItem;
	
	public EZAnimation.EASING_TYPE firstSlideIn;	
	
	public GameObject confirmDialog;

    public GameObject prefab_ListRowHeading;
    public GameObject prefab_ListRowHeadingWithLink;

    int firstLockedID = -1;


    /// <summary>
    /// Skin folder names relative to skinsPath, rebuilt by every FindSkins call. Workshop skins
    /// appear as "&lt;numeric id&gt;/&lt;skin name&gt;", and backslashes are turned into forward
    /// slashes.
    /// </summary>
    public static string[] skinFolders;
    /// <summary>
    /// Runs parallel to skinFolders by index: true where the entry came from inside an all-digit
    /// workshop folder.
    /// </summary>
    private static List<bool> skinFolders_IsFromWorkshop;
    /// <summary>
    /// Runs parallel to skinFolders by index. Every entry from one FindSkins run holds that run's
    /// dedicatedSkins value.
    /// </summary>
    private static List<bool> skinFolders_IsDedicated;
    /// <summary>
    /// Absolute path of the skins folder chosen by the last FindSkins call. Skin paths elsewhere
    /// are built as skinsPath + "/" + folder + "/".
    /// </summary>
    public static string skinsPath = null;
    /// <summary>
    /// Game-folder-relative form of skinsPath, either "/mods/&lt;mode&gt;/skins" or "/skins".
    /// PickValidSkinIfNeeded compares the selected skin's path against it.
    /// </summary>
    private static string relativePath = null;
    /// <summary>
    /// True when the last FindSkins call used a mode's own skins. It changes column placement in
    /// AddListItem and stops Init from reusing the cached list.
    /// </summary>
    private static bool dedicatedSkins = false;
    public static bool selectedSkinIsDedicated = false;

    /// <summary>
    /// Set while a confirm dialog is open. OnModalConfirm clears it and stores the answer in
    /// confirmAnswerIsOK, which the coroutine callers read after PopupConfirmDialog returns.
    /// </summary>
    bool waitingForConfirm = false;
    bool confirmAnswerIsOK = false;

    /// <summary>
    /// Counts FindSkins calls so that SetSkinPath can run it once if no search has happened yet.
    /// </summary>
    static int numTimesCalledFindSkins = 0;

    /// <summary>
    /// One skin entry. Because it is a struct, a method receives a copy, so changes such as
    /// addedToUI stick only when the caller writes the returned value back into the array.
    /// </summary>
    public struct RingDesign
    {
        public DirectoryInfo dir;        
        public string name;

        public string fullPath;
        public string relativePath;
        public Color[] colors;

        public bool locked;
        public bool isFromWorkshop;
        public bool isDedicated;
        /// <summary>
        /// Set by AddDesignToUI so that the later placement passes in Init skip entries already
        /// shown.
        /// </summary>
        public bool addedToUI;

        /// <summary>
        /// Position in the designs array. It is stored on the tile and its buttons and used to
        /// index designs when they are pressed.
        /// </summary>
        public int index;

    }

    /// <summary>
    /// Only the first answer that arrives while a dialog is waiting is taken; messages that arrive
    /// when nothing waits are ignored.
    /// </summary>
    public void OnModalConfirm(bool b)
    {
        if (this.waitingForConfirm)
        {
            this.waitingForConfirm = false;
            this.confirmAnswerIsOK = b;
        }
    }

    /// <summary>
    /// Shows the modal dialog and yields each frame until OnModalConfirm fires. The listener is
    /// added before the dialog exists so no answer is missed, and it is removed once an answer
    /// arrives. The caller reads confirmAnswerIsOK afterwards.
    /// </summary>
    IEnumerator PopupConfirmDialog(string heading, string okText, string cancelText)
    {
        Messenger<bool>.AddListener("ModalConfirmed", OnModalConfirm);

        confirmDialog = (GameObject) Instantiate(Resources.Load("Modal_Dialog"));

        confirmDialog.BroadcastMessage("SetText", heading);
        confirmDialog.BroadcastMessage("SetText2", okText);
        confirmDialog.BroadcastMessage("SetText3", cancelText);

        this.waitingForConfirm = true;

        while (this.waitingForConfirm)
        {
            yield return null;
        }

        Messenger<bool>.RemoveListener("ModalConfirmed", OnModalConfirm);
    }

    /// <summary>
    /// A folder counts as a skin only when its name is not all digits and it holds a Lua file named
    /// after itself, e.g. neon/neon.lua.
    /// </summary>
    static bool IsValidSkin(DirectoryInfo di)
    {
        //if the name is a number, it is a Steam Workshop UGC ID, and this is not a skin        
        if (Regex.IsMatch(di.Name, @"^\d+$"))
        {            
            return false;
        }

        //if this folder has a skin lua file, then it IS a skin
        string skinLuaFilePath = (di.FullName + "/" + di.Name + ".lua");        
        if (File.Exists(skinLuaFilePath))
        {            
            return true;
        }

        return false;
    }

    //Dedicated skins get priority
    public static string[] FindSkins(string modName = null)
    {
        // Static results from the previous call are reset before the new search fills them.
        skinFolders = null;
        skinsPath = null;
        relativePath = null;        

        var dataDir = Application.dataPath;
        // The game folder is the parent of Application.dataPath, found by cutting at the last '/';
        // e.g. "C:/Game/Game_Data" gives "C:/Game".
        int separatorIndex = (dataDir.LastIndexOf('/'));

        if (modName == null)
        {
            // With no mode given, the currently selected mode's relative path names the subfolder
            // under mods.
            modName = ModeSelect.selectedModeScript.relativePath;
        }

        //look in current mode's skins folder for dedicated skins
        relativePath = ("/mods/" + modName + "/skins");

        skinsPath = dataDir.Substring(0, separatorIndex) + relativePath;

		// On macOS the data path sits inside the app bundle, so the game folder is two parents up
		// from it.
		if (Application.platform == RuntimePlatform.OSXPlayer)
		{
			skinsPath = new DirectoryInfo(Application.dataPath).Parent.Parent.FullName + relativePath;
		}
		
        dedicatedSkins = false;
        DirectoryInfo[] dir = null;
        if (Directory.Exists(skinsPath))
        {
            // A file named ignorededicatedskins.txt in the mode folder turns off the mode's own
            // skins, and the search falls back to the shared folder.
            bool ignoreDedicated = false;

			if (Application.platform != RuntimePlatform.OSXPlayer)
			{
            	if (System.IO.File.Exists(dataDir.Substring(0, separatorIndex) + "/mods/" + modName + "/ignorededicatedskins.txt"))
                	ignoreDedicated = true;
			} 
            else 
			{
				if (System.IO.File.Exists(new DirectoryInfo(Application.dataPath).Parent.Parent.FullName +     "/mods/" + modName + "/ignorededicatedskins.txt"))
                	ignoreDedicated = true;
			}

            if (!ignoreDedicated)
            {
                var skinsDirInfo = new DirectoryInfo(skinsPath);
                if (skinsDirInfo != null)
                {
                    dir = skinsDirInfo.GetDirectories();

                    // A mode skins folder that exists but has no subfolders also falls back to the
                    // shared skins.
                    if (dir.Length != 0)
                        dedicatedSkins = true;
                }
            }
        }

        if (!dedicatedSkins)
        {
            //Assets/../ == the game folder
            relativePath = "/skins";
            skinsPath = dataDir.Substring(0, separatorIndex) + relativePath;
			
			if (Application.platform == RuntimePlatform.OSXPlayer)
			{
				skinsPath = new DirectoryInfo(Application.dataPath).Parent.Parent.FullName + relativePath;
			}			
			
            dir = (new DirectoryInfo(skinsPath)).GetDirectories();
        }

        //at this point 'dir' contains a list of all dirs in the skins folder
        //some of them may be Steam Workshop dirs with numerical names and skin folders inside of THOSE named the names of the skins


        var results = new List<string>();
        skinFolders_IsFromWorkshop = new List<bool>();
        skinFolders_IsDedicated = new List<bool>();
        foreach (DirectoryInfo di in dir)
        {
            bool isWorkShopDir = false;

            //if the name is a number, it is a Steam Workshop UGC ID
            //Then we shall actually check the subdirs for REAL skins
            //by seeing if THEY even, contain .lua files of the same name
            if (Regex.IsMatch(di.Name, @"^\d+$"))
            {
                string workshopID = di.Name;
                // Each subfolder of an all-digit folder is checked. Valid ones are recorded as
                // "<id>/<name>" and flagged as workshop entries.
                DirectoryInfo[] subDi = di.GetDirectories();
                if (subDi.Length != 0)
                {
                    isWorkShopDir = true;

                    // we now know the Steam Workshop folder contains subfolders so we must check them for real skins
                    for (int i = 0; i < subDi.Length; i++)
                    {
                        if (IsValidSkin(subDi[i]))
                        {
                            results.Add(workshopID + "/" + subDi[i].Name);
                            skinFolders_IsFromWorkshop.Add(true);
                            skinFolders_IsDedicated.Add(dedicatedSkins);
                        }
                    }
                }
            }

            //If this folder was not a Workshop UGC folder, or SHOULD have been but lacked subfolders
            //check to see if it is a real skin folder
            if (!isWorkShopDir)
            {
                // An all-digit folder with no subfolders reaches this point, but IsValidSkin
                // rejects all-digit names, so it adds nothing.
                if (IsValidSkin(di))
                {
                    results.Add(di.Name);
                    skinFolders_IsFromWorkshop.Add(false);
                    skinFolders_IsDedicated.Add(dedicatedSkins);
                }
            }
        }

        skinFolders = new string[results.Count];
        for (int i = 0; i < results.Count; i++)
        {
            // Backslashes become '/', so every entry joins into paths the same way.
            skinFolders[i] = results[i].Replace('\\', '/');
        }

        RingDesignManager.numTimesCalledFindSkins = RingDesignManager.numTimesCalledFindSkins + 1;

        return skinFolders;
    }

    /// <summary>
    /// Keeps the current skin when its path lies under the folder FindSkins just picked. Otherwise
    /// it restores the stored previous non-dedicated skin (only when there are no dedicated skins)
    /// or falls back to the first skin found, then tells listeners to drop cached skin displays.
    /// </summary>
    public static void PickValidSkinIfNeeded()
    {
        FindSkins(null);

        // E.g. "/skins/neon" stays valid while relativePath is "/skins", but not after a mode with
        // its own skins sets relativePath to "/mods/<mode>/skins".
        if (RingDesignManager.selectedSkinRelativePath != null && RingDesignManager.selectedSkinRelativePath.StartsWith(relativePath))
        {
            return;
        }

        bool workedPreviousNonDedicatedSkin = false;
        if (!dedicatedSkins)
        {
            string previousSkin = PlayerPrefs.GetString("Audiosurf2PreviousNonDedicatedSkin");
            if (!string.IsNullOrEmpty(previousSkin))
            {
                RingDesignManager.SetSkinPath(previousSkin);
                workedPreviousNonDedicatedSkin = true;
            }
        }

        if (!workedPreviousNonDedicatedSkin)
        {
            RingDesignManager.SetSkinPath(relativePath + "/" + skinFolders[0]);
        }

        Messenger.Broadcast("InvalidateCachedSkinsDisplay", MessengerMode.DONT_REQUIRE_LISTENER);
    }

    /// <summary>
    /// Reruns FindSkins for the named mode, which replaces the shared static skin lists and paths
    /// as a side effect. Random.Range with ints excludes its upper bound, so the index stays within
    /// skinFolders.
    /// </summary>
    public static string GetRandomValidSkinPathForModeName(string modeName)
    {
        FindSkins(modeName);
        int idx = UnityEngine.Random.Range(0, skinFolders.Length);
        return relativePath + "/" + skinFolders[idx];
    }

    /// <summary>
    /// Listeners for workshop unsubscribe results and for asynchronously loaded skin thumbnails are
    /// registered only while this component is enabled.
    /// </summary>
    private void OnEnable()
    {
        Messenger<bool>.AddListener("UnsubscribeUGCComplete", OnUnsubscribeUGCComplete);

        Messenger<string, string, Texture2D>.AddListener("SkinUITextureLoaded", OnSkinUITextureLoaded);
    }

    private void OnDisable()
    {
        Messenger<bool>.RemoveListener("UnsubscribeUGCComplete", OnUnsubscribeUGCComplete);

        Messenger<string, string, Texture2D>.RemoveListener("SkinUITextureLoaded", OnSkinUITextureLoaded);

        // The cached non-dedicated list is only hidden, not destroyed, so a later Init can show it
        // again.
        if (static_scrollListGO_nonDedicatedSkins != null)
        {
            static_scrollListGO_nonDedicatedSkins.SetActive(false);
        }
    }

    private struct SkinUITextures
    {
        public Texture2D small;
        public Texture2D big;
    }

    /// <summary>
    /// Thumbnail cache keyed by skin folder path and shared by every instance. Whichever method
    /// touches it first creates it.
    /// </summary>
    private static Dictionary<string, SkinUITextures> uiTextures = null;

    /// <summary>
    /// Receives the broadcast sent when an async thumbnail load started by AddDesignToUI finishes;
    /// key is the skin's fullPath. A path containing "uigraphic_big" (any case) fills the big slot
    /// and any other path fills the small slot. An existing entry keeps its other slot because it
    /// is read, changed and written back.
    /// </summary>
    public void OnSkinUITextureLoaded(string key, string texpath, Texture2D tex)
    {
        if (uiTextures == null)
            uiTextures = new Dictionary<string, SkinUITextures>();

        bool isBigTexture = false;
        if (texpath.ToLower().Contains("uigraphic_big"))
        {
            isBigTexture = true;
        }

        SkinUITextures suitex = new SkinUITextures();
        if (uiTextures.ContainsKey(key))
        {
            suitex = uiTextures[key];
        }
        if (isBigTexture)
        {
            suitex.big = tex;
        } else
        {
            suitex.small = tex;
        }

        uiTextures[key] = suitex;
    }

    /// <summary>
    /// Synchronously loads the small thumbnail of every found skin into the cache, so later
    /// AddDesignToUI calls can use it without an async load. Skins without uigraphic.jpg get no
    /// entry.
    /// </summary>
    public static void PreLoadUITextures()
    {
        FindSkins();
        for (int i = 0; i < skinFolders.Length; i++)
        {
            // The key has the same form as RingDesign.fullPath as Init builds it, which is what
            // AddDesignToUI looks up.
            string fullPath = skinsPath + "/" + skinFolders[i] + "/";

            SkinUITextures suitex = new SkinUITextures();

            string uigraphic_filepath = fullPath + "uigraphic.jpg";
            if (File.Exists(uigraphic_filepath))
            {
                suitex.small = Loader.instance.SyncLoadTexture(uigraphic_filepath, false, TextureWrapMode.Clamp, false);
            }

            if (uiTextures == null)
                uiTextures = new Dictionary<string, SkinUITextures>();

            if (suitex.small != null)
                uiTextures[fullPath] = suitex;
        }
    }

    /// <summary>
    /// Root of the non-dedicated skin list. It is kept alive across scene loads and reused by Init;
    /// InvalideCachedUIObjects destroys it.
    /// </summary>
    public static GameObject static_scrollListGO_nonDedicatedSkins = null;
    [HideInInspector]
    public GameObject scrollListRootGO = null;
    /// <summary>
    /// Set at the end of the first complete Init; until then Init writes timing logs.
    /// </summary>
    public static bool hasFinishedLoadingAtLeastOnce = false;
    public static Vector3 listPosition = new Vector3(-40f, 30f, 0.1f);

    /// <summary>
    /// Number of grid columns; Init resets it to 4 before each build.
    /// </summary>
    int colCount = 4;

    /// <summary>
    /// Gives each async thumbnail load its own layer number, counting from 0 per build.
    /// </summary>
    int numTexturesLoadedSoFar = 0;
    bool hasSelectedADesign;

    /// <summary>
    /// Adds one tile for a design and returns the design with addedToUI set, so the caller must
    /// store the result back. Workshop skins can get a delete option, and local non-dedicated skins
    /// an upload option when allowUpload is set. The two never combine, because one needs
    /// isFromWorkshop and the other its absence.
    /// </summary>
    private RingDesignManager.RingDesign AddDesignToUI(RingDesignManager.RingDesign design, int col, int minRow, UIGamepadCompass scrollListCompass, bool allowUpload)
    {
        string fullPath = design.fullPath;
        GameObject item = null;

        //get friendly tip text
        string tips = null;
        // When tooltip_EN.txt exists, its text is read, and a non-empty result is passed to
        // AddListItem as the tooltip argument instead of the folder name.
        if (File.Exists(design.fullPath + "tooltip_EN.txt"))
        {
            tips = Loader.instance.SyncGetText(design.fullPath + "tooltip_EN.txt");
        }

        string displayName = design.name;
        if (!string.IsNullOrEmpty(tips))
            displayName = tips;

        bool canUpload = !design.isFromWorkshop && !design.isDedicated && allowUpload;

        bool allowDelete = design.isFromWorkshop && !design.isDedicated;

        bool isLocked = false;
        item = AddListItem(design.name, scrollListCompass, design.index, col, isLocked, displayName, canUpload, allowDelete, minRow);
        // The search starts one level above the returned object, so it also covers that object's
        // siblings.
        RingDesignMaterialPointer materialPointer = item.transform.parent.gameObject.GetComponentInChildren<RingDesignMaterialPointer>();

        if (uiTextures == null)
            uiTextures = new Dictionary<string, SkinUITextures>();

        bool loadedCachedTexture = false;
        {
            string texPath = design.fullPath;
            // A cached small thumbnail, from PreLoadUITextures or an earlier async load, is used
            // directly.
            if (uiTextures.ContainsKey(texPath))
            {
                SkinUITextures suitextures = uiTextures[design.fullPath];
                if (suitextures.small != null)
                {
                    loadedCachedTexture = true;
                    materialPointer.gameObject.GetComponent<Renderer>().material.mainTexture = suitextures.small;
                }
            }
        }

        {
            if (!loadedCachedTexture)
            {
                string texPath = design.fullPath;
                if (File.Exists(texPath + "uigraphic.jpg"))
                {
                    // Without a cached copy, the image loads asynchronously straight into the
                    // tile's material. The completion broadcast passes texPath back as the key, so
                    // OnSkinUITextureLoaded caches the image for the next build.
                    int uiTextureLayerNum = numTexturesLoadedSoFar++;
                    Loader.instance.AsyncLoadTextureInto(fullPath + "uigraphic.jpg", null, materialPointer.gameObject.GetComponent<Renderer>().material, null, TextureWrapMode.Clamp, false, FilterMode.Bilinear, uiTextureLayerNum, 1, new Loader.BroadcastParams("SkinUITextureLoaded", texPath, false));
                }
            }
        }

        int numChildren = item.transform.GetChildCount();
        for (int index = 0; index < numChildren; index++)
        {
            Transform child = item.transform.GetChild(index);

            // Child objects named "selectbutton" start disabled.
            if (child.gameObject.name == "selectbutton")
            {
                child.gameObject.SetActiveRecursively(false); //all elements disabled by default
            }
        }

        design.addedToUI = true;
        return design;
    }


    /// <summary>
    /// Destroys the persistent list and clears its reference so the next Init builds it again from
    /// disk, then tells other displays to drop their cached skin views.
    /// </summary>
    public static void InvalideCachedUIObjects()
    {
        Destroy(static_scrollListGO_nonDedicatedSkins);
        static_scrollListGO_nonDedicatedSkins = null;

        Messenger.Broadcast("InvalidateCachedSkinsDisplay", MessengerMode.DONT_REQUIRE_LISTENER);
    }

    /// <summary>
    /// Places the non-workshop design whose name matches (ignoring case) in the given column, at
    /// row 0 or below, without an upload option.
    /// </summary>
    private void FindDesignAndAddItToUI(string name, ref RingDesign[] ds, int col, UIGamepadCompass scrollListCompass)
    {
        bool allowUpload = false;

        for (int i = 0; i < ds.Length; i++)
        {
            RingDesign design = designs[i];
            if (!design.addedToUI && !design.isFromWorkshop)
            {
                int minRow = 0;
                if (design.name.ToLower() == name.ToLower())
                {
                    designs[i] = AddDesignToUI(design, col, minRow, scrollListCompass, allowUpload);
                }
            }
        }
    }

    /// <summary>
    /// Builds or reuses the skin grid. With no dedicated skins and a cached list present, the
    /// cached root is shown again and its buttons are retargeted. Otherwise a new list is created
    /// from SkinListRoot, filled in three passes (defaults, recent, remaining), laid out and linked
    /// for gamepad navigation. Only the non-dedicated list is cached.
    /// </summary>
    public IEnumerator Init()
    {
        if (!hasFinishedLoadingAtLeastOnce)
        {
            Debug.Log("LoadingProfile - Init skin selector:" + (Time.realtimeSinceStartup).ToString());
        }

        FindSkins(null);

        if (!hasFinishedLoadingAtLeastOnce)
        {
            Debug.Log("LoadingProfile - found all available skins:" + (Time.realtimeSinceStartup).ToString());
        }

        // Reuse also restores the designs array that belongs to the cached list, because tile and
        // button indices point into it.
        if (!dedicatedSkins && static_scrollListGO_nonDedicatedSkins != null)
        {
            scrollListRootGO = static_scrollListGO_nonDedicatedSkins;
            designs = nonDedicatedDesigns;
            scrollListRootGO.SetActive(true);
            scrollList = scrollListRootGO.GetComponentInChildren<UIScrollList>();
            scrollListRootGO.transform.position = listPosition;

            // Buttons on the cached tiles still call the delegates of the instance that built
            // them, so they are pointed at this one.
            RetargetWorkshopButtonDeletgatesToThisInstance();
        }
        else
        {
            scrollListRootGO = (GameObject)Instantiate(Resources.Load("SkinListRoot"));
            
            //look within the list for the scroll list
            scrollList = scrollListRootGO.GetComponentInChildren<UIScrollList>();
            
            if (!dedicatedSkins)
            {
                // The non-dedicated list survives scene loads and is kept for reuse; a dedicated
                // list is rebuilt each time.
                GameObject.DontDestroyOnLoad(scrollListRootGO);
                static_scrollListGO_nonDedicatedSkins = scrollListRootGO;
            }
            
            scrollListRootGO.transform.position = listPosition;

            numTexturesLoadedSoFar = 0;


            dedicatedSkinsAdded = 0;
            colCount = 4;

            rowParents = new List<IUIListObject>();
            // countsPerCol holds the next free row for each column, and rowParents holds the row
            // objects that all columns share.
            countsPerCol = new int[colCount];

            //create template RingDesign items based strictly on the list of skin names found on disk
            designs = new RingDesign[skinFolders.Length];
            // nonDedicatedDesigns refers to this same array, so entries written below and by
            // AddDesignToUI also appear there.
            if (!dedicatedSkins)
                nonDedicatedDesigns = designs;
            int designsIndex = 0;
            // Local skins fill designs from slot 0 in skinFolders order. The loop index i walks
            // skinFolders while designsIndex counts filled slots, and each entry's index equals
            // its slot.
            for (int i = 0; i < designs.Length; i++)
            {
                if (!skinFolders_IsFromWorkshop[i])
                {
                    string name = skinFolders[i];
                    if (name.Contains("/"))
                        name = name.Substring(name.LastIndexOf('/') + 1);
                    designs[designsIndex].name = name;

                    designs[designsIndex].locked = false;
                    designs[designsIndex].fullPath = skinsPath + "/" + skinFolders[i] + "/";
                    designs[designsIndex].relativePath = relativePath + "/" + skinFolders[i];

                    designs[designsIndex].isFromWorkshop = skinFolders_IsFromWorkshop[i];
                    designs[designsIndex].isDedicated = skinFolders_IsDedicated[i];

                    designs[designsIndex].index = designsIndex;
                    designsIndex++;
                }
            }


            // Workshop skins fill the remaining slots after the local ones, so the array holds
            // every skin exactly once, local first.
            for (int i = 0; i < designs.Length; i++)
            {
                if (skinFolders_IsFromWorkshop[i])
                {
                    string name = skinFolders[i];
                    // Workshop entries are "<id>/<name>", so only the part after the last '/'
                    // becomes the name.
                    if (name.Contains("/"))
                        name = name.Substring(name.LastIndexOf('/') + 1);
                    designs[designsIndex].name = name;

                    designs[designsIndex].locked = false;
                    designs[designsIndex].fullPath = skinsPath + "/" + skinFolders[i] + "/";
                    designs[designsIndex].relativePath = relativePath + "/" + skinFolders[i];
                    designs[designsIndex].isFromWorkshop = skinFolders_IsFromWorkshop[i];
                    designs[designsIndex].isDedicated = skinFolders_IsDedicated[i];


                    designs[designsIndex].index = designsIndex;
                    designsIndex++;
                }
            }


            UIGamepadCompass listParentUiCompass = scrollList.gameObject.GetComponent<UIGamepadCompass>();
            string[] defaultSkinNames = new string[]{
			"stadium",
			"mystical",
			"dusk",
			"neon",
			"classic",
		};

            int defaultCol = 0;
            // Default skins are placed first, across the columns in the order listed. With four
            // columns the fifth wraps to column 0 on the next row. A name with no matching folder
            // places nothing.
            for (int i = 0; i < defaultSkinNames.Length; i++)
            {
                FindDesignAndAddItToUI(defaultSkinNames[i], ref designs, defaultCol, listParentUiCompass);

                defaultCol++;
                if (defaultCol >= colCount)
                    defaultCol = 0;
            }

            int colToUse = 0;
            // Later items ask for row 1 at least, so they start below the first row of defaults.
            int rowToIncludeAtLeast = 1;

            if (!hasFinishedLoadingAtLeastOnce)
            {
                Debug.Log("LoadingProfile - sort skins by play recency timestamp:" + (Time.realtimeSinceStartup).ToString());
            }

            // Up to colCount recently played skin paths from the database.
            List<string> list = ASDatabase.instance.GetSkinRelativePathsSortedByPlayRecency(colCount);
            
            if (!hasFinishedLoadingAtLeastOnce)
            {
                Debug.Log("LoadingProfile - done sorting skins by play recency timestamp:" + (Time.realtimeSinceStartup).ToString());
            }


            for (int j = 0; j < list.Count; j++)
            {
                //now go look for it
                for (int i = 0; i < designs.Length; i++)
                {
                    RingDesign design = designs[i];
                    // The design path is lower-cased for comparison while list entries are
                    // compared as returned, so only lower-case entries can match.
                    if (design.relativePath.ToLower() == list[j] && !design.addedToUI)
                    {
                        int col = colToUse;
                        int minRow = rowToIncludeAtLeast;
                        bool allowUpload = true;

                        // These two names never get an upload option.
                        if (design.name.ToLower() == "sandstorm" || design.name.ToLower() == "classic")
                            allowUpload = false;

                        designs[i] = AddDesignToUI(design, col, minRow, listParentUiCompass, allowUpload);

                        // Columns cycle 0 to 3; e.g. the fifth item placed here goes back to
                        // column 0.
                        colToUse++;
                        if (colToUse == colCount)
                        {
                            colToUse = 0;
                        }
                    }
                }
            }


            //now go find all remaining we may not have listed as 'most recently played
            for (int i = 0; i < designs.Length; i++)
            {
                RingDesign design = designs[i];
                // Whatever the default and recent passes left unplaced is added here in array
                // order, continuing the column cycle.
                if (!design.addedToUI)
                {
                    int col = colToUse;
                    int minRow = rowToIncludeAtLeast;
                    bool allowUpload = true;

                    if (design.name.ToLower() == "sandstorm" || design.name.ToLower() == "classic")
                        allowUpload = false;

                    designs[i] = AddDesignToUI(design, col, minRow, listParentUiCompass, allowUpload);

                    colToUse++;

                    if (colToUse == colCount)
                    {
                        colToUse = 0;
                    }

                }
            }

            // Items are positioned and the list is scrolled to the top before the compass links
            // are built.
            scrollList.PositionItems();

            scrollList.ScrollPosition = 0;

            ConfigureItemCompasses();
        }

        if (!hasFinishedLoadingAtLeastOnce)
        {
            Debug.Log("LoadingProfile - finished init skin selector:" + (Time.realtimeSinceStartup).ToString());
        }

        // hasFinishedLoadingAtLeastOnce is set only after these waits, so anything polling it sees
        // completion about half a second after the build.
        yield return new WaitForEndOfFrame();
        yield return new WaitForSeconds(0.5f);
        yield return new WaitForEndOfFrame();

        if (!hasFinishedLoadingAtLeastOnce)
        {
            Debug.Log("LoadingProfile - reporting skin selector load complete:" + (Time.realtimeSinceStartup).ToString());
        }

        hasFinishedLoadingAtLeastOnce = true;
    }

    /// <summary>
    /// Tiles carry their design index in Index2, which selects the entry in designs.
    /// </summary>
    public void ItemSelectedDelegate(IUIObject obj)
    {
        if (obj is IUIListObject)
        {
            OnListItemSelected(((IUIListObject)obj).Index2, obj.gameObject);
        }
    }
    /// <summary>
    /// The button's steamid field carries the design index set by AddListItem, not a workshop id.
    /// It is cast back to int to index designs; the delete and comment delegates below work the
    /// same way.
    /// </summary>
    public void UploadButtonSelectedDelegate(IUIObject obj)
    {
        if (obj is UIButton)
        {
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
    /// Separate caches for tip and micro tip text, keyed by full directory path. Null results are
    /// stored too.
    /// </summary>
    private static Dictionary<string, string> cachedModeTips = null;
    private static Dictionary<string, string> cachedModeMicroTips = null;
    /// <summary>
    /// Returns the small thumbnail for a skin path relative to skinsPath, from the cache or by
    /// loading uigraphic.jpg synchronously. If the direct path has no image, a leading "skins"
    /// segment (after '/', '\\' or nothing) is cut off and the path is tried again. The result is
    /// cached under the first path's key, so the next call hits the cache. Returns null for empty
    /// input or when no image is found.
    /// </summary>
    public static Texture2D GetSkinUITexture(string relPath)
    {
        if (string.IsNullOrEmpty(relPath) || string.IsNullOrEmpty(skinsPath))
        {
            return null;
        }

        DirectoryInfo dir = new DirectoryInfo(skinsPath + "/" + relPath + "/");
        string dirName = dir.FullName;

        if (uiTextures != null && uiTextures.ContainsKey(dirName))
        {
            return uiTextures[dirName].small;
        }

        string assetName = System.IO.Path.Combine(dir.FullName, "uigraphic.jpg");
        if (File.Exists(assetName))
        {
            Texture2D tex = (Texture2D)Loader.instance.SyncLoadTexture(assetName, false, TextureWrapMode.Clamp, false);

            SkinUITextures suitex = new SkinUITextures();
            suitex.small = tex;

            if (uiTextures == null)
                uiTextures = new Dictionary<string, SkinUITextures>();

            uiTextures[dirName] = suitex;

            return tex;
        }
        else {
            // E.g. "/skins/neon" is lower-cased and cut to "/neon", so the second try joins
            // skinsPath with "/neon" instead of repeating the skins folder name.
            string actualRelPath = relPath.ToLower();
            if (actualRelPath.StartsWith("/skins"))
                actualRelPath = actualRelPath.Substring(6);
            if (actualRelPath.StartsWith("skins"))
                actualRelPath = actualRelPath.Substring(5);
            if (actualRelPath.StartsWith("\\skins"))
                actualRelPath = actualRelPath.Substring(6);

            assetName = (new DirectoryInfo(skinsPath + "/" + actualRelPath + "/")).FullName + "/" + "uigraphic.jpg";
            assetName = (new DirectoryInfo(assetName)).FullName;
            if (File.Exists(assetName))
            {
                Texture2D tex = (Texture2D)Loader.instance.SyncLoadTexture(assetName, false, TextureWrapMode.Clamp, false);

                SkinUITextures suitex = new SkinUITextures();
                suitex.small = tex;

                if (uiTextures == null)
                    uiTextures = new Dictionary<string, SkinUITextures>();

                uiTextures[dirName] = suitex;

                return tex;
            }
        }

        return null;
    }

    /// <summary>
    /// Same lookup as GetSkinUITexture, but for tooltip_EN.txt text. A cached null still triggers
    /// the fallback read, and the fallback result overwrites the cache entry under the first path's
    /// key.
    /// </summary>
    public static string GetTipText(string relPath)
    {
        if (string.IsNullOrEmpty(relPath) || string.IsNullOrEmpty(skinsPath))
        {
            return null;
        }

        string tips = null;
        DirectoryInfo dir = new DirectoryInfo(skinsPath + "/" + relPath + "/");
        string dirName = dir.FullName;

        if (cachedModeTips == null) cachedModeTips = new Dictionary<string, string>();

        if (cachedModeTips.ContainsKey(dirName))
        {
            tips = cachedModeTips[dirName];
        }
        else
        {
            string assetName = System.IO.Path.Combine(dir.FullName, "tooltip_EN.txt");
            tips= Loader.instance.SyncGetText(assetName);
            cachedModeTips[dirName] = tips;
        }
        
        if (tips == null)
        {
            string actualRelPath = relPath.ToLower();
            if (actualRelPath.StartsWith("/skins"))
                actualRelPath = actualRelPath.Substring(6);
            if (actualRelPath.StartsWith("skins"))
                actualRelPath = actualRelPath.Substring(5);
            if (actualRelPath.StartsWith("\\skins"))
                actualRelPath = actualRelPath.Substring(6);

            string assetName = (new DirectoryInfo(skinsPath + "/" + actualRelPath + "/")).FullName + "/" + "tooltip_EN.txt";
            assetName = (new DirectoryInfo(assetName)).FullName;

            tips = Loader.instance.SyncGetText(assetName);
            cachedModeTips[dirName] = tips;
        }

        return tips;
    }

    /// <summary>
    /// Reads the same tooltip_EN.txt file as GetTipText, but through its own cache and without the
    /// empty-argument checks or the second try with the skins prefix cut off.
    /// </summary>
    public static string GetMicroTipText(string relPath)
    {
        string microtips = null;
        DirectoryInfo dir = new DirectoryInfo(skinsPath + "/" + relPath + "/");
        string dirName = dir.FullName;

        if (cachedModeMicroTips == null) cachedModeMicroTips = new Dictionary<string, string>();

        if (cachedModeMicroTips.ContainsKey(dirName))
        {
            microtips = cachedModeMicroTips[dirName];
        }
        else
        {
            string assetName = System.IO.Path.Combine(dir.FullName, "tooltip_EN.txt");
            microtips = Loader.instance.SyncGetText(assetName);
            cachedModeMicroTips[dirName] = microtips;
        }

        return microtips;
    }


    /// <summary>
    /// Returns all found skins in random order. The list is trimmed to num when num is at least 0
    /// and below the count; a negative or larger num keeps them all. relativePath here is the bare
    /// skinFolders entry, without the skins folder prefix.
    /// </summary>
    public static List<RingDesign> GetRandoms(int num)
    {
        Debug.Log("Get random skins");

        List<RingDesign> randoms = new List<RingDesign>();

        FindSkins(); //must be called before upcoming call

        for (int i = 0; i < skinFolders.Length; i++)
        {
            RingDesign random = new RingDesign();

            random.relativePath = skinFolders[i];
            string fullPath = skinsPath + "/" + random.relativePath + "/";
            random.dir = new DirectoryInfo(fullPath);
            random.name = random.dir.Name;
            randoms.Add(random);
        }

        // Fisher–Yates shuffle: Random.Range with ints excludes its maximum, so j runs from i to
        // Count-1 and each slot swaps with one at or after it.
        for (int i = 0; i < randoms.Count; i++)
        {
            int j = UnityEngine.Random.Range(i, randoms.Count);
            RingDesign tmp = randoms[i];
            randoms[i] = randoms[j];
            randoms[j] = tmp;
        }

        if (num >= 0 && num < randoms.Count)
            randoms.RemoveRange(num, randoms.Count - num);

        return randoms;
    }

    /// <summary>
    /// Builds entries for up to num recently played skins from the database, or none when the
    /// selected skin is dedicated. A leading skins segment is cut off so each path joins onto
    /// skinsPath, e.g. "/skins/neon" becomes "/neon".
    /// </summary>
    public static List<RingDesign> GetRecents(int num)
    {
        List<RingDesign> recents = new List<RingDesign>();

        if (selectedSkinIsDedicated)
        {
            return recents;
        }

        List<string> list = ASDatabase.instance.GetSkinRelativePathsSortedByPlayRecency(num);
        
        for (int i = 0; i < list.Count; i++)
        {
            RingDesign r = new RingDesign();

            string id = list[i].ToLower();
            if (id.StartsWith("/skins"))
                id = id.Substring(6);
            if (id.StartsWith("skins"))
                id = id.Substring(5);
            if (id.StartsWith("\\skins"))
                id = id.Substring(6);
            r.relativePath = id;
            string fullPath = skinsPath + "/" + r.relativePath + "/";

            r.dir = new DirectoryInfo(fullPath);
            r.name = r.dir.Name;

            recents.Add(r);
        }

        return recents;
    }

    public static string selectedSkinRelativePath;
    public static string selectedSkinFriendlyName;
    public static RingDesign selectedSkin = new RingDesign();

    /// <summary>
    /// Records skinPath as the selected skin. It saves the path to PlayerPrefs, takes the friendly
    /// name from the last segment, and marks the skin dedicated when the path starts with "mods" or
    /// "/mods". It then builds selectedSkin with a lower-cased path relative to skinsPath and
    /// broadcasts SkinChanged. Only non-dedicated choices are saved as the previous non-dedicated
    /// skin that PickValidSkinIfNeeded restores.
    /// </summary>
    public static void SetSkinPath(string skinPath, bool allowFindSkinsCall = true)
    {
        if (allowFindSkinsCall)
        {
            // FindSkins runs here only if it has never run, so that skinsPath is set before
            // selectedSkin.dir uses it.
            if (numTimesCalledFindSkins < 1)
                FindSkins(); //must be called before upcoming call
        }

        skinPath = CodeEditor.CleanupPath_RemoveExtraSlashes(skinPath);

        PlayerPrefs.SetString("Audiosurf2PreviousSkin", skinPath);

        selectedSkinRelativePath = skinPath;

        int separatorIndex = selectedSkinRelativePath.LastIndexOf('/');
        // E.g. "/skins/neon" gives "neon"; a path with no '/' is used whole, since LastIndexOf
        // returns -1.
        selectedSkinFriendlyName = selectedSkinRelativePath.Substring(separatorIndex + 1);

        selectedSkinIsDedicated = false;
        if (selectedSkinRelativePath.StartsWith("mods") || selectedSkinRelativePath.StartsWith("/mods"))
            selectedSkinIsDedicated = true;

        if (!selectedSkinIsDedicated)
        {
            PlayerPrefs.SetString("Audiosurf2PreviousNonDedicatedSkin", skinPath);
        }

        selectedSkin = new RingDesign();
        selectedSkin.relativePath = selectedSkinRelativePath;
        selectedSkin.relativePath = selectedSkin.relativePath.ToLower();

        if (selectedSkinIsDedicated)
        {
            // Dedicated paths keep only the parts after the skins segment: "/mods/race/skins/lava"
            // splits into "", "mods", "race", "skins", "lava", and joining from index 4 on gives
            // "/lava".
            string[] parts = selectedSkin.relativePath.Split(new char[] { '/' });
            selectedSkin.relativePath = string.Empty;
            for (int p = 4; p < parts.Length; p++)
            {
                selectedSkin.relativePath = (selectedSkin.relativePath + "/" + parts[p]);
            }
        }
        else
        {
            // Non-dedicated paths lose a leading skins segment, e.g. "/skins/neon" becomes
            // "/neon".
            if (selectedSkin.relativePath.StartsWith("/skins"))
                selectedSkin.relativePath = selectedSkin.relativePath.Substring(6);
            if (selectedSkin.relativePath.StartsWith("skins"))
                selectedSkin.relativePath = selectedSkin.relativePath.Substring(5);
            if (selectedSkin.relativePath.StartsWith("\\skins"))
                selectedSkin.relativePath = selectedSkin.relativePath.Substring(6);
        }


        selectedSkin.name = selectedSkinFriendlyName;

        var dataDir = Application.dataPath;
        separatorIndex = (dataDir.LastIndexOf('/'));

        // skinsPath and the shortened path are joined directly, because the shortened path brings
        // its own leading '/'.
        selectedSkin.dir = new DirectoryInfo(skinsPath + selectedSkin.relativePath);


        Messenger.Broadcast("SkinChanged");
    }

    void OnListItemUploadSelected(int index)
    {
        StartCoroutine(AskUploadSkin(index));
    }

    /// <summary>
    /// Asks before uploading the design's folder to the workshop; a cancel does nothing.
    /// </summary>
    IEnumerator AskUploadSkin(int index)
    {
        RingDesign design = designs[index];
        yield return StartCoroutine(PopupConfirmDialog("Want to upload " + design.name + " to Workshop?", "Upload", "Cancel"));

        if (confirmAnswerIsOK)
        {
            SteamWorkshop.instance.UploadContent(true, design.fullPath, design.name, "description");
        }
    }

    /// <summary>
    /// After a skin is unsubscribed, the cached list is dropped so the next Init builds it again
    /// from disk.
    /// </summary>
    void OnUnsubscribeUGCComplete(bool isSkin)
    {
        if (isSkin)
        {
            InvalideCachedUIObjects();
        }
    }

    void OnListItemCommentSelected(int index)
    {
        RingDesign design = designs[index];
        SteamWorkshop.instance.OpenWorkshopToContent(true, design.fullPath, design.name);
    }

    void OnListItemDeleteSelected(int index)
    {
        StartCoroutine(AskDeleteSkin(index));

    }

    /// <summary>
    /// On confirmation the design is unsubscribed and then its folder is deleted recursively; a
    /// failed delete is only logged. This method does not remove the tile itself.
    /// </summary>
    public IEnumerator AskDeleteSkin(int index)
    {
        RingDesign design = designs[index];

        yield return StartCoroutine(PopupConfirmDialog("Want to remove (delete and unsubscribe) " + design.name + "?", "Remove", "Cancel"));

        if (this.confirmAnswerIsOK)
        {

            SteamWorkshop.instance.UnsubscribeContent(true, design.fullPath, design.name);

            Debug.Log("About to delete: " + design.fullPath);

            try
            {
                Directory.Delete(design.fullPath, true);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Error deleting folder " + design.fullPath + "   message:" + e);
            }
        }
    }

    /// <summary>
    /// Shared by all instances. Tile and button indices point into it, so it must match the list
    /// currently shown.
    /// </summary>
    static RingDesign[] designs;
    private static RingDesign[] nonDedicatedDesigns;
    /// <summary>
    /// Round-robin column counter used for dedicated skins.
    /// </summary>
    int dedicatedSkinsAdded = 0;

    /// <summary>
    /// A locked design makes the tile play its Punch reaction; any other becomes the selected skin.
    /// </summary>
    public void OnListItemSelected(int index, GameObject tile)
    {
        if (designs[index].locked) { tile.BroadcastMessage("Punch"); }
        else
        {
            SetSkinPath(designs[index].relativePath);
        }

    }



    /// <summary>
    /// Largest row index used so far; ConfigureItemCompasses sizes its filler row from it.
    /// </summary>
    int biggestRowNum;
    IUIListObject currentRowParent;
    UIGamepadCompass workshopLinkParentCompass;
    UIGamepadCompass prevCompassInThisRow = null;
    List<IUIListObject> rowParents;
    int firstRowUnderWorkshopLink;
    /// <summary>
    /// uigrid[row][col] holds each tile's compass for neighbour linking; empty cells stay null.
    /// </summary>
    List<List<UIGamepadCompass>> uigrid;
    bool hasGivenFocustoInitialGamepadHover;

    int[] countsPerCol;

    /// <summary>
    /// Moves gamepad hover to the first compass found under the scroll list's first item.
    /// </summary>
    public void SetStartingHover()
    {

        UIGamepadCompass c = scrollList.GetItem(0).gameObject.GetComponentInChildren<UIGamepadCompass>();
        UIGamepadManager.instance.HoverFocusTo(c.gameObject, false);
    }

    /// <summary>
    /// Creates one tile and returns its list button object. Dedicated skins ignore col and minRow
    /// and fill columns round-robin from 0. The tile is parented to the row object for its column's
    /// next row and placed sideways by column. It is registered with the row's compass and in
    /// uigrid, and given upload, delete and comment buttons as the flags allow.
    /// </summary>
    GameObject AddListItem(string itemText, UIGamepadCompass scrollListCompass, int modIndex, int col, bool isLocked, string tooltip, bool isUploadable, bool isDeletable, int minRow)
    {
        if (dedicatedSkins)
        {
            col = dedicatedSkinsAdded;

            dedicatedSkinsAdded++;
            if (dedicatedSkinsAdded == colCount)
            {
                dedicatedSkinsAdded = 0;
            }

            minRow = 0;
        }

        IUIListObject listItem = null;


        // The row comes from the column's counter and is then padded down to minRow. Example:
        // column 1 holding one item with minRow 1 gives row 1 with no padding. An empty column 2
        // with minRow 1 pads once, so the item lands in row 1 and row 0 stays empty in that
        // column.
        int row = countsPerCol[col];
        countsPerCol[col]++;

        for (int i = 0; i < (minRow - row); i++)
        {
            countsPerCol[col]++;
        }

        int colLocked = 0;
        
        // Row objects are shared by all columns, so a new one is created only when this column has
        // gone past every existing row.
        if (rowParents.Count < countsPerCol[col])
        {
		    IUIListObject tempRow;
            tempRow = scrollList.CreateItem(prefab_ListRowParent);
            rowParents.Add(tempRow);
            scrollListCompass.AddChild(rowParents[countsPerCol[col] - 1].gameObject.GetComponent<UIGamepadCompass>(), -1);
        }

        int actualRowNum = countsPerCol[col] - 1;
        biggestRowNum = Mathf.Max(biggestRowNum, actualRowNum);

        if (colLocked != 0)
        {
            firstRowUnderWorkshopLink = actualRowNum;
        }

        currentRowParent = rowParents[countsPerCol[col] - 1];
        UIGamepadCompass currentRowParentUiCompass = currentRowParent.gameObject.GetComponent<UIGamepadCompass>();
        currentRowParentUiCompass.parentCompass = scrollListCompass;

        GameObject listItemObj = (GameObject)Instantiate(this.prefab_ListItem);
        listItemObj.transform.parent = currentRowParent.transform;

        listItem = listItemObj.GetComponentInChildren<UIListButton>();

        // Columns are 75.1 units apart starting from -112.4; e.g. column 3 sits at 112.9.
        float moveRightPos = -112.4f + 75.1f * col;
        listItemObj.transform.localPosition = new Vector3(moveRightPos, -15, 0);

        listItemObj.BroadcastMessage("SetText2", itemText, SendMessageOptions.DontRequireReceiver);
        // Index2 carries the design index back to ItemSelectedDelegate.
        listItem.Index2 = modIndex;
        listItem.SetValueChangedDelegate(ItemSelectedDelegate);

        UIGamepadCompass uicompass = listItem.gameObject.GetComponent<UIGamepadCompass>();
        uicompass.parentCompass = currentRowParentUiCompass;
        currentRowParentUiCompass.AddChild(uicompass, -1);

        bool foundValidMatch = true;
        bool canUploadThisToWorkshop = false;
        if (foundValidMatch && isUploadable)
        {
            for (int i = 0; i < listItemObj.transform.childCount; i++)
            {
                if (listItemObj.transform.GetChild(i).name == "UPLOAD Button")
                {
                    UIButton upButton = listItemObj.transform.GetChild(i).gameObject.GetComponent<UIButton>();
                    upButton.gameObject.SetActive(true);
                    upButton.SetValueChangedDelegate(UploadButtonSelectedDelegate);

                    // steamid is reused to carry the design index to the button delegates.
                    upButton.steamid = (ulong)modIndex;

                    // Allow Upload...
                    canUploadThisToWorkshop = true;

                }
            }
        }
        if (isDeletable)
        {
            for (int i = 0; i < listItemObj.transform.childCount; i++)
            {
                if (listItemObj.transform.GetChild(i).name == "DELETE Button")
                {
                    UIButton upButton = listItemObj.transform.GetChild(i).gameObject.GetComponent<UIButton>();
                    upButton.gameObject.SetActive(true);
                    upButton.SetValueChangedDelegate(DeleteButtonSelectedDelegate);
                    upButton.steamid = (ulong)modIndex;
                }
            }

            // The comment button appears only on deletable tiles that got no upload button.
            if (!canUploadThisToWorkshop)
            {
                for (int i = 0; i < listItemObj.transform.childCount; i++)
                {
                    if (listItemObj.transform.GetChild(i).name == "COMMENT Button")
                    {
                        UIButton upButton = listItemObj.transform.GetChild(i).gameObject.GetComponent<UIButton>();
                        upButton.gameObject.SetActive(true);
                        upButton.SetValueChangedDelegate(CommentButtonSelectedDelegate);
                        upButton.steamid = (ulong)modIndex;
                    }
                }
            }
        }

        prevCompassInThisRow = uicompass;

        // The first "stadium" tile built while the hub is on the skins screen takes the initial
        // gamepad hover, once per instance.
        if (!hasGivenFocustoInitialGamepadHover)
        {
            if (HubManager.currentState == HubManager.HubState.skins && itemText.ToLower() == "stadium")
            {
                Game.Instance.startingHover = uicompass.gameObject;
                UIGamepadManager.instance.HoverFocusTo(uicompass.gameObject, false);
                hasGivenFocustoInitialGamepadHover = true;
            }
        }

        if (uigrid == null)
        {
            uigrid = new List<List<UIGamepadCompass>>();
        }

        // A new grid row with colCount empty cells is added when actualRowNum first goes past the
        // last grid row.
        if (uigrid.Count < actualRowNum + 1)
        {
            List<UIGamepadCompass> newRow = new List<UIGamepadCompass>();
            for (int i = 0; i < colCount; i++)
            {
                newRow.Add(null);
            }
            uigrid.Add(newRow);
        }
        uigrid[actualRowNum][col] = uicompass;

        return listItem.gameObject;

    }
    /// <summary>
    /// Only buttons named UPLOAD, DELETE and COMMENT are rebound; the tiles' selection delegates
    /// are left as they are.
    /// </summary>
    void RetargetWorkshopButtonDeletgatesToThisInstance()
    {
        UIButton[] btns = scrollList.GetComponentsInChildren<UIButton>();

        foreach (UIButton button in btns)
        {
            switch (button.gameObject.name)
            {
                case "UPLOAD Button":
                    button.SetValueChangedDelegate(UploadButtonSelectedDelegate);
                    break;
                case "DELETE Button":
                    button.SetValueChangedDelegate(DeleteButtonSelectedDelegate);
                    break;
                case "COMMENT Button":
                    button.SetValueChangedDelegate(CommentButtonSelectedDelegate);
                    break;
            }
        }
    }

    private void ConfigureItemCompasses()
    {
        //this function hooks compass directional logic for neigboring items in the grid

        if (uigrid == null)
            return;

        //for neigboring purposes, first ensure every row is at least as big as colCount to match for sure!
        List<UIGamepadCompass> filler = new List<UIGamepadCompass>();
        // A row of nulls stands in above the first row and below the last, so edge tiles read null
        // there instead of going out of range.
        for (int i = 0; i < Mathf.Max(colCount, biggestRowNum); i++)
        {
            filler.Add(null);
        }


        //now configure UIGamepadCompass for each of our list item 'compasses'
        for (int u = 0; u < uigrid.Count; u++)
        {
            List<UIGamepadCompass> row = uigrid[u];
            List<UIGamepadCompass> prevRow = filler;
            List<UIGamepadCompass> nextRow = filler;


            bool topOfList = false;
            if (u > 0)
                prevRow = uigrid[u - 1];
            else
                topOfList = true;

            if (u < uigrid.Count - 1)
                nextRow = uigrid[u + 1];

            for (int i = 0; i < row.Count; i++)
            {
                UIGamepadCompass uicompass = row[i];
                if (uicompass != null)
                {
                    // Left and right link to the neighbouring cells in the same row, which can be
                    // null for an empty cell. Up and down link to the same column in the rows
                    // above and below.
                    uicompass.nextRight = i < row.Count - 1 ? row[i + 1] : null;
                    uicompass.nextLeft = i > 0 ? row[i - 1] : null;

                    if (topOfList)
                        uicompass.nextUp = null;
                    else
                        uicompass.nextUp = prevRow[i];

                    uicompass.nextDown = nextRow[i];

                    // Tiles with nothing below them, including every tile in the last row, link
                    // down to the launch control from NavFrame.
                    if (uicompass.nextDown == null)
                    {
                        uicompass.nextDown = NavFrame.instance.GetLaunchCompass();
                    }
                }


            }

        }
    }

}
