/*
 * Sizes, places and fits a legacy GUIText so it looks the same at any screen height, measured
 * against a baseline resolution. Init reads the GUIText's offset and font size once.
 * OnResolutionChanged scales those values by screen height over baselineRez.y, moves the text to
 * the screen point of this object as seen by the render camera, and reformats the text. Text
 * arrives through SetTheText or the SetText* message receivers, is localized unless noLocalization
 * is set, and is then shortened or wrapped to the scaled maximum width. LateUpdate repositions the
 * text when the transform moves, reformats it when baselineMaxWidth changes, and drives blinking.
 */
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

public class GUITextCoach : MonoBehaviour
{
	/// <summary>
	/// Only y is used, as the divisor of the scale: a screen height of 1080 over 720 gives 1.5, so
	/// a baselineMaxWidth of 1000 becomes a scaledMaxWidth of 1500.
	/// </summary>
	public Vector2 baselineRez = new Vector2(1280, 720);
	public int baselineMaxWidth = 1000;

	public bool noLocalization = false;
	/// <summary>
	/// Chooses which SetTextN receiver takes effect; the other receivers ignore their calls.
	/// </summary>
	public enum BroadcastType
	{
		SetText,
		SetText2,
		SetText3,
		SetText4,
		SetText5,
		SetText6
	}
	private bool blinkOn = true;
	/// <summary>
	/// shorten trims the end and adds "..". wrap word-wraps and limits height. wrap2 to wrap5 keep
	/// at most that many lines. wrapanywhere breaks between any characters. none leaves the text
	/// unchanged.
	/// </summary>
	public enum FormatType
	{
		shorten,
		wrap,
		none,
		wrapanywhere,
		wrap2,
		wrap3,
		wrap4,
		wrap5
	}
	public FormatType widthFix;

	public int baselineMaxHeight = 1000;

	public GUIText guitext;
	public string theText;
	public BroadcastType broadcastReceived = BroadcastType.SetText;
	/// <summary>
	/// Unscaled values read from the GUIText in Init; every rescale starts from these, so repeated
	/// resolution changes don't compound.
	/// </summary>
	private Vector2 baselinePixelOffset;
	private int baselineFontSize;
	private float baselineLineSpacing;

	private int scaledMaxWidth;
	private int scaledMaxHeight;

	/// <summary>
	/// Set in Init from the GUIText's layer. It makes the camera search look for the clip camera
	/// and makes Reposition use the uic_ offsets and sizes from AspectUtility.
	/// </summary>
	private bool isInClipCam;

	/// <summary>
	/// The rescale runs only after Init, because the baseline values are not captured before then.
	/// </summary>
	private void OnEnable()
	{
		Messenger.AddListener("ResolutionChanged", OnResolutionChanged);
		AcquireRenderCameraIfNeeded();


		if(initialized)
		{
			OnResolutionChanged();
		}

		UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading;
	}
	private void OnDisable()
	{
		Messenger.RemoveListener("ResolutionChanged", OnResolutionChanged);

		UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;

	}

	string originalTextReadFromGUIText = null;
	private bool initialized = false;
	/// <summary>
	/// Runs once. Start calls it, and so does every SetTextForReal, so setting text before Start
	/// still finds the GUIText first.
	/// </summary>
	public void Init()
	{
		if (!initialized)
		{
			// The flag is set first so the call to Init inside SetTextForReal returns at once
			// instead of recursing. It also means a failed GUIText lookup is not retried.
			initialized = true;

			// Unless the text is in the clip camera, AcquireRenderCameraIfNeeded searches only
			// when renderCamera is null, so this camera stays in place.
			if (this.overrideRenderCam != null)
			{
				renderCamera = this.overrideRenderCam;
			}


			if (guitext == null)
			{
				guitext = this.gameObject.GetComponentInChildren<GUIText>();
			}
			if (guitext != null && guitext.gameObject.layer == 21)
			{
				isInClipCam = true;
			}



			if (guitext == null)
			{
				Logger.LogError("GUITextCoach failed to find GUIText:" + this.gameObject.name);
				return;
			}

			AcquireRenderCameraIfNeeded();


			// Captured before OnResolutionChanged scales the GUIText, which then reads from these
			// baselines.
			baselinePixelOffset = guitext.pixelOffset;
			baselineFontSize = guitext.fontSize;
			baselineLineSpacing = guitext.lineSpacing;

			OnResolutionChanged();

			CalcMaxWidth();
			// Recorded so LateUpdate doesn't see a width change and format the text again straight
			// away.
			prevMaxBaselineWidth = baselineMaxWidth;


			// The inspector field theText wins, then any text already on the GUIText; with
			// neither, the empty text is only formatted.
			if(!string.IsNullOrEmpty(theText))
			{
				originalTextReadFromGUIText = theText;

				SetTextForReal(theText);
			}
			else if(!string.IsNullOrEmpty(guitext.text))
			{
				originalTextReadFromGUIText = guitext.text;
				SetTextForReal(guitext.text);
			}
			else
			{
				FormatGUIText();
			}

		}
	}

	void Start()
	{
		Init();
	}



	Vector3 prevPos = new Vector3(float.NaN, float.NaN, float.NaN);
	private int prevMaxBaselineWidth;


	/// <summary>
	/// Scans every camera and keeps the last match. For clip-camera text it rescans on every call
	/// and matches either the tag or the object name; otherwise it searches only while no camera is
	/// set.
	/// </summary>
	void AcquireRenderCameraIfNeeded()
	{
		if (renderCamera == null || isInClipCam)
		{
			for (int i = 0; i < Camera.allCameras.Length; i++)
			{

				if (isInClipCam)
				{
					if (Camera.allCameras[i].tag == "ClipCam" || Camera.allCameras[i].gameObject.name == "ClippedScrollList_Camera")
					{
						renderCamera = Camera.allCameras[i];
					}
				}
				else
				{
					if (Camera.allCameras[i].tag == "NavBarCam")
					{
						renderCamera = Camera.allCameras[i];
					}
				}
			}
		}
	}

	private void OnLevelFinishedLoading(Scene scene, LoadSceneMode mode)
	{
		AcquireRenderCameraIfNeeded();
	}


	public Camera overrideRenderCam;
	public Camera renderCamera;
	public float GetPixelWidth()
	{
		return guitext.GetScreenRect().width;
	}
	/// <summary>
	/// Only one trailing space is replaced, with a visible letter, so the width measured includes
	/// that space's slot.
	/// </summary>
	private string FillTrailingSpace(string str)
	{
		if (str.EndsWith(" "))
		{
			return str.Substring(0, str.Length - 1) + "t";
		}
		else
		{
			return str;
		}
	}
	/// <summary>
	/// Swaps the text, measures it and restores it, returning the width as a fraction of
	/// AspectUtility.screenWidth: 320 px at 1280 gives 0.25. With no GUIText it returns 0.
	/// </summary>
	public float GetTextWorldWidth(bool ignoreTrailingSpaces = false)
	{
		if (guitext != null)
		{
			string originalText = guitext.text;
			guitext.text = FillTrailingSpace(guitext.text);

			float pw = guitext.GetScreenRect().width / AspectUtility.screenWidth;
			guitext.text = originalText;
			return pw;
		}
		else
		{
			return 0f;
		}
	}


	void Reposition()
	{
		// prevPos is stored so LateUpdate calls this again only after the object moves.
		if (renderCamera != null)
		{
			prevPos = this.transform.position;

			//This reads the transform position of the game object that this is a child of i think.
			Vector3 worldToScreenPoint = renderCamera.WorldToScreenPoint(this.transform.position);

			// The offset is subtracted and the result divided by the screen size, giving the 0–1
			// viewport coordinates that GUIText positions use: x 740 with an offset of 100 at
			// width 1280 gives 0.5.
			worldToScreenPoint.x -= (isInClipCam ? AspectUtility.uic_xOffset : AspectUtility.xOffset);
			worldToScreenPoint.y -= (isInClipCam ? AspectUtility.uic_yOffset : AspectUtility.yOffset);

			worldToScreenPoint.x /= (isInClipCam ? AspectUtility.uic_screenWidth : AspectUtility.screenWidth);
			worldToScreenPoint.y /= (isInClipCam ? AspectUtility.uic_screenHeight : AspectUtility.screenHeight);


			guitext.gameObject.transform.position = worldToScreenPoint;
		}
	}

	void LateUpdate()
	{
		if (guitext != null && renderCamera != null)
		{
			if (this.transform.position != prevPos)
			{
				Reposition();
			}

			// Catches outside changes to baselineMaxWidth, including the one SetMaxPixelWidth
			// makes, and rebuilds the pixel limit from it.
			if (prevMaxBaselineWidth != baselineMaxWidth)
			{
				CalcMaxWidth();
				prevMaxBaselineWidth = baselineMaxWidth;

				FormatGUIText();
			}


			// Every blinkRate seconds of real time the text toggles. Off shows an empty string. On
			// restores the unformatted text, which is why it is formatted again.
			if (blinkRate > 0)
			{
				if (Time.realtimeSinceStartup - blinkStamp > blinkRate)
				{
					blinkOn = !blinkOn;
					blinkStamp = Time.realtimeSinceStartup;

					guitext.text = blinkOn ? unShortenedText : string.Empty;
					if (blinkOn)
					{
						FormatGUIText();
					}
					
				}
			}
		}
	}


	/// <summary>
	/// Takes screen pixels and stores the baseline equivalent: 600 px at height 1080 (scale 1.5)
	/// gives 400. FormatGUIText then recomputes scaledMaxWidth from that rounded baseline.
	/// </summary>
	public void SetMaxPixelWidth(float w)
	{
		float scale = AspectUtility.screenHeight / baselineRez.y;
		scaledMaxWidth = (int)w;

		baselineMaxWidth = Mathf.RoundToInt(w / scale);

		FormatGUIText();
	}

	private void CalcMaxWidth()
	{
		float scale = AspectUtility.screenHeight / baselineRez.y;
		scaledMaxWidth = Mathf.RoundToInt(baselineMaxWidth * scale);
		scaledMaxHeight = Mathf.RoundToInt(baselineMaxHeight * scale);
	}

	private void OnResolutionChanged()
	{
		if (guitext != null)
		{
			float scale = AspectUtility.screenHeight / baselineRez.y;

			guitext.pixelOffset = baselinePixelOffset * scale;
			// Rounded because fontSize is an int: a baseline of 21 at scale 1.5 gives 32.
			guitext.fontSize = Mathf.RoundToInt(baselineFontSize * scale);


			Reposition();
			CalcMaxWidth();
			FormatGUIText();
		}
	}





	/// <summary>
	/// Greedy word wrap that uses the GUIText itself as the measuring tool, so its text is
	/// overwritten while this runs. A null origText falls back to the current text. Existing line
	/// breaks become spaces. The first word of each line is taken whatever its width, so a word too
	/// long for the width still gets its own line.
	/// </summary>
	public static void WrapGUIText(ref GUIText guitext, float maxWidth, string origText, int maxLines = 99999, float maxHeight = 0, FormatType formatType = FormatType.none)
	{
		if(origText == null)
		{
			origText = guitext.text;
		}

		string[] words = origText.Replace("\r\n", " ").Replace("\n", " ").Split(' ');
		if(origText.StartsWith("Hit colors, dodge spikes (greys). Get bonus points inside corkscrew loops. Get bonus"))
		{
			Debug.Log("this is the mono text");
		}

		List<string> foundLines = new List<string>();


		StringBuilder sb = new StringBuilder();
		for(int i = 0; i < words.Length;)
		{
			sb.Length = 0;
			sb.Append(words[i++]);

			string finalString = sb.ToString();
			while(i < words.Length)
			{
				sb.Append(" ");
				sb.Append(words[i++]);

			


				guitext.text = sb.ToString();
				if (guitext.GetScreenRect().width <= maxWidth)
				{
					finalString = sb.ToString();
				}
				else
				{
					// Steps back so the word that overflowed starts the next line.
					i--;
					break;
				}
			}
			foundLines.Add(finalString);
		}

		// In wrap mode, maxLines is replaced by how many lines fit within maxHeight, always at
		// least one.
		if(formatType == FormatType.wrap && maxHeight > 0)
		{
			sb.Length = 0;
			sb.Append(foundLines[0]);
			maxLines = 1;
			for(int i = 1; i < foundLines.Count; i++)
			{
				sb.Append("\n");
				sb.Append(foundLines[i]);
				guitext.text = sb.ToString();
				if(guitext.GetScreenRect().height > maxHeight)
					break;
				maxLines++;
			}
		}

		sb.Length = 0;
		sb.Append(foundLines[0]);
		// Lines past the limit are dropped: wrap3 applied to five found lines keeps three.
		int maxInd = Mathf.Min(maxLines, foundLines.Count);
		for(int i = 1; i < maxInd; i++)
		{
			sb.Append("\n");
			sb.Append(foundLines[i]);

		}
		guitext.text = sb.ToString();
	}
    


	/// <summary>
	/// Adds one character at a time and puts a line break before any character that would overflow.
	/// A null or empty input leaves the GUIText empty.
	/// </summary>
	public static void WrapGUITextAnywhere(ref GUIText guitext, float maxWidth, string origText)
	{
		string finalString = string.Empty;
		if (!string.IsNullOrEmpty(origText))
		{
			string subStr = string.Copy(origText);



			for (int i = 0; i < subStr.Length; i++)
			{

				guitext.text = finalString + subStr[i].ToString();
				if (guitext.GetScreenRect().width <= maxWidth)
				{
					finalString = guitext.text;
				}
				else
				{
					finalString += "\n" + subStr[i].ToString();
				}
			}
		}
		guitext.text = finalString;
	}

	/// <summary>
	/// Trims one character at a time from the end until the text fits. If anything was trimmed, two
	/// more characters go and ".." is appended: 20 characters that fit at 15 end as 13 characters
	/// plus "..".
	/// </summary>
	public static void ShortenGUIText(ref GUIText guitext, float maxWidth)
	{
		string origText = guitext.text;
		if(string.IsNullOrEmpty(origText))
			return;


		int totalLen = origText.Length;
		int numDeletes = 0;
		while (true)
		{
			guitext.text = origText.Substring(0, totalLen - numDeletes);

			Rect pixRect = guitext.GetScreenRect();

			// Checked after the measurement, so a string shortened to nothing is logged and
			// cleared instead of looping forever.
			if (numDeletes >= totalLen)
			{
				Logger.LogError("GUITextCoach deleted string entirely while resizing");
				guitext.text = string.Empty;
				break;
			}
			if (pixRect.width <= maxWidth)
			{
				break;
			}

			numDeletes++;
		}

		if (numDeletes > 0)
		{
			//Not sure why I have to add 2, but extra space is important for my "typeing cursor" for text that gets cut off in the score screen.
			numDeletes += 2;
			guitext.text = origText.Substring(0, Mathf.Max(0, totalLen - numDeletes)) + "..";
		}
	}






	/// <summary>
	/// The limits are recomputed first so they match the current screen. shorten restores the full
	/// text because an earlier shortening changed guitext.text. The wrap modes read rawText, and
	/// wrapanywhere reads unShortenedText.
	/// </summary>
	private void FormatGUIText()
	{
		CalcMaxWidth();


		switch(widthFix)
		{
		case FormatType.shorten:
			if (!string.IsNullOrEmpty(unShortenedText))
				guitext.text = unShortenedText;
			ShortenGUIText(ref guitext, scaledMaxWidth);
			break;

		case FormatType.wrap:
			WrapGUIText(ref guitext, scaledMaxWidth, rawText, 99999, scaledMaxHeight, FormatType.wrap);
			break;
		case FormatType.wrap2:
				WrapGUIText(ref guitext, scaledMaxWidth, rawText, 2);
			break;
		case FormatType.wrap3:
			WrapGUIText(ref guitext, scaledMaxWidth, rawText, 3);
			break;
		case FormatType.wrap4:
			WrapGUIText(ref guitext, scaledMaxWidth, rawText, 4);
			break;
		case FormatType.wrap5:
			WrapGUIText(ref guitext, scaledMaxWidth, rawText, 5);
			break;
		case FormatType.wrapanywhere:
			WrapGUITextAnywhere(ref guitext, scaledMaxWidth, unShortenedText);
			break;
		case FormatType.none:
			break;
		}
	}


	//TERRIBLE NAME but need to use SetText for message receivers....
	string unShortenedText = string.Empty;


	public string rawText = string.Empty;
	private string pUnShortenedText;

	/// <summary>
	/// Localizes, calls Init to make sure the GUIText and baselines exist, then formats.
	/// </summary>
	private void SetTextForReal(string str)
	{
		if(!noLocalization)
		{
			str = Localization.localize(str);
		}
		pUnShortenedText = str;

		rawText = str;
		Init();

		unShortenedText = str;


		guitext.text = str;
		// Read back from the GUIText so that blinking and shortening restore exactly what the
		// GUIText holds.
		unShortenedText = guitext.text;

		FormatGUIText();
	}



	//This is for manual setting from code
	public void SetTheText(string str)
	{
		SetTextForReal(str);
	}

	//This is used as SendMessage receiver for the BroadcastType in the scripts right panel.
	public void SetText(string str)
	{
		// This check, repeated in SetText2 to SetText6, lets several coaches on one object answer
		// separate broadcast messages.
		if (broadcastReceived == BroadcastType.SetText)
			SetTextForReal(str);
	}
	public void SetText2(string str)
	{
		if (broadcastReceived == BroadcastType.SetText2)
			SetTextForReal(str);
	}
	public void SetText3(string str)
	{
		if (broadcastReceived == BroadcastType.SetText3)
			SetTextForReal(str);
	}
	public void SetText4(string str)
	{
		if (broadcastReceived == BroadcastType.SetText4)
			SetTextForReal(str);
	}
	public void SetText5(string str)
	{
		if (broadcastReceived == BroadcastType.SetText5)
			SetTextForReal(str);
	}
	public void SetText6(string str)
	{
		if (broadcastReceived == BroadcastType.SetText6)
			SetTextForReal(str);
	}


	//Blinkin Text

	public float blinkRate = 0f;
	/// <summary>
	/// Real time of the last blink toggle; a blinkRate of 0 or less turns blinking off.
	/// </summary>
	private float blinkStamp;
}
