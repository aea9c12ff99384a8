/*
 * Derives a small colour palette from a texture and caches it by texture instance ID and palette
 * size limits. GetPalette_Async copies pixels on the calling thread, hands them to a
 * BackgroundWorker running the private GetPalette, and returns null until a later call finds the
 * archived result. The public GetPalette does the same work synchronously. The private GetPalette
 * downsamples to 32x32, collects unique colours, drops greys, then merges the closest pair until
 * the count and spacing limits hold. The archive is guarded by a lock, and the number of workers
 * is capped at the processor count.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.ComponentModel;

/*
Herein lies the color palette generation and archiving implementation.

It's annoying because the method this uses requires
copying and iteration over full art bitmaps, which GC allocates a lot of.

Also this can be done on a background thread because it's too slow
to do on the main thread.

Locks need to be used when reading or writing the archive in memory.
*/
public static class ColorThief
{
    /// <summary>
    /// Carries a worker's input (pixels, size, limits, processor count) and also serves as the
    /// archived entry, where paletteColors, limits, size and ID are set.
    /// </summary>
    public struct Palette
    {
        public Color32[] paletteColors;
        public Color[] sourceColors;
        public int texWidth;
        public int texHeight;
        public int minPaletteSize;
        public int maxPaletteSize;
        public int texture2DInstanceID;
        public int processorCount;
    }

    /// <summary>
    /// Incremented once for each new palette added to the archive; volatile so other threads see
    /// the latest count.
    /// </summary>
    public static volatile uint numPalettesArchived = 0;
    private static object songColorsArchive_LockObject = new object();
    private static Dictionary<string, Palette> songColorsArchive = new Dictionary<string, Palette>();

    private static object numActiveWorkers_LockObject = new object();
    private static int numActiveWorkers = 0;

    /// <summary>
    /// Keys whose background job has started and whose result no call has yet returned; a key stays
    /// here until then, which prevents a second worker for it.
    /// </summary>
    private static List<string> songIdentifiersInProgress = new List<string>();

    /// <summary>
    /// Written by every run of the private GetPalette, worker threads included, so it reflects
    /// whichever run finished last.
    /// </summary>
    public static bool lastGetPaletteHadToSettleForGreys = false;


    /// <summary>
    /// Joins the three numbers as decimal strings separated by '_'; ID -1234 with min 3 and max 6
    /// gives "-1234_3_6".
    /// </summary>
    private static string GetKeyFromTexIDMinMaxSize(int texture2DInstanceID, int minPaletteSize, int maxPaletteSize)
    {
        return texture2DInstanceID.ToString() + "_" + minPaletteSize.ToString() + "_" + maxPaletteSize.ToString();
    }

    /// <summary>
    /// Worker body: computes and archives the palette, then gives back the token taken in
    /// GetPalette_Async. The returned array is discarded; callers pick it up from the archive.
    /// </summary>
    private static void FetchArtPalette(object sender, DoWorkEventArgs e)
    {
        if (e.Argument is Palette)
        {
            Palette p = (Palette)e.Argument;

            string key = GetKeyFromTexIDMinMaxSize(p.texture2DInstanceID, p.minPaletteSize, p.maxPaletteSize);
            try
            {
                GetPalette(p.sourceColors, p.texWidth, p.texHeight, p.minPaletteSize, p.maxPaletteSize, p.texture2DInstanceID, p.processorCount, key);
            }
            finally
            {
                lock (numActiveWorkers_LockObject)
                {
                    numActiveWorkers--;
                }
            }
        }
    }

    public static Color32[] GetPalette_IfCached(Texture2D tex, int minPaletteSize, int maxPaletteSize)
    {
        return GetPalette_IfCached(tex.GetInstanceID(), minPaletteSize, maxPaletteSize);
    }

    /// <summary>
    /// Only reads the archive and never starts work; returns a fresh copy, so callers may modify
    /// it, or null if nothing is archived yet.
    /// </summary>
    public static Color32[] GetPalette_IfCached(int texture2DInstanceID, int minPaletteSize, int maxPaletteSize)
    {
        Color32[] paletteArray = null;
        string key = GetKeyFromTexIDMinMaxSize(texture2DInstanceID, minPaletteSize, maxPaletteSize);
        lock (songColorsArchive_LockObject)
        {
            if (songColorsArchive.ContainsKey(key))
            {
                var p = songColorsArchive[key];
                Color32[] archivedArray = p.paletteColors;

                // Do not use the pallet from archive array!
                //  We need to copy the array into a fresh array
                paletteArray = new Color32[archivedArray.Length];
                for (int i = 0; i < paletteArray.Length; i++)
                {
                    paletteArray[i] = archivedArray[i];
                }
            }
        }

        // Clear Flag if we returned a cached art palette
        if (paletteArray != null && songIdentifiersInProgress.Contains(key))
            songIdentifiersInProgress.Remove(key);

        return paletteArray;
    }

    /// <summary>
    /// Returns a copy of the archived palette if there is one; otherwise it may start a background
    /// job and returns null, so callers must ask again on later frames. Textures larger than 2048
    /// in either dimension are never processed here, and no job starts while every worker token is
    /// taken.
    /// </summary>
    public static Color32[] GetPalette_Async(Texture2D tex, int minPaletteSize, int maxPaletteSize)
    {
        Color32[] paletteArray = null;
        string key = GetKeyFromTexIDMinMaxSize(tex.GetInstanceID(), minPaletteSize, maxPaletteSize);
        lock (songColorsArchive_LockObject)
        {
            if (songColorsArchive.ContainsKey(key))
            {
                var p = songColorsArchive[key];
                Color32[] archivedArray = p.paletteColors;

                // Do not use the pallet from archive array!
                //  We need to copy the array into a fresh array
                paletteArray = new Color32[archivedArray.Length];
                for (int i = 0; i < paletteArray.Length; i++)
                {
                    paletteArray[i] = archivedArray[i];
                }
            }
        }

        // Clear Flag if we returned a cached art palette
        if (paletteArray != null)
        {
            if (songIdentifiersInProgress.Contains(key))
                songIdentifiersInProgress.Remove(key);

            return paletteArray;
        }

        // If we didn't return, the song doesn't yet have it's art palette archived
        // Start a background worker (if it isn't already going) to grab palette
        if (!songIdentifiersInProgress.Contains(key))
        {
            // Aquire worker token if possible
            bool startedBackgroundWorker = false;
            lock (numActiveWorkers_LockObject)
            {
                // With 4 processors, a fifth concurrent request gets no token and simply returns
                // null.
                if (numActiveWorkers < SystemInfo.processorCount)
                {
                    numActiveWorkers++;
                    startedBackgroundWorker = true;
                }
            }

            if (startedBackgroundWorker && tex.width <= 2048 && tex.height <= 2048)
            {
                // Copy texture data to argument struct
                Palette p = new Palette();

                bool haveTex2dData = true;
                try
                {
                    Debug.Log("getting colors for tex width:" + tex.width + " height:" + tex.height);

                    // This is a big allocation, but nothing I can do
                    // We did all the checks to make sure it's small size
                    Color[] pixels = new Color[tex.width * tex.height];
                    for (int i = 0; i < tex.width; i++)
                    {
                        for (int j = 0; j < tex.height; j++)
                        {
                            // Row-major with row 0 at the texture's bottom: pixel (i, j) lands at
                            // j * width + i.
                            pixels[j * tex.width + i] = tex.GetPixel(i, j);
                        }
                    }
                    p.sourceColors = pixels;
                    p.texWidth = tex.width;
                    p.texHeight = tex.height;
                    p.minPaletteSize = minPaletteSize;
                    p.maxPaletteSize = maxPaletteSize;
                    p.texture2DInstanceID = tex.GetInstanceID();
                    p.processorCount = SystemInfo.processorCount;
                }
                catch
                {
                    haveTex2dData = false;
                    Debug.LogError("error getting colors for album art");
                }

                // If we managed to make the copy
                if (haveTex2dData)
                {
                    // Marked before the worker starts, so a call on the next frame does not start
                    // another.
                    songIdentifiersInProgress.Add(key);

                    // prepare background worker to grab palette and call archive in GetPalette call
                    BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = false };
                    bw.DoWork += FetchArtPalette;
                    bw.RunWorkerAsync(p);
                }
                else
                {
                    // The token taken above is given back because no worker will run.
                    lock (numActiveWorkers_LockObject)
                    {
                        numActiveWorkers--;
                    }
                }
            }
            else if (startedBackgroundWorker)
            {
                lock (numActiveWorkers_LockObject)
                {
                    numActiveWorkers--;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Synchronous variant: copies pixels and computes the palette on the calling thread, or
    /// returns a copy when the key is already archived.
    /// </summary>
    public static Color32[] GetPalette(Texture2D tex, int minPaletteSize, int maxPaletteSize)
    {
        string key = GetKeyFromTexIDMinMaxSize(tex.GetInstanceID(), minPaletteSize, maxPaletteSize);


        Debug.Log("getting colors for tex width:" + tex.width + " height:" + tex.height);

        // Copy in pixels from Unity Texture2D (may be slow)
        Color[] pixels = new Color[tex.width * tex.height];
        for (int i = 0; i < tex.width; i++)
        {
            for (int j = 0; j < tex.height; j++)
            {
                pixels[j * tex.width + i] = tex.GetPixel(i, j);
            }
        }

        return GetPalette(pixels, tex.width, tex.height, minPaletteSize, maxPaletteSize, tex.GetInstanceID(), SystemInfo.processorCount, key);
    }

    
    // Version of the function GetPalette that manually calls with texture data
    //  This can be performed on a different thread than Unity UI
    private static Color32[] GetPalette(Color[] texPixels, int texwidth, int texheight, int minPaletteSize, int maxPaletteSize, int texInstanceID, int processorCount, string key)
    {

        // A maximum below the minimum is raised to equal it.
        if (maxPaletteSize < minPaletteSize)
            maxPaletteSize = minPaletteSize;

        // If we already have the archived, just return it
        Color32[] uniqueColors = null;
        lock (songColorsArchive_LockObject)
        {
            if (songColorsArchive.ContainsKey(key))
            {
                var p = songColorsArchive[key];
                Color32[] archivedArray = p.paletteColors;

                // Do not use the pallet from archive array!
                //  We need to copy the array into a fresh array
                uniqueColors = new Color32[archivedArray.Length];
                for (int i = 0; i < uniqueColors.Length; i++)
                {
                    uniqueColors[i] = archivedArray[i];
                }
            }
        }

        // If we have a result, we well done.
        if (uniqueColors != null)
        {
            return uniqueColors;
        }

        // Bilinear scale to be MUCH faster to iterate through the pixels
        // Because ColorThief seems to be O(n^2), this will allow scaling above 32x32
        //  to make a big performance increase

        Color[] textureData = null;
        int scaleTo = 32;
        // Only when both sides exceed 32: 600x600 becomes 1024 pixels, but 1000x20 is used at full
        // size, 20,000 pixels.
        if (texheight > scaleTo && texwidth > scaleTo)
        {
            textureData = new Color[scaleTo * scaleTo]; //new texture data scaled down
            TextureScale.Bilinear(texPixels, ref textureData, texwidth, texheight, scaleTo, scaleTo, processorCount);
        }
        else
        {
            textureData = texPixels;
        }


        // Unique colors
        List<Color32> uniqueColorsList = new List<Color32>();
        // Each pixel is converted to byte channels before comparison, so float colours that round
        // alike count as one; the Contains check makes this quadratic in pixel count.
        for (int i = 0; i < textureData.Length; i++)
        {
            Color32 c = textureData[i];

            if (uniqueColorsList.Contains(c) == false)
            {
                uniqueColorsList.Add(c);
            }
        }

        // Unique, non-black and non-white colors
        List<Color32> uniqueNonBWColorsList = new List<Color32>();
        for (int a = 0; a < uniqueColorsList.Count; a++)
        {
            Color32 c = uniqueColorsList[a];

            // get average RGB
            byte colorAvg = (byte)((c.r + c.g + c.b) / 3);

            //  keep colors with a channel far enough from the average (not grey)
            const int scalar = 30;
            if (Math.Max(
                Math.Max(Math.Abs(c.r - colorAvg), Math.Abs(c.g - colorAvg)), 
                Math.Abs(c.b - colorAvg)
                ) > scalar)
            {
                uniqueNonBWColorsList.Add(c);
            }
        }

        List<Color32> thisImagesPallete = uniqueNonBWColorsList;

        // If too few colors are left after dropping greys
        //   Then: "Houston, we have an album art with no colors!"
        //  Then: "OK, colors may come from greyscale, just ditch our greyscale filtering"
        lastGetPaletteHadToSettleForGreys = false;
        // Falls back to all unique colours, greys included, when fewer than minPaletteSize remain.
        if (thisImagesPallete.Count < minPaletteSize)
        {
            lastGetPaletteHadToSettleForGreys = true;
            thisImagesPallete = uniqueColorsList;
        }

        const int maxColorValueDistance_SumRGB = 50;
        // Continue to shrink the size of the thisImagesPallete
        //  until we are both
        //  below our maximum number of colors (trying to make simple as possible)
        //                 and
        // both below our maximum color similarity (trying to make different as possible)
        while (thisImagesPallete.Count > minPaletteSize && thisImagesPallete.Count > 1)
        {
            int leastDifferentI = -1;
            int leastDifferentJ = -1;
            int leastDifferenceValue = -1;
            for (int i = 0; i < thisImagesPallete.Count; i++)
            {
                Color32 current1 = thisImagesPallete[i];
                for (int j = i + 1; j < thisImagesPallete.Count; j++)
                {
                    Color32 other1 = thisImagesPallete[j];
                    int differenceValue = Math.Abs(current1.r - other1.r) + 
                                            Math.Abs(current1.g - other1.g) + 
                                            Math.Abs(current1.b - other1.b);
                    // Strict less-than keeps the first pair found when distances tie.
                    if ((leastDifferenceValue < 0) || (differenceValue < leastDifferenceValue))
                    {
                        leastDifferentI = i;
                        leastDifferentJ = j;
                        leastDifferenceValue = differenceValue;
                    }
                }
            }

            // Once at our maximum palette size
            // and these are similar enough, stop optimizing
            if (thisImagesPallete.Count <= maxPaletteSize
                && leastDifferenceValue > maxColorValueDistance_SumRGB)
            {
                break;
            }
            // Otherwise combine these two similar colors and keep optimizing
            Color32 combinedColor = Color32.Lerp(thisImagesPallete[leastDifferentI], thisImagesPallete[leastDifferentJ], 0.5f);
            // J is always greater than I, so removing J first leaves I's index valid.
            thisImagesPallete.RemoveAt(leastDifferentJ);
            thisImagesPallete.RemoveAt(leastDifferentI);
            // Merged colours go to the end, so the final order reflects merge history, not how
            // common a colour is in the image.
            thisImagesPallete.Add(combinedColor);
        }

        // make sure we have at least minimum palette
        while (thisImagesPallete.Count < minPaletteSize)
        {
            // duplicate the first color
            thisImagesPallete.Add(thisImagesPallete[0]);
        }

        Color32[] arrayToReturn = thisImagesPallete.ToArray();
        lock (songColorsArchive_LockObject)
        {
            // When making new archived color list
            // We need to copy the array
            if (songColorsArchive.ContainsKey(key) == false)
            {
                Palette archivedPalette = new Palette();
                archivedPalette.texture2DInstanceID = texInstanceID;
                archivedPalette.paletteColors = arrayToReturn;
                archivedPalette.minPaletteSize = minPaletteSize;
                archivedPalette.maxPaletteSize = maxPaletteSize;
                archivedPalette.texWidth = texwidth;
                archivedPalette.texHeight = texheight;

                songColorsArchive.Add(key, archivedPalette);
                numPalettesArchived++;
                return arrayToReturn;
            }
        }
        return arrayToReturn;
    }
}
