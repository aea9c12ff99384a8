/*
 * Colours one shader colour (colorName, "_Color" if unset) of a material every frame: the material
 * given, or the one on targetGo's renderer. The colour is a block colour, the track colour (plain,
 * inverted or smoothed), a blend of baseColor and baseColor2 by the music's intensity, or baseColor,
 * times colorScaler. The scaler, and a float shader property if asked, can range between their from
 * and to values with the intensity, with block impacts (a pulse at each collected block) or with the
 * size of the last match carried into a jump. staticAlpha, when 0 or more, fixes the alpha.
 */
using UnityEngine;

public class SetMaterialColor : MonoBehaviour
{
	public enum ColorMode { blockColor, inverseTrackColor, trackColor, smoothTrackColor, lerpColors, baseColor }

	public string colorName;
	public GameObject targetGo;
	public Material materialTarget;
	public ColorMode colorMode = ColorMode.trackColor;
	public int blockType;
	public Color baseColor = Color.white;
	public Color baseColor2 = Color.white;
	public bool scaleWithImpacts;
	public bool scaleWithMatchSize;
	public bool rangeColorScalerByIntensity;
	public float colorScaler = 1f;
	public float colorScalerFrom = 1f;
	public float colorScalerTo = 1f;
	public bool setFloatProperty;
	public string floatProperty;
	public float floatPropertyFrom;
	public float floatPropertyTo = 1f;
	public float staticAlpha = -1f;

	private float impact;
	private float matchSize;

	void OnEnable()
	{
		Messenger<int, int, Vector3>.AddListener("TrafficCollected", OnTrafficCollected);
		Messenger<int>.AddListener("Jumped_NumMatchedCells", OnJumpedNumMatchedCells);
	}

	void OnDisable()
	{
		Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", OnTrafficCollected);
		Messenger<int>.RemoveListener("Jumped_NumMatchedCells", OnJumpedNumMatchedCells);
	}

	void OnTrafficCollected(int type, int lane, Vector3 pos)
	{
		impact = 1f;
	}

	void OnJumpedNumMatchedCells(int cells)
	{
		CharacterManager cm = CharacterManager.Instance;
		matchSize = Mathf.Clamp01(cells / (float)Mathf.Max(1, cm.puzzleRows * cm.puzzleCols));
	}

	void Update()
	{
		if (materialTarget == null && targetGo != null)
		{
			Renderer r = targetGo.GetComponent<Renderer>();
			if (r != null)
			{
				materialTarget = r.material;
			}
		}
		if (materialTarget == null || Highway.Instance.rings == null)
		{
			return;
		}
		impact = Mathf.Max(0f, impact - Time.deltaTime * 2f);

		float t = -1f;
		if (rangeColorScalerByIntensity) t = Highway.Instance.GetCurrentIntensity();
		else if (scaleWithImpacts) t = impact;
		else if (scaleWithMatchSize) t = matchSize;
		float scaler = t >= 0f ? Mathf.Lerp(colorScalerFrom, colorScalerTo, t) : colorScaler;

		Color c;
		switch (colorMode)
		{
			case ColorMode.blockColor: c = GlobalColors.GetBlockColorFromColorID(blockType); break;
			case ColorMode.inverseTrackColor: c = GlobalColors.HighwayColorInverse; break;
			case ColorMode.smoothTrackColor: c = GlobalColors.HighwayColorSmooth; break;
			case ColorMode.lerpColors: c = Color.Lerp(baseColor, baseColor2, Highway.Instance.GetCurrentIntensity()); break;
			case ColorMode.baseColor: c = baseColor; break;
			default: c = GlobalColors.HighwayColor; break;
		}
		float alpha = staticAlpha >= 0f ? staticAlpha : c.a;
		c *= scaler;
		c.a = alpha;
		materialTarget.SetColor(string.IsNullOrEmpty(colorName) ? "_Color" : colorName, c);

		if (setFloatProperty && !string.IsNullOrEmpty(floatProperty))
		{
			materialTarget.SetFloat(floatProperty, Mathf.Lerp(floatPropertyFrom, floatPropertyTo, t >= 0f ? t : 1f));
		}
	}
}
