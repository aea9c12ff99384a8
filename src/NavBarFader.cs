/*
 * Fades a full-screen overlay and a bottom bar out after scene changes, and fades a background
 * screenshot, shown on three quads, in to a capped alpha. Both a loaded scene (through the
 * sceneLoaded subscription) and PreStartFade start the FadeIn coroutine. FadeIn keeps the overlay
 * opaque until a stall window passes. OnSetBackgroundScreenshot swaps the texture and starts a
 * short FadeInScreenshot. OnScoreboardRollingIn starts a slower fade that the setter will not
 * interrupt. Coroutines are started by name, so StopCoroutine with the same string cancels a
 * running one.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class NavBarFader : MonoBehaviour
{
	public float fadeSeconds = 1f;

	public Material fadeMat;

	public GameObject screenshot;

	public GameObject screenshotFader;

	public Texture2D defaultScreenshot;

	public GameObject screenshotTop;

	public GameObject screenshotTopFader;

	public Material fadeMatTop;

	public GameObject curtain;

	public GameObject screenshotBottom;

	public GameObject screenshotBottomFader;

	public GameObject bottomBarBackground;

	public GameObject bottomBarUIBlocker;

	private Material screenshotMat;

	private Material screenshotMatTop;

	private Material screenshotMatBottom;

	private Material bottomBarBackgroundMat;

	private bool inited;

	private float maxScreenshotAlpha = 0.5f;

	/// <summary>
	/// True while the scoreboard-triggered fade runs, which stops OnSetBackgroundScreenshot from
	/// restarting the fade; FadeInScreenshot clears it when any fade finishes.
	/// </summary>
	private bool fadingFromScoreboardEntry;

	private int lastFrameOnSetBackgroundScreenshotCalled;

	private string nextScene;

	private void Start()
	{
		screenshotMat = screenshot.GetComponent<Renderer>().sharedMaterial;
		screenshotMatTop = screenshotTop.GetComponent<Renderer>().sharedMaterial;
		screenshotMatBottom = screenshotBottom.GetComponent<Renderer>().sharedMaterial;
		bottomBarBackgroundMat = bottomBarBackground.GetComponent<Renderer>().sharedMaterial;
		inited = true;
		OnSetBackgroundScreenshot(null);
	}

	private void OnEnable()
	{
		UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading;
	}

	private void OnDisable()
	{
		UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;
	}

	private void OnScoreboardRollingIn()
	{
		fadingFromScoreboardEntry = true;
		StopCoroutine("FadeInScreenshot");
		// Starts from the current alpha rather than zero, so the 2.5 second fade continues from
		// wherever an earlier fade left the screenshot.
		StartCoroutine("FadeInScreenshot", new Vector3(screenshotMat.color.a, maxScreenshotAlpha, 2.5f));
	}

	private void OnSetDefaultBackgroundScreenshot()
	{
		OnSetBackgroundScreenshot(defaultScreenshot);
	}

	private void OnSetBackgroundScreenshot(Texture2D tex)
	{
		if (inited)
		{
			lastFrameOnSetBackgroundScreenshotCalled = Time.frameCount;
			if (tex == null)
			{
				screenshot.SetActive(false);
				screenshotTop.SetActive(false);
				screenshotTopFader.SetActive(false);
				screenshotBottom.SetActive(false);
				screenshotBottomFader.SetActive(false);
			}
			else
			{
				screenshot.SetActive(true);
				screenshotTop.SetActive(true);
				screenshotTopFader.SetActive(true);
				screenshotBottom.SetActive(true);
				screenshotBottomFader.SetActive(true);
			}
			screenshotMat.mainTexture = tex;
			screenshotMatTop.mainTexture = tex;
			screenshotMatBottom.mainTexture = tex;
			if (!fadingFromScoreboardEntry)
			{
				StopCoroutine("FadeInScreenshot");
				StartCoroutine("FadeInScreenshot", new Vector3(0f, maxScreenshotAlpha, 0.2f));
			}
		}
	}

	/// <summary>
	/// The x, y and z of fromToTime carry the start alpha, end alpha and duration in seconds, and
	/// progress is elapsed time over duration, eased with easeInExpo. For example, a duration of
	/// 0.2 with 0.02 second frames gives about a dozen steps. Afterwards the exact end alpha is
	/// written and _Phase is set to 0.95, whatever the end alpha.
	/// </summary>
	private IEnumerator FadeInScreenshot(Vector3 fromToTime)
	{
		float elapsedTime = 0f;
		float age = 0f;
		float screenshotFadeSeconds = fromToTime.z;
		while (age <= 1f)
		{
			age = elapsedTime / screenshotFadeSeconds;
			float currentAlpha = Ease.easeInExpo(fromToTime.x, fromToTime.y, age);
			screenshotMat.color = new Color(1f, 1f, 1f, currentAlpha);
			screenshotMat.SetFloat("_Phase", currentAlpha);
			screenshotMatTop.color = new Color(1f, 1f, 1f, currentAlpha);
			screenshotMatBottom.color = new Color(1f, 1f, 1f, currentAlpha);
			elapsedTime += Time.deltaTime;
			yield return new WaitForEndOfFrame();
		}
		screenshotMat.color = new Color(1f, 1f, 1f, fromToTime.y);
		screenshotMat.SetFloat("_Phase", 0.95f);
		screenshotMatTop.color = new Color(1f, 1f, 1f, fromToTime.y);
		screenshotMatBottom.color = new Color(1f, 1f, 1f, fromToTime.y);
		fadingFromScoreboardEntry = false;
	}

	private void OnLevelFinishedLoading(Scene scene, LoadSceneMode mode)
	{
		StopCoroutine("FadeIn");
		StartCoroutine("FadeIn");
		maxScreenshotAlpha = 0.5f;
		// A screenshot set in an earlier frame is cleared, but one set in the same frame as the
		// load is kept.
		if (lastFrameOnSetBackgroundScreenshotCalled != Time.frameCount)
		{
			OnSetBackgroundScreenshot(null);
		}
	}

	public void PreStartFade(string nextSceneName)
	{
		nextScene = nextSceneName;
		StartCoroutine("FadeIn");
	}

	private IEnumerator FadeIn()
	{
		float elapsedTime = 0f;
		float age = 0f;
		float usedFadeSeconds = fadeSeconds;
		float bottomBarStartAlpha = 1f;
		if (bottomBarBackgroundMat != null)
		{
			bottomBarBackgroundMat.color = new Color(0f, 0f, 0f, bottomBarStartAlpha);
		}
		// Gameplay scenes get a lighter bottom bar (0.39 instead of 0.68), a 0.3 second fade
		// instead of fadeSeconds and a curtain z scale of 25. Other scenes use 18 and also turn on
		// the bottom bar UI blocker.
		float bottomBarTargetAlpha = 0.68f;
		if (nextScene == "GameplayTricky" || nextScene == Game.GetGameplaySceneName())
		{
			bottomBarTargetAlpha = 0.39f;
			usedFadeSeconds = 0.3f;
		}
		if (nextScene == "GameplayTricky" || nextScene == Game.GetGameplaySceneName())
		{
			curtain.transform.localScale = new Vector3(65f, 0.1f, 25f);
		}
		else
		{
			bottomBarUIBlocker.SetActive(true);
			curtain.transform.localScale = new Vector3(65f, 0.1f, 18f);
		}
		// Fade time only advances once 0.5 real seconds have passed, social content is ready and
		// the last frame took at most 0.05 seconds, but after 3.5 real seconds it advances
		// regardless.
		float allowedStallTime = 3.5f;
		float startTime = Time.realtimeSinceStartup;
		float prevFrameTime = Time.realtimeSinceStartup;
		while (age <= 1f)
		{
			age = elapsedTime / usedFadeSeconds;
			float fadeAlpha = Ease.easeInExpo(1f, 0f, age);
			fadeMat.color = new Color(0.1059f, 0.1059f, 0.1059f, fadeAlpha);
			float bottomBarAlpha = Ease.easeInExpo(bottomBarStartAlpha, bottomBarTargetAlpha, age);
			if (bottomBarBackgroundMat != null)
			{
				bottomBarBackgroundMat.color = new Color(0f, 0f, 0f, bottomBarAlpha);
			}
			float frameTime = Time.realtimeSinceStartup - prevFrameTime;
			prevFrameTime = Time.realtimeSinceStartup;
			// Each frame adds at most 0.05 seconds, so a long hitch cannot skip the fade; with
			// fadeSeconds of 1 that means at least 20 counted frames.
			frameTime = Mathf.Min(frameTime, 0.05f);
			if (Time.realtimeSinceStartup - startTime < allowedStallTime && (!SocialContent.instance.ready || Time.deltaTime > 0.05f || Time.realtimeSinceStartup - startTime < 0.5f))
			{
				frameTime = 0f;
			}
			elapsedTime += frameTime;
			yield return new WaitForEndOfFrame();
		}
		fadeMat.color = new Color(0.1059f, 0.1059f, 0.1059f, 0f);
		curtain.SetActive(false);
	}
}
