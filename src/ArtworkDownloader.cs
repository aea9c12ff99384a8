/*
 * Throttles album-art downloads: callers enqueue requests through a static method into a shared
 * static queue, and each frame Update starts at most one download coroutine while fewer than 25
 * are running. Each coroutine checks ASDatabase's art cache keyed by the URL, otherwise downloads
 * with WWW, caches the texture and assigns it to the given material. A success can be broadcast as
 * the background screenshot, and a failure retried once with an alternate URL.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ArtworkDownloader : MonoBehaviour {
    public static ArtworkDownloader instance;
    /// <summary>
    /// Counts coroutines started by Update and not yet finished; incremented at the coroutine's
    /// start and decremented at its very end, rejected URLs included.
    /// </summary>
    int downloadersRunning = 0;
    int maxSimultaneousDownloads = 25;

    private struct AlbumArtDownloadParams
    {
        public string _url;
        public Material _mat;
        public MonoBehaviour _anyMB;
        public string _altUrl;
        public bool _setAsGlobalUITexture;

        public AlbumArtDownloadParams(string url, Material mat, MonoBehaviour anyMB, string altURl, bool setAsGlobalUITexture)
        {
            _url = url;
            _mat = mat;
            _anyMB = anyMB;
            _altUrl = altURl;
            _setAsGlobalUITexture = setAsGlobalUITexture;
        }
    }

    static Queue<AlbumArtDownloadParams> downloadQueue;

    void Awake()
    {
        // Kept across scene loads so queued downloads keep being processed.
        DontDestroyOnLoad(this);
    }

    void Update()
    {
        // Starting one per frame spreads the work; with 100 queued and none running, reaching 25
        // in flight takes 25 frames.
        if (downloadersRunning < maxSimultaneousDownloads && downloadQueue != null && downloadQueue.Count > 0)
        {
            AlbumArtDownloadParams p1 = downloadQueue.Dequeue();
            StartCoroutine(SetMaterialTextureFromURLCO(p1._url, p1._mat, p1._anyMB, p1._altUrl, p1._setAsGlobalUITexture));
        }
    }

    public static void SetMaterialTextureFromURL_Async(string url, Material mat, MonoBehaviour anyMB, string altUrl = null, bool setAsGlobalUITexture = false)
    {
        // Lazy creation lets requests be queued before any instance exists; they wait until a
        // component's Update drains them.
        if (downloadQueue == null)
            downloadQueue = new Queue<AlbumArtDownloadParams>();

        downloadQueue.Enqueue(new AlbumArtDownloadParams(url, mat, anyMB, altUrl, setAsGlobalUITexture));
    }

    int numSMTFURLCOsRunning = 0;

    IEnumerator SetMaterialTextureFromURLCO(string url, Material mat, MonoBehaviour anyMB, string altUrl, bool setAsGlobalUITexture)
    {
        downloadersRunning++;
        bool validURL = true;
        if(string.IsNullOrEmpty(url))
        {
            validURL = false;
        }
        else if(!url.StartsWith("http", true, null))
        {
            validURL = false;
        }

        if (validURL)
        {
            numSMTFURLCOsRunning++;

            bool succeeded = false;


            string imageHash = url;
            Texture2D tex = ASDatabase.instance.GetCachedArt(imageHash, true);
            if (tex != null)
            {
                if (mat != null) mat.mainTexture = tex;
                succeeded = true;
            }
            else
            {
                WWW www = new WWW(url);

                while (!www.isDone) { yield return new WaitForEndOfFrame(); }

                // The cache is checked again after the wait because another coroutine may have
                // cached art for the same URL meanwhile.
                tex = ASDatabase.instance.GetCachedArt(imageHash, true);
                if (tex != null)
                {
                    if (mat != null) mat.mainTexture = tex;
                    succeeded = true;
                }
                else
                {
                    if (string.IsNullOrEmpty (www.error))
                    {
                        if(tex == null)
                        {
                            bool failed = false;
                            try
                            {
                                // Reading the texture can throw; then the art is neither cached
                                // nor assigned, so the alternate URL path below may still run.
                                tex = www.texture;
                            }
                            catch(System.Exception e)
                            {
                                Debug.LogWarning (e.Message.ToString ());
                                failed = true;
                            }

                            if (!failed)
                            {
                                ASDatabase.instance.CacheArt(imageHash, tex, true);
                                if (mat != null)
                                {
                                    mat.mainTexture = tex;
                                }
                                succeeded = true;
                            }
                        }
                    }
                    else
                    {
                        Debug.Log("error on album art download:" + www.error);
                    }
                }
                www.Dispose();
            }

            if (succeeded && tex != null && setAsGlobalUITexture)
            {
                Messenger<Texture2D>.Broadcast("SetBackgroundScreenshot", tex, MessengerMode.DONT_REQUIRE_LISTENER);
            }

            numSMTFURLCOsRunning--;

            if (!succeeded && !string.IsNullOrEmpty(altUrl) && anyMB != null && downloadQueue != null)
                downloadQueue.Enqueue(new AlbumArtDownloadParams(altUrl, mat, null, null, setAsGlobalUITexture));

        }

        downloadersRunning--;
    }
}
