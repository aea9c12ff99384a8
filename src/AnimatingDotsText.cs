/*
 * Makes a SpriteText show a dot string that grows by one copy every growTime seconds, wrapping to
 * empty past maxDots.
 */
using UnityEngine;

public class AnimatingDotsText : MonoBehaviour
{
	public int maxDots = 5;
	public int startingDots = 2;
	public float growTime = 0.1f;
	public string dotCharacters = ".";
	public SpriteText theText;
	
	private int dotCount;
	private float timer;
	
	private void RenderDots()
	{
		theText.text = string.Empty;
		for (int i = 0; i < dotCount; ++i)
		{
			theText.text += dotCharacters;
		}
	}
	
	// Use this for initialization
	void Start()
	{
		dotCount = startingDots;
		RenderDots();
	}
	
	// Update is called once per frame
	void Update()
	{
		timer += Time.deltaTime;
		// Loops so one long frame catches up: a 0.25 s frame with growTime 0.1 adds two dots.
		while (timer > growTime)
		{
			timer -= growTime;
			dotCount += 1;
			if (dotCount > maxDots)
			{
				dotCount = 0;
			}
			RenderDots();
		}
	}
}
