/*
 * Keeps a loading overlay alive across scene loads, shows credit lines plus one updater status
 * line, and fades itself out once the Hub scene is running. Start builds the text lines and
 * launches the update coroutine. The coroutine fetches a version string, then a hash, then a zip.
 * It checks the zip's SHA-256 and entry paths, extracts it over the working directory and quits.
 * Every failure or no-update path sets isUpdaterDone, which Update waits for before starting
 * FadeKill. The success path never sets it, so in that case the overlay stays until the game
 * quits.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections;
using System.Security.Cryptography;
using Ionic.Zip;
using AS2;

public class LoadingPopup : MonoBehaviour
{
    public GameObject animatedLogo;
    public GameObject logo;
    public GameObject backgroundBlocker;
    public GameObject loadingText;

    /// <summary>
    /// Static, so these flags outlive this component and are shared by every instance.
    /// </summary>
    static bool fadingOut = false;
    static bool busyAnimatingInitialLogo = true;

    private float timeFirstArrivedAtHub = -1f;
    private bool isUpdaterDone = false;

    GUIText updaterText;

    /// <summary>
    /// Fades the dark blocker from opaque to clear, then disables the whole popup and removes this
    /// component.
    /// </summary>
    private IEnumerator FadeKill()
    {
        fadingOut = true;
        // The fade advances by scaled deltaTime, so timeScale is forced to 1 or a paused game
        // would never finish fading.
        Time.timeScale = 1.0f;
        animatedLogo.SetActive(false);
        loadingText.SetActive(false);
        logo.SetActive(true);

        float fadeStarTime = Time.realtimeSinceStartup;
        float fadeTime = 1.0f;
        float alpha = 1f;
        float prevAlpha = alpha;

        float elapsed = 0;
        while (alpha > 0)
        {
            elapsed += Time.deltaTime;
            alpha = 1.0f - (elapsed / fadeTime);
            // Caps each step at 0.05 alpha. A 0.5 s hitch lowers alpha by 0.05 rather than 0.5, so
            // the fade always takes at least 20 frames.
            alpha = Mathf.Max(alpha, prevAlpha - (0.05f));
            backgroundBlocker.GetComponent<Renderer>().material.color = new Color(0.05098f, 0.05098f, 0.05098f, alpha);
            prevAlpha = alpha;
            yield return new WaitForEndOfFrame();
        }
        busyAnimatingInitialLogo = false;

        Debug.Log("LoadingProfile - Logo end fade. Timestamp:" + Time.realtimeSinceStartup);
        gameObject.SetActiveRecursively(false);
        Destroy(this);
    }

    void Start()
    {
        // Every extra line is a clone of the loading text's GUIText, so it shares that font and
        // material. Positions are viewport fractions, with x 0.5 meaning horizontally centred.
        GUIText gt = loadingText.GetComponentInChildren<GUIText>();

        GUIText madeBy = (GUIText)Instantiate(gt);
        madeBy.transform.position = new Vector3(0.5f, 0.36f, 0);

        GUIText moddedBy = (GUIText)Instantiate(gt);
        moddedBy.transform.position = new Vector3(0.5f, 0.30f, 0);
        GUIText modders = (GUIText)Instantiate(gt);
        modders.transform.position = new Vector3(0.5f, 0.27f, 0);
        GUIText original = (GUIText)Instantiate(gt);
        original.transform.position = new Vector3(0.5f, 0.24f, 0);

        updaterText = (GUIText)Instantiate(gt);
        updaterText.transform.position = new Vector3(0.5f, 0.1f, 0);

        madeBy.text = "Made by Jordan Sample";
        madeBy.fontStyle = FontStyle.Bold;

        moddedBy.text = "Modded with ❤ by";
        moddedBy.fontStyle = FontStyle.Bold;

        modders.text = "Alex, Blake, Casey, Drew & Emery";
        original.text = "Finley, Gray - Original Beta Patch";

        updaterText.text = "Checking for updates...";

        madeBy.fontSize = original.fontSize = modders.fontSize = moddedBy.fontSize = updaterText.fontSize = 22;
        madeBy.alignment = modders.alignment = moddedBy.alignment = original.alignment = updaterText.alignment = TextAlignment.Center;
        
        Transform madeByTrans = madeBy.transform;
        Transform moddedByTrans = moddedBy.transform;
        Transform modderstrans = modders.transform;
        
        // Parenting the clones here makes them survive scene loads with this object and get
        // switched off when FadeKill deactivates it.
        original.transform.parent = updaterText.transform.parent = transform;
        modderstrans.parent = moddedByTrans.parent = madeByTrans.parent = transform;
        // Started by name because Update stops it with StopCoroutine("CheckForUpdatesCO"), which
        // only affects coroutines started with a string.
        StartCoroutine("CheckForUpdatesCO");

        backgroundBlocker.GetComponent<Renderer>().material.color = new Color(0.05098f, 0.05098f, 0.05098f, 1f);

        DontDestroyOnLoad(this);
    }

    private IEnumerator CheckForUpdatesCO()
    {
        // The resource must parse as a System.Version, for example "1.4.2".
        string rawVer = Globals.GetResource<string>("Version");

        Version currentVer = new Version(rawVer);
        Version newVer = new Version();

        WWW web = new WWW("https://files.updates.example/linux/updater/latestversion.txt");
        yield return web;

        while (!web.isDone)
        {
            yield return new WaitForSeconds(0.1f);
        }

        try
        {
            if (!String.IsNullOrEmpty(web.error))
            {
                updaterText.text = "Unable to check for updates, continuing...";
                isUpdaterDone = true;
            }
            else
            {
                // A reply with no dot counts as 0.0.0 and so is never newer. Versions compare part
                // by part, so "1.10.0" is newer than "1.9.3".
                newVer = web.text.Contains(".") ? new Version(web.text) : new Version(0, 0, 0);

                if (currentVer < newVer)
                {
                    updaterText.text = "New Version Found! Launching Updater...";
                }
                else
                {
                    updaterText.text = "Latest version installed!";
                    isUpdaterDone = true;
                }

            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("*** " + ex);
            updaterText.text = "Updater error, continuing...";
            isUpdaterDone = true;
        }

        // Only continues past here when the server version is strictly newer than the installed
        // one.
        if (isUpdaterDone) { web.Dispose(); yield break; }

        // Get hash from server

        web.Dispose();

        web = new WWW("https://files.updates.example/linux/updater/hash.txt");
        yield return web;

        while (!web.isDone)
        {
            yield return new WaitForSeconds(0.1f);
        }

        if (!String.IsNullOrEmpty(web.error))
        {
            updaterText.text = "Unable to check for updates (hash), continuing...";
            isUpdaterDone = true;
            web.Dispose();
            yield break;
        }

        string newVerHash = web.text;
        web.Dispose();

        // The new version is appended as a query value, for example "?v=1.5.0".
        web = new WWW("https://files.updates.example/linux/updater/latest.zip?v="+ newVer);

        yield return web;

        while (!web.isDone)
        {
            yield return new WaitForSeconds(0.1f);
        }

        if (!String.IsNullOrEmpty(web.error))
        {
            updaterText.text = "Unable to check for updates (file), continuing...";
            isUpdaterDone = true;
            web.Dispose();
            yield break;
        }

        SHA256 mySha256 = SHA256.Create();

        // Turns the digest into 64 lowercase hex characters with the dashes removed. The server
        // text must match exactly after lowercasing, so any extra whitespace in it makes the check
        // fail.
        string hash = BitConverter.ToString(mySha256.ComputeHash(web.bytes)).Replace("-", String.Empty).ToLowerInvariant();

        if (hash != newVerHash.ToLowerInvariant())
        {
            updaterText.text = "Unable to check for updates (hash invalid), continuing...";
            isUpdaterDone = true;
            web.Dispose();
            yield break;
        }

        MemoryStream stream = new MemoryStream(web.bytes);
        stream.Position = 0;

        ZipFile z = Ionic.Zip.ZipFile.Read(stream);
        string extractDir = Directory.GetCurrentDirectory();

        bool entriesInside = true;
        // Every entry is checked before anything is written, so one bad path aborts the update
        // with no files changed.
        foreach (ZipEntry entry in z)
        {
            if (!IsInsideFolder(extractDir, entry.FileName))
            {
                entriesInside = false;
                break;
            }
        }

        if (!entriesInside)
        {
            z.Dispose();
            stream.Dispose();
            web.Dispose();
            updaterText.text = "Unable to check for updates (file invalid), continuing...";
            isUpdaterDone = true;
            yield break;
        }

        // Existing files in the working directory are replaced without prompting.
        z.ExtractAll(extractDir, ExtractExistingFileAction.OverwriteSilently);

        z.Dispose();
        stream.Dispose();

        web.Dispose();

        updaterText.text = "Updater successful! Please restart the game";
        // Shows the success message for five seconds and then quits; isUpdaterDone stays false, so
        // the overlay never fades in this run.
        yield return new WaitForSeconds(5f);

        Application.Quit();
    }

	void Update()
	{
		// Deactivating does not return from this method, so the rest of this frame's checks still
		// run.
		if (SteamManagerAS2.dumpingOut) //Something went wrong, dump this popup
		{
			gameObject.SetActive(false);
		}

        if ( fadingOut )
            return;

		// Hub timing starts on the first Hub frame. Both the fade clock and the frame-time counter
		// are measured from then.
		if ( Application.loadedLevelName == "Hub" ) {
            if (timeFirstArrivedAtHub < 0) {
                Debug.Log("LoadingProfile - Logo start animation. Timestamp:" + Time.realtimeSinceStartup);
                timeFirstArrivedAtHub = Time.realtimeSinceStartup;
                lastFrameTime = timeFirstArrivedAtHub;
            }
            float timestampThisFrame = Time.realtimeSinceStartup;
            float deltaTime = timestampThisFrame - lastFrameTime;
            float kSevenFrameRate = 0.066f;
            // A frame taking 0.066 s or more resets the streak. The fade then needs more than 2 s
            // of unbroken fast frames, about 121 frames at 60 fps.
            if (deltaTime < kSevenFrameRate) {
                consecutiveSecondsOfFastFrameTimes += deltaTime;
            } else {
                consecutiveSecondsOfFastFrameTimes = 0;
            }

            if (isUpdaterDone) {
                // The fade needs the updater to be finished, plus either a smooth stretch or more
                // than 10 s in the Hub as a fallback.
                if (consecutiveSecondsOfFastFrameTimes > 2 || (timestampThisFrame - timeFirstArrivedAtHub > 10f)) {
                    Debug.Log("LoadingProfile - Logo begin fade. Timestamp:" + Time.realtimeSinceStartup);
                    StartCoroutine(FadeKill());
                    StopCoroutine("CheckForUpdatesCO");
                }
            }
            // Measured from application start rather than from Hub arrival. The status text is
            // rewritten every frame after 30 s until the fade begins.
            if (timestampThisFrame > 30f) {
                updaterText.text = "Possibly launched without Steam sync\nplease restart the game";
            }

            lastFrameTime = timestampThisFrame;
		}
	}

    private float consecutiveSecondsOfFastFrameTimes = 0;
    private float lastFrameTime = 0;

    /// <summary>
    /// Normalises the root so it ends in exactly one separator; "/game" therefore does not match
    /// "/gamedata/x". An entry such as "../x" resolves outside the root and returns false. The
    /// comparison is ordinal and so case-sensitive.
    /// </summary>
    private static bool IsInsideFolder(string baseDir, string entryName)
    {
        string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(root, entryName));
        return target.StartsWith(root, StringComparison.Ordinal);
    }

	
}
