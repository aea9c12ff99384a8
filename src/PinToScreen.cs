/*
 * Keeps an object at a chosen screen corner, edge midpoint or center as seen by the assigned
 * camera, plus a world-space offset, while keeping its own depth. It places itself once in Awake
 * and afterwards only while the game is not running or the time scale is below 0.5, as it is
 * during pause.
 */
using UnityEngine;

public class PinToScreen : MonoBehaviour {

	public enum PinMode
	{
		LeftTop,
		LeftMiddle,
		LeftBottom,
		RightTop,
		RightMiddle,
		RightBottom,
		CenterTop,
		CenterMiddle,
		CenterBottom
	}

	/// <summary>
	/// Selects which of the nine screen anchor points Reposition uses.
	/// </summary>
	public PinMode pinMode = PinMode.LeftMiddle;
	/// <summary>
	/// Added in world units after conversion, so it does not scale with screen size.
	/// </summary>
	public Vector2 worldOffset;

	public Camera camera;

	void Awake()
	{
		Reposition();
	}

	void Update () 
	{
		// Skipped during normal play, so the object stays put while the game runs at full speed.
		if (!Game.Instance.gameIsRunning || Time.timeScale < 0.5f)
		{
			Reposition();
		}
	}

	private void Reposition()
	{
		// Screen points are converted at depth 0, so this z is restored afterwards to keep the
		// object's depth.
		float z = this.transform.position.z;
		Vector3 pos = new Vector3();
		Vector3 screenCoordOffset = new Vector3();
		switch (this.pinMode)
		{
		case PinMode.LeftTop:
			pos = camera.ScreenToWorldPoint(new Vector3(0f, AspectUtility.screenHeight, 0f));
			screenCoordOffset = new Vector3(0f, AspectUtility.screenHeight, 0f);
			break;
		case PinMode.LeftMiddle:
			pos = camera.ScreenToWorldPoint(new Vector3(0f, AspectUtility.screenHeight / 2f, 0f));
			screenCoordOffset = new Vector3(0f, AspectUtility.screenHeight / 2f, 0f);
			break;

		case PinMode.LeftBottom:
			pos = camera.ScreenToWorldPoint(new Vector3(0f, 0f, 0f));
			screenCoordOffset = new Vector3(0f, 0f, 0f);
			break;

		case PinMode.RightTop:
			pos = camera.ScreenToWorldPoint(new Vector3((float)AspectUtility.screenWidth, (float)AspectUtility.screenHeight, 0f));
			screenCoordOffset = new Vector3((float)AspectUtility.screenWidth, (float)AspectUtility.screenHeight, 0f);
			break;

		case PinMode.RightMiddle:
			pos = camera.ScreenToWorldPoint(new Vector3((float)AspectUtility.screenWidth, AspectUtility.screenHeight / 2f, 0f));
			screenCoordOffset = new Vector3((float)AspectUtility.screenWidth, AspectUtility.screenHeight / 2f, 0f);
			break;

		case PinMode.RightBottom:
			pos = camera.ScreenToWorldPoint(new Vector3((float)AspectUtility.screenWidth, 0f, 0f));
			screenCoordOffset = new Vector3((float)AspectUtility.screenWidth, 0f, 0f);
			break;

		case PinMode.CenterTop:
			pos = camera.ScreenToWorldPoint(new Vector3(AspectUtility.screenWidth / 2f, (float)AspectUtility.screenHeight, 0f));
			screenCoordOffset = new Vector3(AspectUtility.screenWidth / 2f, (float)AspectUtility.screenHeight, 0f);
			break;

		case PinMode.CenterMiddle:
			pos = camera.ScreenToWorldPoint(new Vector3(AspectUtility.screenWidth / 2f, AspectUtility.screenHeight / 2f, 0f));
			screenCoordOffset = new Vector3(AspectUtility.screenWidth / 2f, AspectUtility.screenHeight / 2f, 0f);
			break;

		case PinMode.CenterBottom:
			pos = camera.ScreenToWorldPoint(new Vector3(AspectUtility.screenWidth / 2f, 0f, 0f));
			screenCoordOffset = new Vector3(AspectUtility.screenWidth / 2f, 0f, 0f);
			break;
		}

		Vector3 aspectAdjustment = new Vector3(AspectUtility.xOffset, AspectUtility.yOffset, 0f);

		// Shifts the anchor by the AspectUtility offsets before converting. For example,
		// RightMiddle on a 1600x900 area with xOffset 160 and yOffset 0 converts screen point
		// (1760, 450).
		screenCoordOffset = screenCoordOffset + aspectAdjustment;

		pos = camera.ScreenToWorldPoint(screenCoordOffset);

		pos.z = z;
		// For example, a worldOffset of (0.5, -1) moves the converted point half a unit right and
		// one unit down.
		pos.x += this.worldOffset.x;
		pos.y += this.worldOffset.y;
		this.transform.position = pos;
	}
}
