using System.IO;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LuaInterface;

/// <summary>
/// Awake marks this component DontDestroyOnLoad, so its caches and owned objects outlive scene
/// changes and are released only by Cleanup.
/// </summary>
public class Loader : MonoBehaviour
{
    /// <summary>
    /// Fallback image used when the current song yields no album art. It is a shared asset, so
    /// greyscale requests work on a clone of it rather than on the asset itself.
    /// </summary>
    public Texture2D defaultAlbumArt;

    /// <summary>
    /// Optional instructions for LoadTextureInto: a Messenger message to send once a texture has
    /// been freshly loaded, an optional key to send with it, and whether the texture goes into the
    /// loader's cache, where a full Cleanup destroys it.
    /// </summary>
    public class BroadcastParams
    {
        public string message;
        public string key;
        public bool loaderShouldDeleteTextureSometime;

        public BroadcastParams()
        {
            message = null;
            key = null;
            // Defaults to true, so a texture loaded with default params is cached and its lifetime
            // belongs to the loader.
            loaderShouldDeleteTextureSometime = true;
        }
        public BroadcastParams(string mess, string k, bool loaderShouldManageTextureLifetime)
        {
            message = mess;
            key = k;
            loaderShouldDeleteTextureSometime = loaderShouldManageTextureLifetime;
        }
    }

    private static bool allowLocalFileLoading = true;

    // for mobile try to prevent using the unreadable GPU textures
    private static bool blockUseOfUnreadableTextures = false;

    // hot texture loading
    public static int numPendingMeshLoads = 0;

    public static Loader instance;

    /// <summary>
    /// Cache entry pairing a texture with the file it came from and that file's write time at load.
    /// IsCurrent lets the loaders reuse the texture only while the file stays unchanged.
    /// </summary>
    public class TexturePointer
    {
        public Texture2D tex;
        public string filepath; //can be null
        public System.DateTime lastFileWrite;

        public TexturePointer(Texture2D t, string pth)
        {
            tex = t; filepath = pth;
            // Paths that are not existing files, such as URLs or album-art tokens, are stored as
            // null. That makes IsCurrent always false, so such entries are reloaded on every
            // request.
            if (!string.IsNullOrEmpty(filepath))
            {
                bool isfile = System.IO.File.Exists(filepath);
                if (isfile)
                {
                    lastFileWrite = System.IO.File.GetLastWriteTime(filepath);
                }
                else
                {
                    filepath = null;
                }
            }
        }

        /// <summary>
        /// True only for entries backed by a file whose write time still equals the recorded one.
        /// Touching the file, even without changing its contents, invalidates the entry.
        /// </summary>
        public bool IsCurrent()
        {
            if (!string.IsNullOrEmpty(filepath))
            {
                if (System.IO.File.GetLastWriteTime(filepath) == lastFileWrite)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Cache entry for a loaded mesh. Besides the file stamp it keeps the import options, so Update
    /// can re-import with the same settings, and it keeps lists of the clients that must be
    /// refreshed when the file changes.
    /// </summary>
    public class MeshPointer
    {
        public Mesh mesh;
        public string filepath;
        public System.DateTime lastFileWrite;

        public bool useSuppliedNormals;
        public bool useSubmeshesWhenCombining;
        public bool computeTangents;

        /// <summary>
        /// Each client list stays null until the first AddClient of that kind, so every reader
        /// null-checks it.
        /// </summary>
        public List<MeshFilter> clients;
        public List<MorpherMulti> clientMorphers;
        public List<Rail_MeshRepeater> clientRailMeshes;

        public MeshPointer(Mesh m, string pth)
        {
            mesh = m; filepath = pth;
            if (!string.IsNullOrEmpty(filepath))
            {
                bool isfile = System.IO.File.Exists(filepath);
                if (isfile)
                {
                    lastFileWrite = System.IO.File.GetLastWriteTime(filepath);
                }
                else
                {
                    filepath = null;
                }
            }
        }

        /// <summary>
        /// Same freshness rule as TexturePointer.IsCurrent. Callers also test mesh for null,
        /// because a destroyed mesh can remain in an entry whose file is unchanged.
        /// </summary>
        public bool IsCurrent()
        {
            if (!string.IsNullOrEmpty(filepath))
            {
                if (System.IO.File.GetLastWriteTime(filepath) == lastFileWrite)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// There is no duplicate check: adding the same MeshFilter twice lists it twice, and a hot
        /// reload then assigns to it twice.
        /// </summary>
        public void AddClient(MeshFilter meshFilter)
        {
            if (clients == null)
            {
                clients = new List<MeshFilter>();
            }
            clients.Add(meshFilter);
        }
        public void AddClient(MorpherMulti mm)
        {
            if (clientMorphers == null)
            {
                clientMorphers = new List<MorpherMulti>();
            }
            clientMorphers.Add(mm);
        }
        public void AddClient(Rail_MeshRepeater mr)
        {
            if (clientRailMeshes == null)
            {
                clientRailMeshes = new List<Rail_MeshRepeater>();
            }
            clientRailMeshes.Add(mr);
        }
    }

    /// <summary>
    /// Texture cache keyed by the path string exactly as callers pass it, so two spellings of one
    /// file make two separate entries.
    /// </summary>
    private Dictionary<string, TexturePointer> cachedTextures = null;
    /// <summary>
    /// Mesh cache keyed by the requested mesh path. Update walks it for hot reload, and Cleanup
    /// prunes entries whose mesh has been destroyed.
    /// </summary>
    private Dictionary<string, MeshPointer> cachedMeshes = null;
    /// <summary>
    /// Objects the loader owns outside the caches, such as double-width and greyscale album-art
    /// copies, uncached meshes and sound clips. Every Cleanup destroys all of them, whatever its
    /// mode.
    /// </summary>
    private List<Object> loadedObjects2 = null;
    /// <summary>
    /// Real time of the last hot-reload check. Update compares against it so that it polls at most
    /// once every two seconds.
    /// </summary>
    private float lastUpateCheckTime = 0f;

    /// <summary>
    /// Results of GetTextCo keyed by the original path argument, where a null value records a
    /// failed fetch. Callers read an entry after the coroutine has finished.
    /// </summary>
    public Dictionary<string, string> getTextCoResults = null;

    // Syncronous Async-Looking Loading
    public void AsyncLoadTextureThenBroadcastTo(object o, string broadcastName, TextureWrapMode wrapMode, bool useMipMaps, string[] excludePaths = null, bool strictType = false, bool acceptWww = true)
    {
        // Dispatches on the runtime type of o. A Texture is broadcast at once, a string is
        // filtered and made absolute before the string overload loads it, and anything else is
        // reported, or thrown when strictType is set. A null o does nothing.
        if (o == null)
        {
            return;
        }

        //if a texture type is passed in then message is just broadcast immediately
        Texture tex = o as Texture;
        if (tex != null)
        {
            Messenger<Texture>.Broadcast(broadcastName, tex, MessengerMode.DONT_REQUIRE_LISTENER);
            return;
        }

        string path = o as string;
        if (path != null)
        {
            if (PathArg(ref path, excludePaths, acceptWww))
            {
                // path is typed string here, so the call binds to the four-argument string
                // overload, which starts the coroutine, instead of recursing into this one.
                AsyncLoadTextureThenBroadcastTo(path, broadcastName, wrapMode, useMipMaps);
            }
        }
        else
        {
            TextureArgTypeError(o, strictType);
        }
    }

    // New API for syncronous async-looking client code
    public void AsyncLoadTextureInto(object o, GameObject hotloadHolder, Material mat, string matTexName, string[] excludePaths = null, bool strictType = false, bool acceptWww = true,
                                   TextureWrapMode wrapMode = TextureWrapMode.Repeat, bool useMipMaps = true, FilterMode filterMode = FilterMode.Bilinear, int delayFrames = 0, int aniso = 1, BroadcastParams bcp = null)
    {
        // Uses the same dispatch as the broadcast variant. A Texture is assigned straight to the
        // material with its wrap, filter and aniso settings untouched, and a path goes to the
        // coroutine-based string overload.
        if (o == null)
        {
            return; // no loading, no error
        }

        //if a texture type is passed in then texture is just assigned immediately
        Texture tex = o as Texture;
        if (tex != null)
        {
            if (mat == null)
            {
                BroadcastError("No material specified.");
            }
            else
            {
                if (string.IsNullOrEmpty(matTexName))
                {
                    // An empty slot name means the material's main texture, here and in
                    // LoadTextureInto.
                    mat.mainTexture = tex;
                }
                else
                {
                    mat.SetTexture(matTexName, tex);
                }
            }
            return;
        }
        string path = o as string;
        if (path != null)
        {
            if (PathArg(ref path, excludePaths, acceptWww))
            {
                // Binds to the string overload: wrapMode cannot convert to string[], so this
                // object overload is not a candidate.
                AsyncLoadTextureInto(path, hotloadHolder, mat, matTexName, wrapMode, useMipMaps, filterMode, delayFrames, aniso, bcp);
            }
        }
        else
        {
            TextureArgTypeError(o, strictType);
        }
    }

    public Texture SyncLoadTexture(object o, string[] excludePaths = null, bool strictType = false, bool acceptWww = true,
                                   bool loaderManagesLifetime = true, TextureWrapMode wrapMode = TextureWrapMode.Repeat, bool useMipMaps = true, bool unReadableTexOK = true, TextureFormat? tf = null)
    {
        // Returns a passed Texture unchanged and uncached. For a path it returns the loaded
        // texture, or null when the path is excluded or cannot be loaded. A wrong argument type
        // returns null, or throws when strictType is set.
        if (o == null)
        {
            return null; // no loading, no error
        }

        //if a texture type is passed in then texture is just assigned immediately
        Texture tex = o as Texture;
        if (tex != null)
        {
            return tex;
        }

        string path = o as string;
        if (path != null)
        {
            if (PathArg(ref path, excludePaths, acceptWww))
            {
                // bool cannot convert to string[], so this resolves to the string overload that
                // performs the blocking load.
                return SyncLoadTexture(path, loaderManagesLifetime, wrapMode, useMipMaps, unReadableTexOK, tf);
            }
        }
        else
        {
            TextureArgTypeError(o, strictType);
        }
        return null;
    }

    private void BroadcastError(string error)
    {
        // Reads the mod flag at the moment of the call, whereas the coroutines below capture it
        // when they start.
        BroadcastError(SceneManager.isLoadingFromModFolder, error);
    }

    /// <summary>
    /// Picks the channel from the flag: LuaModError for mod loads, LuaSkinError otherwise.
    /// </summary>
    private void BroadcastError(bool isLoadingFromModFolder, string error)
    {
        if (isLoadingFromModFolder)
        {
            Messenger<string>.Broadcast("LuaModError", error, MessengerMode.DONT_REQUIRE_LISTENER);
        }
        else
        {
            Messenger<string>.Broadcast("LuaSkinError", error, MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    /// <summary>
    /// Returns false when path exactly equals an excluded entry; the match is case-sensitive and
    /// made before any conversion, and the caller then skips with no error. Otherwise it rewrites
    /// path in place through CodeEditor.absoluteAssetPath and returns true. Example: with excludes
    /// {"none"}, the path "none" returns false.
    /// </summary>
    private bool PathArg(ref string path, string[] excludePaths, bool acceptWww)
    {
        if (excludePaths != null)
        {
            foreach (string excl in excludePaths)
            {
                if (excl == path)
                {
                    return false;
                }
            }
        }

        path = CodeEditor.absoluteAssetPath(path, acceptWww);
        return true;
    }

    /// <summary>
    /// With strict_type the mismatch throws ArgumentException to the caller. Otherwise it is only
    /// broadcast as an error, and the caller returns null or nothing.
    /// </summary>
    private void TextureArgTypeError(object o, bool strict_type)
    {
        string error = "Can't load texture from object of type " + o.GetType().FullName;
        if (strict_type)
        {
            throw new System.ArgumentException(error);
        }
        BroadcastError(error);
    }
    
    /// <summary>
    /// Both arguments are required; if either is null, nothing is sent.
    /// </summary>
    public void SendCompletionMessage(GameObject go, string completionMessage)
    {
        if (go != null && completionMessage != null)
        {
            StartCoroutine(SendCompletionMessageCo(go, completionMessage));
        }
    }
    /// <summary>
    /// Retries the broadcast once per frame end, for at most 6000 frames, and stops at the first
    /// delivery. If no attempt succeeds, the coroutine simply ends.
    /// </summary>
    private IEnumerator SendCompletionMessageCo(GameObject go, string completionMessage)
    {
        for (int i = 0; i < 6000; ++i)
        {
            bool success = TryBroadcast(completionMessage, go);
            if (success)
            {
                break;
            }
            yield return new WaitForEndOfFrame();
        }
    }

    private void Reset()
    {
    }

    /// <summary>
    /// Creates both caches and the owned-object list, so no load may run before Awake. It also
    /// subscribes to the two scene messages that drive Cleanup.
    /// </summary>
    void Awake()
    {
        Reset();
        loadedObjects2 = new List<Object>();
        if (cachedTextures == null)
        {
            cachedTextures = new Dictionary<string, TexturePointer>();
        }
        if (cachedMeshes == null)
        {
            cachedMeshes = new Dictionary<string, MeshPointer>();
        }

        // Keeps the loader alive across scene loads, so cached assets survive until Cleanup
        // decides otherwise.
        DontDestroyOnLoad(this);

        Messenger.AddListener("EndCleanup", OnEndCleanup);
        Messenger.AddListener("AboutToLoadGameplayScene", OnAboutToLoadGameplayScene);
    }

    /// <summary>
    /// A full wipe destroys every cached texture and mesh and replaces both dictionaries. A partial
    /// one keeps both caches but empties each mesh's client lists, because those clients belong to
    /// the scene being torn down. Either way, owned objects and asset bundles are released and
    /// unused assets are unloaded.
    /// </summary>
    void Cleanup(bool fullCacheWipe)
    {

        if (fullCacheWipe)
        {
            foreach (KeyValuePair<string, TexturePointer> kvp in cachedTextures)
            {
                if (kvp.Value.tex != null)
                {
                    Destroy(kvp.Value.tex);
                }
            }
            cachedTextures = new Dictionary<string, TexturePointer>();
        }

        if (fullCacheWipe)
        {
            foreach (KeyValuePair<string, MeshPointer> kvp in cachedMeshes)
            {
                if (kvp.Value.mesh != null)
                {
                    Destroy(kvp.Value.mesh);
                }
            }
            cachedMeshes = new Dictionary<string, MeshPointer>();
        }
        else
        {
            // Keeping the meshes lets the next scene reuse them from the cache while dropping
            // references to components that are about to be destroyed.
            foreach (KeyValuePair<string, MeshPointer> kvp in cachedMeshes)
            {
                if (kvp.Value.clientMorphers != null)
                {
                    kvp.Value.clientMorphers.Clear();
                }
                if (kvp.Value.clientRailMeshes != null)
                {
                    kvp.Value.clientRailMeshes.Clear();
                }
                if (kvp.Value.clients != null)
                {
                    kvp.Value.clients.Clear();
                }
            }
        }

        for (int i = 0; i < loadedObjects2.Count; ++i)
        {
            if (loadedObjects2[i] != null)
            {
                Destroy(loadedObjects2[i]);
            }
        }
        loadedObjects2 = new List<Object>();

        if (loadedAssetBundles != null)
        {
            for (int i = 0; i < loadedAssetBundles.Count; ++i)
            {
                // Unload(true) also unloads every asset loaded from the bundle, not only the
                // bundle itself.
                loadedAssetBundles[i].Unload(true);
            }
            loadedAssetBundles = null;
        }

        if (GarbageCollectorMonitor.allowManualGarbageCollection)
        {
            System.GC.Collect();
        }

        Debug.Log("unloading unused assets from loader.cs");
        Resources.UnloadUnusedAssets();

        // A destroyed mesh compares equal to null under Unity's object equality, so this pass
        // drops entries left pointing at meshes destroyed outside the loader. Keys are collected
        // first because a Dictionary cannot be changed while it is being enumerated.
        if (cachedMeshes != null)
        {
            //find invalid meshes (maybe previously destroyed) and remove them from the cached meshes
            List<string> removethese = null;
            foreach (KeyValuePair<string, MeshPointer> kvp in cachedMeshes)
            {
                if (kvp.Value.mesh == null)
                {
                    Debug.Log("null mesh in cache detected, removing it");
                    if (removethese == null)
                    {
                        removethese = new List<string>();
                    }
                    removethese.Add(kvp.Key);
                }
            }
            if (removethese != null)
            {
                foreach (string removeThis in removethese)
                {
                    cachedMeshes.Remove(removeThis);
                }
            }
        }
    }

    /// <summary>
    /// Lower-cased relative path of the skin seen by the last full wipe, or empty when none was
    /// selected.
    /// </summary>
    string prevSkinPath = string.Empty;

    /// <summary>
    /// Loading the same skin again with the editor closed takes the partial cleanup, so its cached
    /// meshes and textures are reused. A different skin, no skin, or an open editor triggers a full
    /// wipe and records the new skin. Example: selecting "Skins/Neon" and then "skins/neon" with
    /// the editor closed gives one full wipe followed by a partial one.
    /// </summary>
    void OnAboutToLoadGameplayScene()
    {
        if (!string.IsNullOrEmpty(RingDesignManager.selectedSkinRelativePath) && prevSkinPath == RingDesignManager.selectedSkinRelativePath.ToLower() && !CodeEditor.editorOpen) //don't want to unload art by the lua scripts that just got executed by the game system
        {
            Cleanup(false);
        }
        else
        {
            Cleanup(true);
            if (!string.IsNullOrEmpty(RingDesignManager.selectedSkinRelativePath))
            {
                prevSkinPath = RingDesignManager.selectedSkinRelativePath.ToLower();
            }
            else
            {
                prevSkinPath = string.Empty;
            }
        }
    }

    /// <summary>
    /// End-of-session cleanup never wipes the caches; it only clears clients and destroys owned
    /// objects.
    /// </summary>
    void OnEndCleanup()
    {
        Cleanup(false);
    }

    // hack hot loading
    void Update()
    {
        // Throttles the hot-reload poll to once per two seconds of unscaled real time. The poll
        // runs only while the code editor is open during started gameplay.
        float testtime = Time.realtimeSinceStartup;
        float elapsedTime = testtime - lastUpateCheckTime;
        if (elapsedTime > 2.0f)
        {
            lastUpateCheckTime = Time.realtimeSinceStartup;

            // editor
            if (CodeEditor.editorOpen && Game.Instance.gameIsRunning && Game.Instance.gameplayStarted)
            {
                //refresh modified art files
                if (cachedMeshes != null && cachedMeshes.Count > 0)
                {
                    foreach (KeyValuePair<string, MeshPointer> kvp in cachedMeshes)
                    {
                        MeshPointer mp = kvp.Value;
                        if (!string.IsNullOrEmpty(mp.filepath))
                        {
                            // Compares the file's current write time with the stamp in the entry;
                            // any difference, newer or older, counts as a change.
                            System.DateTime lastWrite = System.IO.File.GetLastWriteTime(mp.filepath);
                            if (lastWrite != mp.lastFileWrite)
                            {
                                // Passing storeMesh as false keeps the new import out of the
                                // cache, and the new mesh goes to loadedObjects2, so the next
                                // Cleanup destroys it. SyncLoadMesh misses the cache here because
                                // the entry's stamp no longer matches the file. The existing entry
                                // is then updated in place, which keeps its client lists.
                                bool storeMesh = false;
                                // note this is not using co routine
                                MeshPointer mp2 = SyncLoadMesh(mp.filepath, mp.useSuppliedNormals, mp.useSubmeshesWhenCombining, mp.computeTangents, storeMesh);
                                if (mp2 == null)
                                {
                                    // A failed reload still records the new stamp, so a broken
                                    // file is retried only after its next change, not every two
                                    // seconds.
                                    mp.lastFileWrite = lastWrite;
                                    continue;
                                }
                                mp.mesh = mp2.mesh;
                                // The stamp must be set after the SyncLoadMesh call. Set earlier,
                                // the entry would look current and SyncLoadMesh would return the
                                // old mesh.
                                mp.lastFileWrite = lastWrite;

                                if (mp.clients != null)
                                {
                                    for (int i = 0; i < mp.clients.Count; ++i)
                                    {
                                        // MeshFilters simply switch to the new shared mesh, while
                                        // morphers and rail meshes are told to rebuild from it.
                                        mp.clients[i].sharedMesh = mp.mesh;
                                    }
                                }
                                if (mp.clientMorphers != null)
                                {
                                    for (int i = 0; i < mp.clientMorphers.Count; ++i)
                                    {
                                        mp.clientMorphers[i].ReInit_HotLoadedAsset();
                                    }
                                }
                                if (mp.clientRailMeshes != null)
                                {
                                    for (int i = 0; i < mp.clientRailMeshes.Count; ++i)
                                    {
                                        mp.clientRailMeshes[i].ReInit_HotLoadedAsset();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns path unchanged if the file exists. Otherwise it scans the directory for a file whose
    /// name matches ignoring case and returns that file's full path. It returns null when nothing
    /// matches or the directory cannot be listed. Only the file name is case-folded, so a wrongly
    /// cased directory still fails. Example: "/skins/Wall.PNG", with "wall.png" on disk, returns
    /// "/skins/wall.png".
    /// </summary>
    public static string FindLocalFilePath_SearchCaseInsensitive(string path)
    {
        string answerstring = null;
        if (System.IO.File.Exists(path))
        {
            return path;
        }
        else
        {
            try
            {
                // Get the directory name from the path
                var dirnamepath = Path.GetDirectoryName(path);
                // Get the file name from the path
                var filenamepath = Path.GetFileName(path);
                var Dinfo = new DirectoryInfo(dirnamepath);
                FileInfo[] Files = Dinfo.GetFiles();
                foreach (FileInfo file in Files)
                {
                    if (file.Name.ToLower() == filenamepath.ToLower())
                    {
                        answerstring = file.FullName;
                        break;
                    }
                }
                return answerstring;
            } catch (System.Exception e)
            {
                Debug.Log("Error: FindLocalFilePath_SearchCaseInsensitive exception:" + e);
                return answerstring;
            }
        }
    }

    private string PreparePath(string p)
    {
        string path = string.Copy(p);
        if (Application.platform == RuntimePlatform.LinuxPlayer)
        {
            string tmppath = string.Copy(p);
            if (!tmppath.Contains("http:") && !tmppath.Contains("https:") && !tmppath.Contains("ftp:")) // local path
            {
                // The scheme is stripped for the file-system lookup and added back below once the
                // file is found.
                if(tmppath.StartsWith("file://"))
                {
                    tmppath = tmppath.Replace("file://", string.Empty);
                }
                path = FindLocalFilePath_SearchCaseInsensitive(tmppath);
                if (path != null)
                {
                    path = "file://" + path;
                }
            }
            else
            {
                path = tmppath;
            }
        }
        else if (!p.Contains("http:") && !p.Contains("https:") && !p.Contains("ftp:") && !p.Contains("file:")) // this is a local path
        {
            if (System.IO.File.Exists(p))
            {
                path = "file://" + p.Replace("\\", "/");
            }
            else
            {
                path = null;
            }
        }
        return path;
    }

    /// <summary>
    /// Blocks the calling thread in a busy loop until the request completes, then returns its text.
    /// A path error or a request error yields an empty string, not null.
    /// </summary>
    public string SyncGetText(string texpath)
    {
        string path = PreparePath(texpath);
        string result = string.Empty;

        if (path == null)
        {
            Debug.LogWarning("path error for:" + texpath);
        }
        else
        {
            WWW www = new WWW(path);
            while (!www.isDone) ;

            if (string.IsNullOrEmpty(www.error))
            {
                result = www.text;

            }
            www.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Coroutine variant that polls the request once per frame end. It stores the text, or null on
    /// any failure, in getTextCoResults under the original texpath, and logs how much real time
    /// each fetch took.
    /// </summary>
    public IEnumerator GetTextCo(string texpath)
    {
        // long load test
        float startTime = Time.realtimeSinceStartup;

        if (getTextCoResults == null)
        {
            getTextCoResults = new Dictionary<string, string>();
        }

        string path = PreparePath(texpath);
        if (path == null)
        {
            Debug.LogWarning("path error for:" + texpath);
            getTextCoResults[texpath] = null;
            yield break;
        }
        WWW www = new WWW(path);

        while (!www.isDone)
        {
            yield return new WaitForEndOfFrame();
        }

        string str = null;

        if (string.IsNullOrEmpty(www.error))
        {
            str = www.text;
        }
        else
        {
            Debug.Log("attempted url:"+texpath);
            Debug.LogError("GetTextCo failed with:" + www.error);
        }

        www.Dispose();

        float elapsedTime = Time.realtimeSinceStartup - startTime;
        Debug.Log("WWW Elapsed:" + elapsedTime.ToString() + " url:" + texpath);

        getTextCoResults[texpath] = str;
    }

    /// <summary>
    /// Overwrites tex in place with each pixel's grayscale value, keeps alpha, and returns the same
    /// object. The texture must be CPU-readable because its pixels are read back.
    /// </summary>
    public Texture2D Greyscale(Texture2D tex)
    {
        // convert to black and white
        Color[] pixels = tex.GetPixels();
        for (int y = 0; y < tex.height; y++)
        {
            // GetPixels returns rows of width pixels, one after another, so y * width + x
            // addresses pixel (x, y).
            int indexRowOffset = y * tex.width;
            for (int x = 0; x < tex.width; x++)
            {
                int index = indexRowOffset + x;
                Color c = pixels[index];
                float grey = c.grayscale;
                pixels[indexRowOffset + x] = new Color(grey, grey, grey, c.a);
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Creates a new texture twice as wide as the source. The left half copies the source, and the
    /// right half repeats it or, when mirrored, flips it horizontally so the seam matches. Example
    /// with source width 4: destination x=5 reads source x=1 when tiled, or 4-1-(5-4)=2 when
    /// mirrored, and x=4 mirrored reads 3, which doubles the edge column.
    /// </summary>
    public Texture2D BuildDoubleWidthTexture(Texture2D source, bool mirrored)
    {
        Texture2D tex = new Texture2D(source.width * 2, source.height, source.format, true);
        tex.wrapMode = TextureWrapMode.Repeat;
        Color32[] sourcePixels = source.GetPixels32();
        Color32[] destPixels = new Color32[tex.width * tex.height];
        for (int y = 0; y < tex.height; y++)
        {
            int destindexRowOffset = y * tex.width;
            int sourceindexRowOffset = y * source.width;
            for (int x = 0; x < tex.width; x++)
            {
                int sourcex = x;
                if (x > source.width - 1)
                {
                    if (!mirrored)
                    {
                        sourcex = x - source.width;
                    }
                    else
                    {
                        sourcex = source.width - 1 - (x - source.width);
                    }
                }
                destPixels[destindexRowOffset + x] = sourcePixels[sourceindexRowOffset + sourcex];
            }
        }
        tex.SetPixels32(destPixels);
        tex.Apply();
        // The wide copy is owned by the loader and destroyed at the next Cleanup.
        loadedObjects2.Add(tex);
        return tex;
    }

    /// <summary>
    /// Picks an image key for the current song: first its local database hash, then its picture
    /// URL, then a hash of its embedded image bytes. It asks ASDatabase for the art and falls back
    /// to defaultAlbumArt when there is no key or no result. Tokens in texpath then select
    /// double-width, mirrored and greyscale variants.
    /// </summary>
    public Texture2D GetAlbumArtTextureForCurrentSong(string texpath)
    {
        // load
        Song s = Music.Instance.GetCurrentSong();

        // default place
        string base64str = s.localDatabaseImageHash; // base64str is hash, NOT base64

        if (string.IsNullOrEmpty(base64str))
        { 
            // use ingame
            if (s.pictureUrl != null)
            {
                base64str = s.pictureUrl;
            }
            else if (s.imagebytes != null)
            {
                base64str = ASDatabase.GetImageHash(s.imagebytes);
            }
        }

        Texture2D tex = null;
        if (!string.IsNullOrEmpty(base64str))
        {
            tex = ASDatabase.instance.GetBigAlbumArt(base64str, s.Path, null); 
        }

        if (tex == null)
        {
            Debug.Log("using default album art");
            tex = defaultAlbumArt;
        }
        // The mirrored token is tested first because "<ALBUMART_DOUBLEWIDTH" is a prefix of it and
        // would match it too.
        if (texpath.Contains("<ALBUMART_DOUBLEWIDTHMIRRORED"))
        {
            tex = BuildDoubleWidthTexture(tex, true);
        }
        else if (texpath.Contains("<ALBUMART_DOUBLEWIDTH"))
        {
            tex = BuildDoubleWidthTexture(tex, false);
        }
        // When a path asks for both double width and GREY, the new wide copy is greyed. Otherwise
        // the texture returned by ASDatabase is greyed in place.
        if (texpath.Contains("GREY")||texpath.Contains("GRAY"))
        {
            // The shared default asset is cloned first so greying never changes it, and the clone
            // is owned by the loader.
            if (tex == defaultAlbumArt)
            {
                tex = Instantiate(defaultAlbumArt);
                loadedObjects2.Add(tex);
            }
            tex = Greyscale(tex);
        }
        return tex;
    }

    // Old API
    public void AsyncLoadTextureInto(string texpath, GameObject hotloadHolder, Material mat)
    {
        // Old three-argument entry point: it loads into the main texture with repeat wrap,
        // mipmaps, bilinear filtering, no delay, aniso 1 and no BroadcastParams.
        AsyncLoadTextureInto(texpath, hotloadHolder, mat, null, TextureWrapMode.Repeat, true, FilterMode.Bilinear, 0, 1, null);
    }

    // New API for supporting albumart, which comes from cloning the actual image file
    public void AsyncLoadTextureInto(string texpath, GameObject hotloadHolder, Material mat, string matTexName,
                                     TextureWrapMode wrapMode = TextureWrapMode.Repeat, bool useMipMaps = true, FilterMode filterMode = FilterMode.Bilinear, int delayFrames = 0, int aniso = 1, BroadcastParams bcp = null)
    {
        StartCoroutine(LoadTextureInto(texpath, hotloadHolder, mat, matTexName, wrapMode, useMipMaps, filterMode, delayFrames, aniso, bcp));
    }

    /// <summary>
    /// Reads a local file straight from disk and decodes it with LoadImage, which replaces the
    /// 16x16 placeholder size with the image's own size. A missing file is logged and broadcast as
    /// a mod or skin error, and null is returned.
    /// </summary>
    private Texture2D CreateTextureFromLocalFile(string path, bool makeNonReadable, TextureFormat? tf = null, bool mipmaps = true)
    {
        if(blockUseOfUnreadableTextures)
        {
            makeNonReadable = false;
        }

        if (path.ToLower().StartsWith("file://"))
        {
            path = path.Substring("file://".Length);
        }

        if(File.Exists(path))
        {
            var tex2d = new Texture2D(16, 16, tf ?? TextureFormat.DXT1, mipmaps);
            byte[] texdata = File.ReadAllBytes(path);
            bool makeUnreadableTexture = makeNonReadable;
            tex2d.LoadImage(texdata, makeUnreadableTexture);
            return tex2d;
        } else
        {
            string errorstr = "local texture file not found at path:" + path;
            Debug.LogError(errorstr);
            if (SceneManager.isLoadingFromModFolder)
            {
                Messenger<string>.Broadcast("LuaModError", errorstr, MessengerMode.DONT_REQUIRE_LISTENER);
            } else {
                Messenger<string>.Broadcast("LuaSkinError", errorstr, MessengerMode.DONT_REQUIRE_LISTENER);
            }
            return null;
        }
    }

    /// <summary>
    /// Resolves a texture for a material slot. A current cache entry comes first, then album-art
    /// tokens, then a local file or a WWW fetch, and the result gets its wrap, filter and aniso
    /// settings before it is assigned. Only a freshly loaded non-album texture is broadcast via
    /// bcp, cached and watched for hot loading.
    /// </summary>
    private IEnumerator LoadTextureInto(string texpath, GameObject hotloadHolder, Material mat, string matTexName, TextureWrapMode wrapMode, bool useMipMaps, FilterMode filterMode, int delayFrames = 0, int aniso = 1, BroadcastParams bcp = null)
    {
        // Captured before any yield, so errors raised after the fetch are reported under the mode
        // that was active when the load began.
        bool isMod = SceneManager.isLoadingFromModFolder;

        Texture2D tex = null;
        bool useUnreadableTexture = true;
        if(blockUseOfUnreadableTextures)
        {
            useUnreadableTexture = false;
        }

        // A hit requires IsCurrent, so entries for URLs are never reused and are fetched again
        // each time.
        if (cachedTextures.ContainsKey(texpath))
        {
            TexturePointer graveTex = cachedTextures[texpath];
            if (graveTex.IsCurrent())
            {
                tex = graveTex.tex;
            }
        }

        if (tex == null)
        {
            if (texpath.Contains("<ALBUMART"))
            {
                tex = GetAlbumArtTextureForCurrentSong(texpath);
            }
            else
            {
                // This is only a log line. Loading still goes ahead, because PreparePath may still
                // resolve the path, for example through the case-insensitive lookup on Linux.
                if (!texpath.Contains("http") && !File.Exists(texpath))
                {
                    Debug.Log("Texture Loading error for:" + texpath);
                }

                //wait a few frames before actually loading a file - gives us better chances atomically loading the texture
                //in a time where the FPS isn't interrupted by LoadImageIntoTexture method call.
                int delayCounter = 0;
                // Waits delayFrames frame ends before decoding; a value of 0 or less loads at
                // once.
                if (delayFrames > 0)
                {
                    while (delayCounter < delayFrames)
                    {
                        yield return new WaitForEndOfFrame();
                        delayCounter++;
                    }
                }

                string path = PreparePath(texpath);

                if (path == null)
                {
                    Debug.Log("path error for:" + texpath);
                }
                else if (allowLocalFileLoading && path.ToLower().StartsWith("file://"))
                {
                    tex = CreateTextureFromLocalFile(path, useUnreadableTexture, null, useMipMaps);
                }
                else
                {
                    //ACTUAL RETRIEVEAL of texture data from the internet
                    WWW www = new WWW(path);
                    yield return www;

                    if (string.IsNullOrEmpty(www.error))
                    {
                        // Normal-map slots load without mipmaps, though only the readable branch
                        // below reads this flag.
                        if(matTexName != null && matTexName == "_BumpMap")
                        {
                            useMipMaps = false;
                        }

                        Debug.Log("Used Heap before tex:" + (System.GC.GetTotalMemory(false) / 1000000.0f).ToString() + "MB"); 
                        if (useUnreadableTexture)
                        {
                            // A non-readable texture keeps no CPU copy, so it cannot later be read
                            // with GetPixels.
                            tex = www.textureNonReadable;
                            tex.anisoLevel = aniso;
                        }
                        else
                        {
                            // Loading into a DXT1 texture compresses the image, and the 16x16 size
                            // is replaced by the image's own size.
                            Texture2D t = new Texture2D(16, 16, TextureFormat.DXT1, useMipMaps);
                            t.anisoLevel = aniso;
                            tex = t;
                            www.LoadImageIntoTexture(tex);
                        }
                        Debug.Log("Used Heap after tex:" + (System.GC.GetTotalMemory(false) / 1000000.0f).ToString() + "MB");
                    }
                    else
                    {
                        string errstr = "Texture Loading error for:" + texpath + " " + www.error;
                        Debug.Log(errstr);
                        if (isMod)
                        {
                            Messenger<string>.Broadcast("LuaModError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
                        }
                        else
                        {
                            Messenger<string>.Broadcast("LuaSkinError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
                        }
                    }

                    www.Dispose();
                }

                if (tex != null)
                {
                    bool loaderManagesLifetime = true;
                    if (bcp != null)
                    {
                        loaderManagesLifetime = bcp.loaderShouldDeleteTextureSometime;
                        // With a key the broadcast carries the message, key, path and texture;
                        // without one it carries only the path and texture. An empty message sends
                        // nothing.
                        if (!string.IsNullOrEmpty(bcp.message))
                        {
                            if (!string.IsNullOrEmpty(bcp.key))
                            {
                                Messenger<string, string, Texture2D>.Broadcast(bcp.message, bcp.key, texpath, tex, MessengerMode.DONT_REQUIRE_LISTENER);
                            }
                            else
                            {
                                Messenger<string, Texture2D>.Broadcast(bcp.message, texpath, tex, MessengerMode.DONT_REQUIRE_LISTENER);
                            }
                        }
                    }

                    // loader cares about lifetime of cached texture. mainly used for texture2ds that will always be needed to be cached
                    // but have lifetimes that are managed client side.
                    if (loaderManagesLifetime)
                    {
                        // Replaces any stale entry stored under this path.
                        cachedTextures[texpath] = new TexturePointer(tex, texpath);
                    }

                    // HACK HOT LOADING
                    if (hotloadHolder != null)
                    {
                        // Adds a watcher component for this path and slot, and each load with a
                        // holder adds another component.
                        Loader_Hotload hot = hotloadHolder.AddComponent<Loader_Hotload>();
                        hot.WatchFileChanges(texpath, matTexName, null, mat, null);
                    }
                }
            }
        }

        if (tex != null && mat != null)
        {
            // These settings also reach cached textures, so the last caller sharing a path decides
            // wrap, filter and aniso for everyone using it.
            tex.wrapMode = wrapMode;
            tex.filterMode = filterMode;
            tex.anisoLevel = aniso;
            if (string.IsNullOrEmpty(matTexName))
            {
                mat.mainTexture = tex;
            }
            else
            {
                mat.SetTexture(matTexName, tex);
            }
        }
        else
        {
            if (mat == null)
            {
                Debug.LogWarning("mat is null");
            }
            Debug.Log("fail to load texture:" + texpath);
        }
    }




    // Old API
    public void AsyncLoadTextureThenBroadcastTo(string texpath, string broadcastName, TextureWrapMode wrapMode, bool useMipMaps)
    {
        // Always starts the coroutine; excluded paths and non-string arguments are handled only by
        // the object overload.
        StartCoroutine(LoadTextureThenBroadcastTo(texpath, broadcastName, wrapMode, useMipMaps));
    }

    /// <summary>
    /// Like LoadTextureInto but without a material, delay, hot loading or BroadcastParams. Every
    /// fresh non-album texture is cached, and the texture, cached or new, is broadcast under
    /// broadcastName with only its wrap mode set. An unresolvable path ends the coroutine with no
    /// log and no message.
    /// </summary>
    private IEnumerator LoadTextureThenBroadcastTo(string texpath, string broadcastName, TextureWrapMode wrapMode, bool useMipMaps)
    {
        bool isMod = SceneManager.isLoadingFromModFolder;

        Texture2D tex = null;
        bool useUnreadableTexture = true;
        if(blockUseOfUnreadableTextures)
        {
            useUnreadableTexture = false;
        }

        if (cachedTextures.ContainsKey(texpath))
        {
            TexturePointer graveTex = cachedTextures[texpath];
            if (graveTex.IsCurrent())
            {
                tex = graveTex.tex;
            }
        }

        if (tex == null)
        {
            if (texpath.Contains("<ALBUMART"))
            {
                tex = GetAlbumArtTextureForCurrentSong(texpath);
            }
            else
            {
                string path = PreparePath(texpath);
                if (!string.IsNullOrEmpty(path))
                {
                    if (allowLocalFileLoading && path.ToLower().StartsWith("file://"))
                    {
                        tex = CreateTextureFromLocalFile(path, useUnreadableTexture, null, useMipMaps);
                    }
                    else
                    {
                        WWW www = new WWW(path);
                        yield return www;

                        if (string.IsNullOrEmpty(www.error))
                        {
                            Debug.Log("Used Heap before tex2:" + (System.GC.GetTotalMemory(false) / 1000000.0f).ToString() +"MB"); 
                            Texture2D t = null;
                            if (useUnreadableTexture)
                            {
                                t = www.textureNonReadable;
                            }
                            else
                            {
                                t = www.texture;
                                t.Compress(true);
                            }
                            Debug.Log("Used Heap after tex2:" + (System.GC.GetTotalMemory(false) / 1000000.0f).ToString() +"MB");

                            if (t != null)
                            {
                                tex = t;
                            }
                        }
                        else
                        {
                            string errstr = "Texture Loading error for:" + texpath + " " + www.error;
                            Debug.Log(errstr);
                            if (isMod)
                            {
                                Messenger<string>.Broadcast("LuaModError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
                            }
                            else
                            {
                                Messenger<string>.Broadcast("LuaSkinError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
                            }
                        }

                        www.Dispose();
                    }

                    if (tex != null)
                    {
                        cachedTextures[texpath] = new TexturePointer(tex, texpath);
                    }
                }
            }
        }

        if (tex != null)
        {
            tex.wrapMode = wrapMode;
            Messenger<Texture>.Broadcast(broadcastName, tex, MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    // normal hot loading might be implemented with this
    public Texture2D SyncLoadTexture(string texpath, bool loaderManagesLifetime = true,
                                     TextureWrapMode wrapMode = TextureWrapMode.Repeat, bool useMipMaps = true,
                                     bool unReadableTexOK = true, TextureFormat? tf = null)
    {

        bool isMod = SceneManager.isLoadingFromModFolder;

        Texture2D tex = null;

        // unReadableTexOK only permits a non-readable texture; blockUseOfUnreadableTextures can
        // still force a readable one.
        bool useUnreadableTexture = unReadableTexOK;
        if (blockUseOfUnreadableTextures)
        {
            useUnreadableTexture = false;
        }

        if (cachedTextures.ContainsKey(texpath))
        {
            TexturePointer grave = cachedTextures[texpath];
            if (grave.IsCurrent())
            {
                tex = grave.tex;
            }
        }

        if (tex == null)
        {
            Debug.Log("SyncLoadingTex:" + texpath);
            if (texpath.Contains("<ALBUMART"))
            {
                tex = GetAlbumArtTextureForCurrentSong(texpath);
            }
            else
            {
                string path = PreparePath(texpath);
                if (!string.IsNullOrEmpty(path))
                {
                    if (allowLocalFileLoading && path.ToLower().StartsWith("file://"))
                    {
                        tex = CreateTextureFromLocalFile(path, useUnreadableTexture, tf, useMipMaps);
                    }
                    else
                    {
                        // Blocks in a busy loop until the request finishes, which stalls the frame
                        // for the whole length of a remote download.
                        WWW www = new WWW(path);
                        while (!www.isDone) ;

                        if (string.IsNullOrEmpty(www.error))
                        {
                            Debug.Log("Used Heap before tex3:" + (System.GC.GetTotalMemory(false)/1000000.0f).ToString() +"MB");
                            if (useUnreadableTexture)
                            {
                                tex = www.textureNonReadable;
                                tex.wrapMode = wrapMode;
                            } else
                            {
                                // Without an explicit format, a path ending in "png" in any case
                                // gets DXT5, which keeps alpha, and anything else gets DXT1.
                                // Example: "wall.PNG" loads as DXT5 and "wall.jpg" as DXT1.
                                tex = new Texture2D(16, 16, tf != null ? (TextureFormat)tf : (texpath.EndsWith("png", true, null) ? TextureFormat.DXT5 : TextureFormat.DXT1), useMipMaps);
                                www.LoadImageIntoTexture(tex);
                                tex.wrapMode = wrapMode;
                            }
                            Debug.Log("Used Heap after tex3:" + (System.GC.GetTotalMemory(false)/1000000.0f).ToString() +"MB");
                        }
                        else
                        {
                            // Failures here are only logged, not broadcast, and the method returns
                            // null.
                            Debug.Log("loader failed loading texture:" + path);
                            Debug.Log("www.error:" + www.error);
                        }
                        www.Dispose();
                    }

                    // Textures whose lifetime the caller owns stay out of the cache, so Cleanup
                    // never destroys them.
                    if (tex != null && loaderManagesLifetime)
                    {
                        cachedTextures[texpath] = new TexturePointer(tex, texpath);
                    }
                }
            }
        }

        return tex;
    }

    //this is being used by the editor only
    public void AddHotLoadClient_AlongsideMeshFilter(MeshFilter mf, Rail_MeshRepeater mr)
    {
        // Registers mr on every cached mesh whose client list already holds mf, matched by
        // instance ID, so a hot reload of that mesh also rebuilds the rail mesh. If mf is listed
        // twice, mr is added twice.
        foreach (KeyValuePair<string, MeshPointer> kvp in cachedMeshes)
        {
            MeshPointer mp = kvp.Value;
            if (mp.clients != null)
            {
                for (int i = 0; i < mp.clients.Count; ++i)
                {
                    if (mp.clients[i].GetInstanceID() == mf.GetInstanceID())
                    {
                        mp.AddClient(mr);
                    }
                }
            }
        }
    }

    // hot texture loading
    public MeshPointer SyncLoadMesh(string meshpath, bool useSuppliedNormals = false, bool useSubmeshesWhenCombining = false, bool computeTangents = false, bool storeMesh = true)
    {
        // Blocking OBJ load. It returns a cached entry whose file is unchanged and whose mesh
        // still exists. Otherwise it downloads the text, converts it with the shared ObjReader and
        // wraps the first result's mesh in a new MeshPointer. A bad path, a failed request or a
        // failed conversion returns null and broadcasts an error.
        if (cachedMeshes.ContainsKey(meshpath))
        {
            MeshPointer hotmesh = cachedMeshes[meshpath];
            if (hotmesh.IsCurrent() && hotmesh.mesh != null)
            {
                return hotmesh;
            }
        }

        bool isMod = SceneManager.isLoadingFromModFolder;

        string preparedPath = PreparePath(meshpath);
        if (preparedPath == null)
        {
            string patherr = "Mesh Loading error for:" + meshpath;
            Debug.Log(patherr);
            BroadcastError(isMod, patherr);
            return null;
        }
        WWW www = new WWW(preparedPath);
        while (!www.isDone) ;

        if (string.IsNullOrEmpty(www.error) && www.text != null)
        {
            ObjReader reader = ObjReader.instance;

            // ObjReader.instance is shared, so all four options are set before every conversion to
            // keep settings from a previous load from carrying over.
            reader.combineMultipleGroups = true;
            reader.useSubmeshesWhenCombining = useSubmeshesWhenCombining;
            reader.useSuppliedNormals = useSuppliedNormals;
            reader.computeTangents = computeTangents;
            GameObject[] result = reader.ConvertString(www.text);
            if (result != null)
            {
                // Only the first converted object's mesh is used; the generated objects are then
                // deactivated but left in the scene.
                Mesh mesh = result [0].GetComponent<MeshFilter> ().sharedMesh;

                for (int i = 0; i < result.Length; ++i) {
                    result [i].SetActive (false);
                }
                MeshPointer mp = new MeshPointer(mesh, meshpath);
                mp.useSubmeshesWhenCombining = useSubmeshesWhenCombining;
                mp.computeTangents = computeTangents;
                mp.useSuppliedNormals = useSuppliedNormals;

                // When storeMesh is false, the mesh is owned through loadedObjects2 instead, which
                // is how Update's reload avoids replacing the cache entry.
                if(storeMesh)
                {
                    cachedMeshes[meshpath] = mp;
                }
                else {
                    loadedObjects2.Add (mesh);
                }
                www.Dispose();
                return mp;

            }
            else
            {
                // Reports only the file name. For "skins/a/track.obj" LastIndexOf returns 7 and
                // the name is "track.obj"; with no slash it returns -1 and the whole path is kept.
                int mesh_name_start = meshpath.LastIndexOf ('/');
                string mesh_name = meshpath.Substring (mesh_name_start + 1);
                string err = "failed:" + mesh_name + ". check output_log.txt for details";
                Debug.Log (err);
                Messenger<string>.Broadcast ("LuaSkinError", err);
            }
        }
        else
        {
            string errstr = "Mesh Loading error for:" + meshpath;
            Debug.Log(errstr);
            if (isMod)
            {
                Messenger<string>.Broadcast("LuaModError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
            }
            else
            {
                Messenger<string>.Broadcast("LuaSkinError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
            }
        }

        www.Dispose();

        return null;
    }

    /// <summary>
    /// Loads with supplied normals, no tangents and no submeshes, and sends no completion message.
    /// </summary>
    public void AsyncLoadMeshInto(string meshpath, MeshFilter mf, GameObject hotloadHolder)
    {
        StartCoroutine(LoadMeshInto(meshpath, mf, hotloadHolder));
    }

    public void AsyncLoadMeshInto(string meshpath, MeshFilter mf, GameObject hotloadHolder, string completionMessage, bool recalculateNormals = false, bool computeTangents = false, bool submeshesWhenCombining = false)
    {
        StartCoroutine(LoadMeshInto(meshpath, mf, hotloadHolder, completionMessage, recalculateNormals, computeTangents, submeshesWhenCombining));
    }

    /// <summary>
    /// Sends the message, requiring a listener, and reports whether it got through.
    /// LuaInternalException is rethrown so Lua runtime failures are not retried. Any other
    /// exception is logged and returns false so callers try again later.
    /// </summary>
    private bool TryBroadcast(string completionMessage, GameObject go)
    {
        bool success = true;
        try
        {
            Messenger<GameObject>.Broadcast(completionMessage, go, MessengerMode.REQUIRE_LISTENER);
        }
        catch (LuaAPI.LuaInternalException)
        {
            throw;
        }
        catch (System.Exception e)
        {
            success = false;
            Debug.Log("Failed broacasting mesh:" + completionMessage + " :::with error:" + e.ToString());
        }
        return success;
    }

    /// <summary>
    /// Puts an OBJ mesh into mf. A current cache entry is assigned at once. Otherwise the file is
    /// fetched, converted and cached, and mf is registered as a hot-reload client. When
    /// completionMessage is set, it is sent with mf's GameObject and retried until it is delivered.
    /// </summary>
    private IEnumerator LoadMeshInto(string meshpath, MeshFilter mf, GameObject hotloadHolder, string completionMessage = null, bool recalculateNormals = false, bool computeTangents = false, bool submeshesWhenCombining = false)
    {
        bool isMod = SceneManager.isLoadingFromModFolder;

        bool usedCache = false;
        if (cachedMeshes.ContainsKey(meshpath))
        {
            MeshPointer hotmesh = cachedMeshes[meshpath];
            if (hotmesh.IsCurrent() && hotmesh.mesh != null)
            {
                Mesh cachedMesh = hotmesh.mesh;
                usedCache = true;
                mf.sharedMesh = cachedMesh;
                // Registering the filter means Update will switch its mesh when the file changes.
                hotmesh.AddClient(mf);

                if(completionMessage != null)
                {
                    int tries = 0; 
                    bool sent = false;
                    // Makes at most 2000 attempts, each followed by three frame ends, for up to
                    // 6000 frames. Even a success on the first try waits those three frames before
                    // the coroutine ends.
                    while(!sent && tries < 2000)
                    {
                        sent = TryBroadcast(completionMessage, mf.gameObject);
                        tries++;
                        yield return new WaitForEndOfFrame();
                        yield return new WaitForEndOfFrame();
                        yield return new WaitForEndOfFrame();
                    }
                }
            }
        }

        if (usedCache)
        {
            yield break;
        }

        if (!meshpath.Contains("http") && !File.Exists(meshpath))
        {
            Debug.Log("possible problem loading mesh " + meshpath);
        }

        // The fetch counts as pending until the end of the coroutine, where the counter is
        // decremented without going below zero.
        numPendingMeshLoads+=1;
        WWW www = new WWW(PreparePath(meshpath));
        yield return www;

        if (string.IsNullOrEmpty(www.error) && mf != null && www.text != null)
        {
            ObjReader reader = ObjReader.instance;

            reader.combineMultipleGroups = true;
            reader.useSubmeshesWhenCombining = submeshesWhenCombining;
            // recalculateNormals is stored inverted as useSuppliedNormals, so Update's re-import
            // keeps the same choice.
            reader.useSuppliedNormals = !recalculateNormals;
            reader.computeTangents = computeTangents;
            GameObject[] result = null;
            try
            {
                // Conversion exceptions are caught so the coroutine carries on to dispose the
                // request and decrement the pending count. The null result is then reported as a
                // skin error.
                result = reader.ConvertString(www.text);
            }
            catch(System.Exception e)
            {
                Debug.Log("failed to load mesh:"+ meshpath + ", exception:" + e.ToString());
                //note: DONT BROADCAST TO THE MOD! exceptions are many times problems I made
            }

            if(result == null)
            {
                int mesh_name_start = meshpath.LastIndexOf('/');
                string mesh_name = meshpath.Substring(mesh_name_start + 1);
                string err = "failed:" + mesh_name + ". check output_log.txt for details";
                Debug.Log(err);
                Messenger<string>.Broadcast("LuaSkinError", err);
            }

            if (result != null)
            {

                Mesh mesh = result [0].GetComponent<MeshFilter> ().sharedMesh;
                if (mf != null) {

                    mf.sharedMesh = mesh;
                    MeshPointer mp = new MeshPointer (mesh, meshpath);
                    mp.useSuppliedNormals = !recalculateNormals;
                    mp.useSubmeshesWhenCombining = submeshesWhenCombining;
                    mp.computeTangents = computeTangents;

                    mp.AddClient (mf);
                    // Replaces any earlier entry for this path, together with its client lists.
                    cachedMeshes [meshpath] = mp;

                    if (completionMessage != null) {
                        int tries = 0;
                        bool sent = false;
                        while (!sent && tries < 2000) {
                            sent = TryBroadcast (completionMessage, mf.gameObject);
                            tries++;
                            yield return new WaitForEndOfFrame ();
                            yield return new WaitForEndOfFrame ();
                            yield return new WaitForEndOfFrame ();
                        }
                    }
                } else {
                    loadedObjects2.Add (mesh);
                    Debug.Log ("failed to load mesh:" + meshpath + ", no meshfilter found");
                }
            
                // The generated objects are hidden after use, while the mesh itself lives on in
                // the cache.
                for (int i = 0; i < result.Length; ++i) 
                {
                    result [i].SetActive (false);
                }
            }
        }
        else
        {
            if (mf == null)
            {
                Debug.LogWarning("mf is null");
            }
            Debug.Log("fail to load mesh:" + meshpath);
            string errstr = "Mesh Loading error for:" + meshpath;
            Debug.Log(errstr);
            if (isMod)
            {
                Messenger<string>.Broadcast("LuaModError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
            }
            else
            {
                Messenger<string>.Broadcast("LuaSkinError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
            }
        }
        
        numPendingMeshLoads = Mathf.Max(0, numPendingMeshLoads - 1);
        www.Dispose();
    }

    /// <summary>
    /// The clip arrives later through the LoadedSound message, paired with storageName, not through
    /// a return value.
    /// </summary>
    public void AsyncLoadSoundInto(string path, GameObject hotloadHolder, string storageName)
    {
        StartCoroutine(LoadSoundInto(path, hotloadHolder, storageName));
    }

    // hot sound loading
    private int numPendingSoundLoads = 0;
    /// <summary>
    /// Fetches an audio file and on success broadcasts the clip with soundName. The clip is owned
    /// through loadedObjects2 and destroyed at the next Cleanup. An unresolvable path or a failed
    /// request is reported on the mod or skin error channel.
    /// </summary>
    private IEnumerator LoadSoundInto(string meshpath, GameObject hotloadHolder, string soundName)
    {
        bool isMod = SceneManager.isLoadingFromModFolder;

        string preparedPath = PreparePath(meshpath);
        if (preparedPath == null)
        {
            Debug.LogError("Failed loading sound " + meshpath);

            string errstr = "Sound Loading error for:" + meshpath;
            Debug.Log(errstr);
            if (isMod)
            {
                Messenger<string>.Broadcast("LuaModError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
            }
            else
            {
                Messenger<string>.Broadcast("LuaSkinError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
            }
            yield break;
        }

        numPendingSoundLoads+=1;
        WWW www = new WWW(preparedPath);
        yield return www;

        if (string.IsNullOrEmpty(www.error))
        {
            // The arguments ask for a non-3D clip that is fully loaded rather than streamed.
            AudioClip clip = www.GetAudioClip(false, false);
            if (clip != null)
            {
                loadedObjects2.Add(clip);

                Messenger<AudioClip, string>.Broadcast("LoadedSound", clip, soundName);
            }
            numPendingSoundLoads = Mathf.Max(0, numPendingSoundLoads - 1);
        }
        else
        {
            string errstr = "Sound Loading error for:" + meshpath;
            Debug.LogError(errstr);
            if (isMod)
            {
                Messenger<string>.Broadcast("LuaModError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
            }
            else
            {
                Messenger<string>.Broadcast("LuaSkinError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
            }
        }

        www.Dispose();
    }

    /// <summary>
    /// Bundles opened by SyncLoadAssetBundle. Cleanup unloads all of them and resets the list to
    /// null.
    /// </summary>
    List<AssetBundle> loadedAssetBundles = null;
    /// <summary>
    /// Opens a bundle file, records it for Cleanup, and returns an instance of its main asset, or
    /// null with a LuaSkinError broadcast. Doubled slashes are collapsed first, so
    /// "skins//b.bundle" opens "skins/b.bundle". The bundle stays recorded even when instantiation
    /// fails.
    /// </summary>
    public GameObject SyncLoadAssetBundle(string meshpath)
    {
        meshpath = meshpath.Replace("//", "/");
        AssetBundle clip = AssetBundle.LoadFromFile(meshpath);
        if (clip == null)
        {
            string bundleerr = "AssetBundle Loading error for:" + meshpath;
            Debug.Log(bundleerr);
            Messenger<string>.Broadcast("LuaSkinError", bundleerr, MessengerMode.DONT_REQUIRE_LISTENER);
            return null;
        }
        if (loadedAssetBundles == null)
        {
            loadedAssetBundles = new List<AssetBundle>();
        }
        loadedAssetBundles.Add(clip);
        // A main asset that is not a GameObject also yields null through the as cast.
        GameObject go = Instantiate(clip.mainAsset) as GameObject;

        if (go == null)
        {
            string errstr = "AssetBundle Loading error for:" + meshpath;
            Debug.Log(errstr);
            Messenger<string>.Broadcast("LuaSkinError", errstr, MessengerMode.DONT_REQUIRE_LISTENER);
        }

        return go;
    }
}
