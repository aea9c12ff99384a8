/*
 * Lays GUITextCoach texts out in a row. Each text is placed after the measured width of the one
 * before it plus space, and when combinedMaxWidth is set, the last text is limited to the pixels
 * left over. The layout is skipped while the game runs at a time scale of 0.5 or more, and with
 * fewer than two texts.
 */
using UnityEngine;

public class GUITextCoachComposer : MonoBehaviour
{
	public GUITextCoach[] texts;
	public float space;
	public float combinedMaxWidth;





	void LateUpdate()
	{
		if(Game.Instance.gameIsRunning && Time.timeScale >= 0.5f)
			return;



		float scale = 1f / 0.0028125f;


		if(texts == null || texts.Length <= 1)
			return;

		float theX = 0f; 
		
		theX += texts[0].GetTextWorldWidth() * scale;
		theX += space;


		float usedPixWidth = texts[0].GetPixelWidth();
		for(int t = 1; t < texts.Length; t++)
		{
			Vector3 pos = texts[t].transform.localPosition;
			texts[t].transform.localPosition = new Vector3(theX, pos.y, pos.z);



			// The last text gets the combined width scaled to the screen, minus the pixel widths
			// of the texts before it.
			if(combinedMaxWidth > 0 && (t == texts.Length - 1))
			{

				float pixScale = AspectUtility.screenHeight / texts[t].baselineRez.y;
				int maxBaselineWidth = Mathf.RoundToInt(combinedMaxWidth * pixScale);

				texts[t].SetMaxPixelWidth(maxBaselineWidth - usedPixWidth);
			}

			usedPixWidth += texts[t].GetPixelWidth();


			theX += scale * texts[t].GetTextWorldWidth();

			theX += space;
		}

	}

}
