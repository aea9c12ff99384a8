/*
 * Drives the colors and animation of the UI background material. A background screenshot is sent
 * to ColorThief for a palette, and SetColors picks two colors from it. Update fades uiColor0 and
 * uiColor1 toward those colors and writes them to gridSkyUI and the listed materials. LateUpdate
 * feeds the shader an intensity and a time value, taken from the music spectrum while music plays
 * and otherwise from a sine pulse. On a scene change or pending-change alert, the shader and blur
 * material are chosen again by quality level. Most color state is static, so it is shared across
 * instances and scenes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class GridSkyUICoach : MonoBehaviour
{
	public float scrollSpeed = 1;
	public float pulseSpeed = 1;
	public float pulseScaler = 0.5f;
	public float bgColorTransSpeed = 3f;

	public float fftScaler = 0.1f;
	public float fftScrollSpeed = 1f;
	/// <summary>
	/// Running peak of the spectrum sum, used to scale the current sum into the 0–1 range;
	/// ReDoStuff resets it to 0.
	/// </summary>
	private float maxFFTSum = 0.2f;

	public Material gridSkyUI;
	public MouseLooker_BackgroundCam mlbgc;
	public Shader[] shadersByQualityLvl;

	public Material[] mats_setUIColor0;
	public Material[] mats_setUIColor1;

	public Renderer blurRend;
	public Material blurMat;
	public Material blurMatLow;


	private int intensityNameid;
	private int intensityTimeNameid;
	private int bottomColorNameid;
	private int topColorNameid;
	private int mainColorNameid;

	private Color[] defaultColorScheme;
	public static Color uiColor0;  //Main color of UI  ( orangish for now)
	public static Color uiColor1;  //Background Color of UI ( blueish for now)

	/// <summary>
	/// Update fades from prev toward desired as colorTransTicker goes from 0 to 1.
	/// </summary>
	private static Color desired_gridSkyColor0;
	private static Color desired_gridSkyColor1;

	private static Color prev_gridSkyColor0;
	private static Color prev_gridSkyColor1;

	/// <summary>
	/// Only the first Awake seeds the shared colors, so later instances keep the colors already on
	/// screen.
	/// </summary>
	private static int awakeCount = 0;



	/// <summary>
	/// False while a palette is pending; Update then polls ColorThief's cache for it.
	/// </summary>
	static bool hasSetColorsForCurrentBackground = true;
	static int currentBackgroundTexture2DInstanceID = -1;
	static int currentBackgroundMinPaletteSize = 2;
	static int currentBackgroundMaxPaletteSize = 6;

	public static Color[] currentColorScheme = null;




	private static float colorTransTicker = 0f;



	private static float lastLevelLoadTime;
	private static int numConinuousNonChoppyFrames = 0;

	void Awake()
	{
		defaultColorScheme = new Color[2];
		defaultColorScheme[0] = new Color(0.957f, 0.66f, 0.34f); //Very light orange (bright Y and B)
		defaultColorScheme[1] = new Color(0.12f, 0.45f, 0.78f);  //Very light Blue (bright C)

		if(awakeCount == 0)
		{
			uiColor0 = defaultColorScheme[0];
			desired_gridSkyColor0 = defaultColorScheme[0];
			prev_gridSkyColor0 = defaultColorScheme[0];

			uiColor1 = defaultColorScheme[1];
			desired_gridSkyColor1 = defaultColorScheme[1];
			prev_gridSkyColor1 = defaultColorScheme[1];
		}
		awakeCount++;

		// Filled only when empty, so a new instance doesn't erase a scheme taken from a
		// background.
		if (currentColorScheme == null)
		{
			SetCurrentColorSchemeToDefault();
		}
	}

	/// <summary>
	/// Copies the entries so later changes to currentColorScheme leave the defaults alone.
	/// </summary>
	public void SetCurrentColorSchemeToDefault()
	{
		currentColorScheme = new Color[defaultColorScheme.Length];
		for (int i = 0; i < defaultColorScheme.Length; i++)
		{
			currentColorScheme[i] = defaultColorScheme[i];
		}
	}



	void Start()
	{
		intensityNameid = Shader.PropertyToID("iIntensity");
		intensityTimeNameid = Shader.PropertyToID("iIntensityTime");
		bottomColorNameid = Shader.PropertyToID("iPrimaryColor");
		topColorNameid = Shader.PropertyToID("iSkyColor");
		mainColorNameid = Shader.PropertyToID("_Color");
	}


	public Color32[] defaultColors;
	void OnEnable()
	{
		// SetColors reads colors[0] and colors[1], so a list with fewer than two entries is
		// skipped.
		if(defaultColors != null && defaultColors.Length > 1)
		{
			SetColors(defaultColors);
		}

		Messenger<int>.AddListener("PendingSceneChangeAlert", OnPendingSceneChangeAlert);
		Messenger<Texture2D>.AddListener("SetBackgroundScreenshot", OnSetBackgroundScreenshot);

		UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading;
	}
	void OnDisable()
	{
		Messenger<int>.RemoveListener("PendingSceneChangeAlert", OnPendingSceneChangeAlert);
		Messenger<Texture2D>.RemoveListener("SetBackgroundScreenshot", OnSetBackgroundScreenshot);

		UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;
	}








	private void SetCurrentColorScheme(Color32[] c32s)
	{
		// Each Color32 converts to a Color, so channels of 0–255 become 0–1.
		currentColorScheme = new Color[c32s.Length];
		for(int i = 0; i < c32s.Length; i++)
		{
			currentColorScheme[i] = c32s[i];
		}
	}

	/// <summary>
	/// The fade starts from the colors now shown. Color0 is the first palette entry and color1 is
	/// the entry whose hue differs most from it. The brighter of the two by r+g+b becomes color0,
	/// and a dim color0 is lifted.
	/// </summary>
	private void SetColors(Color32[] colors)
	{
		prev_gridSkyColor0 = uiColor0;
		prev_gridSkyColor1 = uiColor1; 


		desired_gridSkyColor0 = colors[0];
		desired_gridSkyColor1 = colors[1];
		float maxHDif = -1;
		// Starts at 1 because colors[1] is read above, so at least two colors are needed; with
		// exactly two, index 1 is chosen.
		int maxHIndex = 1;
		
		HSBColor[] hsbs = new HSBColor[colors.Length];
		for(int c = 0; c < hsbs.Length; c++)
		{
			hsbs[c] = new HSBColor(colors[c]);
		}
		HSBColor prevHsb;
		prevHsb = hsbs[0];
		for(int c = 1; c < colors.Length; c++)
		{
			// Always compared with the first color, as a plain difference that doesn't wrap around
			// the hue circle: hues 0.95 and 0.05 differ by 0.9.
			float hDif = UnityEngine.Mathf.Abs(prevHsb.h - hsbs[c].h);
			if(hDif > maxHDif)
			{
				maxHDif = hDif;
				maxHIndex = c;
			}
		}
		desired_gridSkyColor1 = colors[maxHIndex];
		
		
		//Set color by luminance:
		
		float color0Lum = desired_gridSkyColor0.r + desired_gridSkyColor0.g +desired_gridSkyColor0.b;
		float color1Lum = desired_gridSkyColor1.r + desired_gridSkyColor1.g +desired_gridSkyColor1.b;
		
		if(color1Lum > color0Lum)
		{
			Color t = desired_gridSkyColor1;
			desired_gridSkyColor1 = desired_gridSkyColor0;
			desired_gridSkyColor0 = t;

			float ti = color0Lum; color0Lum = color1Lum; color1Lum = ti;
		}


		// Brightens a dark main color: an r+g+b sum of 0.6 gains 0.3 on each channel.
		if(color0Lum < 0.75f)
		{
			desired_gridSkyColor0 += new Color(0.3f, 0.3f, 0.3f);	
		}


		

		colorTransTicker = 0;
	}
	/// <summary>
	/// A palette may not be ready yet. A null result leaves the flag false, and Update keeps asking
	/// the cache by texture instance ID. A null texture clears the ID and keeps the current colors.
	/// </summary>
	private void OnSetBackgroundScreenshot(Texture2D tex)
	{


		hasSetColorsForCurrentBackground = false;
		if(tex != null)
		{
			currentBackgroundTexture2DInstanceID = tex.GetInstanceID();



			Color32[] colors = ColorThief.GetPalette_Async(tex, currentBackgroundMinPaletteSize, currentBackgroundMaxPaletteSize);
			if(colors != null)
			{
				// A one-color palette is stored as the scheme but starts no fade.
				if(colors.Length > 1)
					SetColors(colors);
				SetCurrentColorScheme(colors);

				hasSetColorsForCurrentBackground = true;
			}
			else
			{
				hasSetColorsForCurrentBackground = false;
			}
		}
		else
		{
			currentBackgroundTexture2DInstanceID = -1;
			hasSetColorsForCurrentBackground = true;
		}
	}

	void Update()
	{


		if(!hasSetColorsForCurrentBackground)
		{
			Color32[] colors = ColorThief.GetPalette_IfCached(currentBackgroundTexture2DInstanceID, currentBackgroundMinPaletteSize, currentBackgroundMaxPaletteSize);
			if(colors != null)
			{
				if(colors.Length > 1)
					SetColors(colors);

				SetCurrentColorScheme(colors);
				hasSetColorsForCurrentBackground = true;
			}
		}


		// The fade happens before the ticker advances, so the first frame after SetColors shows
		// the old colors. With bgColorTransSpeed 3, the fade takes about a third of a second.
		uiColor0 = Color.Lerp(prev_gridSkyColor0, desired_gridSkyColor0, colorTransTicker);
		uiColor1 = Color.Lerp(prev_gridSkyColor1, desired_gridSkyColor1, colorTransTicker);

		if(colorTransTicker < 1f)
		{
			colorTransTicker += Time.deltaTime * bgColorTransSpeed;
		}
		colorTransTicker = Mathf.Clamp01(colorTransTicker);


		gridSkyUI.SetColor(topColorNameid, uiColor1);
		gridSkyUI.SetColor(bottomColorNameid, uiColor0);

		if(mats_setUIColor0 != null && mats_setUIColor0.Length > 0)
			for(int i = 0; i < mats_setUIColor0.Length; i++)
				mats_setUIColor0[i].SetColor(mainColorNameid, uiColor0);

		if(mats_setUIColor1 != null && mats_setUIColor1.Length > 0)
			for(int i = 0; i < mats_setUIColor1.Length; i++)
				mats_setUIColor1[i].SetColor(mainColorNameid, uiColor1);
	}









	//have to listen to this to Reload the shader:
	private void OnPendingSceneChangeAlert(int lvl)
	{
		ReDoStuff();
	}
	private void OnLevelFinishedLoading(Scene scene, LoadSceneMode mode)
	{
		ReDoStuff();
	}

	/// <summary>
	/// Picks the shader for the current quality level, using the last shader when the level runs
	/// past the array: level 4 with three shaders uses index 2. Level 0 gets the low blur material.
	/// It also resets the spectrum scaling and scroll time for the new scene.
	/// </summary>
	private void ReDoStuff()
	{
		lastLevelLoadTime = Time.realtimeSinceStartup;
		numConinuousNonChoppyFrames = 0;


		int curQual = QualitySettings.GetQualityLevel();
		gridSkyUI.shader = shadersByQualityLvl[Mathf.Min(shadersByQualityLvl.Length - 1, curQual)];

		if(curQual < 1)
		{
			if(blurRend != null)
			{
				blurRend.sharedMaterial = blurMatLow;
			}
		}
		else
		{
			if(blurRend != null)
			{
				blurRend.sharedMaterial = blurMat;
			}
		}




		timer = 0f;
		maxFFTSum = 0f;
		fftIntensityTime = 0f;
	}



	//Need to lateupdate or else we get flickering during level loads:
	private static float timer = 0f;
	private static float lastFrameTime = 0f;
	private float fftIntensityTime = 0f;
	void LateUpdate()
	{
		// Counts frames that come less than 0.1 s of real time apart; a longer gap resets the
		// count.
		if(Time.realtimeSinceStartup - lastFrameTime < 0.1f)
		{
			numConinuousNonChoppyFrames++;
		}
		else
		{
			numConinuousNonChoppyFrames = 0;
		}

		float timeSinceLastFrame = Time.realtimeSinceStartup - lastFrameTime;
		timer += timeSinceLastFrame;

		// The pulse clock goes back to zero after 600 seconds.
		if(timer > 600)
		{
			timer = 0f;
		}


		//If we are doing level into:
		bool isLevelInto = false;


		if(!SongLoader.busy || !isLevelInto)
		{
			float intensityVal = 0f;
			float timeVal = 0f;
			if (Music.Instance.currentState == Music.MusicStates.playing)
			{

				float[] fftData = Music.Instance.GetLiveUnalignedFFT512();

				float curFFTSum = 0f;
				for (int i = 1; i < 512; i++) //Start i at 1 to not include "DC offset" sample
				{
					// The square root softens loud bins before they are summed.
					float scaledFFTValue = Mathf.Sqrt( Mathf.Max(0, fftData[i]) );
					curFFTSum += scaledFFTValue;
				}

				maxFFTSum = Mathf.Max(maxFFTSum, curFFTSum);
				// Right after a reset, a silent frame gives 0/0, which is NaN; the branch below
				// falls back to the sine pulse in that case.
				curFFTSum /= maxFFTSum;

				if(float.IsNaN(curFFTSum))
				{
					intensityVal = Mathf.Abs( Mathf.Sin(pulseSpeed * timer) );
					timeVal = timer * scrollSpeed;
				}
				else
				{
					intensityVal = Mathf.Max(0, curFFTSum) * fftScaler;
					// The scroll time advances faster when the music is louder and stops during
					// silence.
					fftIntensityTime += fftScrollSpeed * intensityVal * Time.deltaTime;

					timeVal = fftIntensityTime;
				}
			}
			else
			{
				// With no music playing, the intensity pulses between 0 and 1: pulseSpeed 1 at
				// timer 1.57 gives about 1.
				intensityVal = Mathf.Abs( Mathf.Sin(pulseSpeed * timer) );
				timeVal = timer * scrollSpeed;
			}

			gridSkyUI.SetFloat(intensityNameid, pulseScaler * intensityVal);
			gridSkyUI.SetFloat(intensityTimeNameid, timeVal);

		}
		if(SongLoader.busy && isLevelInto)
		{
			maxFFTSum = 0.2f;
			fftIntensityTime = 0.0f;
		}





		// Stored so the next frame can measure the real time between frames.
		lastFrameTime = Time.realtimeSinceStartup;
	}
}
