/*
 * Shows a "Steam not found" message with a countdown and quits the application ten seconds after
 * Start. Awake hides the navigation frame if one exists, and Update refreshes the text every tenth
 * of a second of real time.
 */
using UnityEngine;
public class alphadump : MonoBehaviour {
	public GUIText guiText; //in editor we pass this
	float startTime;
	
	void Awake() {
		if (NavFrame.instance != null) {
			NavFrame.instance.gameObject.SetActive(false);
		}
	}
	
	// Use this for initialization
	void Start () {
		startTime = Time.realtimeSinceStartup;	
		prevFrameTime = Time.realtimeSinceStartup;
	}
	
	float ticker = 0.0f;
	float prevFrameTime = 0.0f;
		void Update() {
		float frameDisplacement = Time.realtimeSinceStartup-prevFrameTime;
		ticker += frameDisplacement;
		prevFrameTime = Time.realtimeSinceStartup;
		if (ticker > 0.1f) {
			ticker = 0;
			// The countdown is 10 minus the seconds since Start, so 3.2 s in it shows 6.8. Once
			// past 10 s, Quit is called instead of adding the number.
			float diff = Time.realtimeSinceStartup-startTime;
			string upstr = "Steam not found.\r\n\r\nPlease try restarting Steam.\r\n\r\nexiting...\r\n\r\n";
			float del = 10f-diff;
			
			if (del < 0) {
				Application.Quit();
			}   else {
				upstr += del.ToString("#.#");
			}
			
			guiText.text = upstr;
		}

	}
}
