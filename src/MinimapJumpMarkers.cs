/*
 * Draws a Vectrosity line that replays the track's recorded best jumps across the minimap, turning
 * airborne points white, and labels each long enough jump with its airtime. The build runs from a
 * one-second timer when displayOnStart is set, and otherwise from the HighwayBuilt_LateOne event.
 * It allocates the line and one label clone per recorded best jump, then starts TimedUpdate, which
 * calls UpdateTimed about 30 times a second while the component stays enabled. Each update adds a
 * point, advances songProgress and skips quickly over stretches without a best jump. GameplayEnd
 * disables the component, and OnDisable then destroys the line and hides the labels.
 */
using UnityEngine;
using System.Collections;
using System.Globalization;

public class MinimapJumpMarkers : MonoBehaviour {

	/// <summary>
	/// Fraction of the song added per point, so a full pass takes 1000 steps, or one step per line
	/// slot when the line has fewer slots. It also converts
	/// steps to seconds: in a 200 s song, 5 airborne steps give 200 × 0.001 × 5 = 1.0 s.
	/// </summary>
	float tickSpeed = 0.001f;
	
	public MinimapTexture minimap;	
	public float jumpHeightScaler; // story a ring in terms of height, this is for scaling them back down again
	
	public Color colorNormal; 
	public Color colorJump; 	

	TrackServer.Node[] rings;
	
	/// <summary>
	/// The vertical range used to normalise heights; UpdateTimed refreshes it from the minimap on
	/// every call.
	/// </summary>
	float maxY;
	float minY;
	/// <summary>
	/// Progress from 0 to 1 of the next point; it wraps to 0 after a full pass.
	/// </summary>
	float songProgress; 
	/// <summary>
	/// Next slot in line. It is clamped to the last slot, so once a pass has more steps than slots,
	/// later points overwrite that slot.
	/// </summary>
	int lineIndex; 

	public bool displayOnStart = false;

	//**** AIR TIME ****
	public GameObject headingText;
	public GameObject airTimeTextPrefab; //used to create clones of this in UpdateTimed
	public Camera airTimeTextCamera;
	/// <summary>
	/// One clone per recorded best jump, handed out in order through currentAirTextClone.
	/// </summary>
	GameObject[] airTextClones;

	Vector2[] line;
	/// <summary>
	/// One colour per segment, which is one fewer than the number of points.
	/// </summary>
	Color[] lineColors; 
	
	VectorLine vectorLine;
	public Material lineMaterial;
	public float lineWidth;

	int currentAirTextClone;
	/// <summary>
	/// Number of consecutive steps whose ride height is above 0.1. It resets when an airborne run
	/// ends or a pass wraps.
	/// </summary>
	int nmConsecutiveAirborneLines;

	void Awake(){
		// we will delay intitialization and instead call build from on gameplay start 
		if (!displayOnStart){
			// These listeners are added only when displayOnStart is off; otherwise Start's Invoke
			// runs Build.
			Messenger.AddListener("GameplayEnd", OnGameplayEnd);
			Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
		}
	}

	// Use this for initialization
	void Start () {

		maxY = minimap.GetMaxY();
		minY = minimap.GetMinY();

		// create line for best and worst ride
		if (displayOnStart){
			Invoke("Build", 1f);
		}
		// higlight jumps in this song' shape (the track the player just ride)
		if (headingText != null){
			// The heading depends on the number of best jumps: none describes the shape, one uses
			// the singular and more use the plural.
			if (Highway.Instance.veryBestJumpsRecorded < 1) 
				headingText.SendMessage("SetText", "This song's track shape");
			else if (Highway.Instance.veryBestJumpsRecorded == 1) 
				headingText.SendMessage("SetText", "Try to jump here.");
			else 
				headingText.SendMessage("SetText", "Try to jump at these places");
		}
	}
	void OnDestroy(){
		// Listeners are removed under the same condition Awake used to add them.
		if (!displayOnStart){
			Messenger.RemoveListener("GameplayEnd", OnGameplayEnd);
			Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
		}
	}
	void OnDisable(){
		// Cancels a pending Build and then tears down the line and labels.
		CancelInvoke();
		HideAll();
	}	
	void HideAll(){
		// Stopping by name works because the coroutine was started by name.
		StopCoroutine("TimedUpdate");
		// destroy texture
		Vector.DestroyLine(vectorLine);
		// A null vectorLine makes UpdateTimed return early.
		vectorLine = null; 
		
		if (airTextClones == null)
			return;
		// hide points even when enabled is false
		for (var i = 0; i < airTextClones.Length; i++){
			if (airTextClones[i] != null){
				// Clones are only deactivated, not destroyed.
				airTextClones[i].active = false;
			}
		}		
	}
	
	void Build(){
		// Reuses the event handler with the highway's current rings.
		OnHighwayBuilt_LateOne(Highway.Instance.rings);
	}
	
	// Alter the build in order to draw the best and worst ring		
	void OnHighwayBuilt_LateOne(TrackServer.Node[] rings){

		// Inactive objects skip the build, so no line or clones are created for them.
		if (!gameObject.activeInHierarchy)
			return;

		Vector.SetCamera();
		float lineCenterZ = 0;      

		minimap.setMapSize();
		
		// Two points per map column: mapSize.x of 300 gives 600 points and 599 colours.
		line = new Vector2[2* (int)minimap.mapSize.x];
		lineColors = new Color[2* (int)minimap.mapSize.x  - 1];        

		tickSpeed = Mathf.Max(tickSpeed, 1f / line.Length);
		vectorLine = new VectorLine("BestJumpsLine", line, lineColors, lineMaterial, lineWidth, lineCenterZ, 2, LineType.Continuous, Joins.Fill);
		Vector.DrawLine(vectorLine);      	


		// record very best jumps
		// A reference to the GameObject of the cloned prefab;
		airTextClones = new GameObject[Highway.Instance.veryBestJumpsRecorded];

		for (var i = 0; i < Highway.Instance.veryBestJumpsRecorded; i++){
			// One label clone per best jump is created on every build.
			airTextClones[i] = Instantiate(airTimeTextPrefab) as GameObject;
		}

		// enabled is set to true so TimedUpdate's loop keeps running; GameplayEnd clears it to
		// stop the loop.
		StartCoroutine("TimedUpdate");	
		enabled = true;

	}
	/// <summary>
	/// Waits one frame, then adds up real time, which ignores timeScale, and runs UpdateTimed once
	/// for each 0.033 s elapsed. A 0.1 s frame runs it three times and carries 0.001 s forward.
	/// </summary>
	IEnumerator TimedUpdate() {
		yield return 0;
		float prevTime = Time.realtimeSinceStartup;
		float tick = 0.0f;
		while (enabled) {		
			tick += (Time.realtimeSinceStartup - prevTime);
			prevTime = Time.realtimeSinceStartup;
			while (tick > 0.033f) {//30 updates per second
				UpdateTimed();
				tick = tick - 0.033f;				
			}
			yield return 0;
		}
	}
	void OnGameplayEnd(){
		// Setting enabled to false also triggers OnDisable, which hides everything.
		enabled = false;
		CancelInvoke();
	}


	/// <summary>
	/// Writes the point at lineIndex from the ring's y plus its scaled best-jump height, normalised
	/// to minY..maxY. With minY 0, maxY 10 and y 5, the point sits at 0.5 ×
	/// honestMinimapHeightScaler × mapSize.y above mapPos.y. When maxY equals minY, the factor
	/// falls back to 1 to avoid dividing by zero. Returns the ride height so the caller can count
	/// airborne steps.
	/// </summary>
	float AddLineSegment(float songProgress, int iCurrentRing){
		float rideHeight = rings[iCurrentRing].veryBestJumps_JumpHeight;			
		float y = rings[iCurrentRing].pos.y + (jumpHeightScaler * rideHeight);			

		//this shoud work as the mins are standard here and are not calculated individually (as they are in histogram view)
		float relativeLowerPositionClamped = 1f;
		if (maxY != minY) {
			relativeLowerPositionClamped = (y - minY) / (maxY - minY);
		}

		int wOffset = (int)(songProgress * minimap.mapSize.x);

		Vector2 pos = new Vector2(wOffset + minimap.mapPos.x, (minimap.honestMinimapHeightScaler * relativeLowerPositionClamped) * minimap.mapSize.y + minimap.mapPos.y);

		// add line point
		line[lineIndex] = pos;


		// The last point has no colour slot, so it is skipped here.
		if (lineIndex < lineColors.Length){
			lineColors[lineIndex] = rideHeight > 0 ? Color.white : rings[iCurrentRing].color;
		}

		return rideHeight;
	}

	string OneDecimalPlace(string str){
		// After ToString("0.0") with a '.' separator, the string already ends in ".d" and comes
		// back unchanged. Otherwise a '.' is inserted before the last two characters.
		if (str.IndexOf('.') != str.Length - 2)
			str = str.Insert(str.Length - 2, ".");
		return str;
	}
	
	// only called when this line is a jump line
	void MarkAirTimeForJump(){
		// A label is placed only while clones remain and the run lasted at least 4 steps.
		if (currentAirTextClone < airTextClones.Length && nmConsecutiveAirborneLines >= 4){

			GameObject clone = (GameObject)airTextClones[currentAirTextClone];
			SpriteText spritetext = clone.GetComponentInChildren<SpriteText>();      
			
			// convert to string float with n decimals
			// automatically add a ".0" to milliseconds if needed
			string roundedRideTime = (Music.Instance.GetCurrentSong().DurationSeconds * tickSpeed * nmConsecutiveAirborneLines).ToString("0.0", CultureInfo.InvariantCulture);
			
			roundedRideTime = OneDecimalPlace(roundedRideTime);
			spritetext.Text = " " + roundedRideTime + "s Air";

			if (airTimeTextCamera != null)
				spritetext.renderCamera = airTimeTextCamera;

			// position: middle of the airborne part of the line
			Vector3 mid = (Vector3)line[lineIndex - nmConsecutiveAirborneLines/2];
			
			// Converts screen pixels to a space 200 units tall centred on 0, with x scaled by the
			// aspect ratio. On a 1920×1080 screen, y 810 becomes 50 and x 1440 becomes about 88.9.
			// The reference point is halfway back through the airborne run.
			mid.y = 200*(-0.5f + mid.y/Screen.height);
			float aspect = (float)(Screen.width)/Screen.height;
			mid.x = (aspect) * 200 *(-0.5f + mid.x/Screen.width); // screen.aspect changes for every screen resolution on newer mac version
			mid.z = -9.1f;
			clone.transform.position = mid;

			// Each clone is used once, and the next run starts counting from zero.
			nmConsecutiveAirborneLines = 0;
			currentAirTextClone++;
		}
		nmConsecutiveAirborneLines = 0;
	}
	
	void UpdateTimed(){
		// Nothing is drawn until the line exists and the character can jump.
		if (line == null || vectorLine == null || !CharacterManager.Instance.canJump){
			//  wait until after the first frame to create the height lines so that the cameras are in position
			return;				
		}	
		
		rings = Highway.Instance.rings;
		if (rings == null){
			Debug.LogWarning("MinimapJumpMarkers: tried to use highway.rings before it was initialized");
			return;
		}	
		maxY = minimap.GetMaxY();
		minY = minimap.GetMinY();



		// Maps progress to a ring: 2000 rings at progress 0.25 gives ring 500.
		int iLocusRingOfLastPoint = (int)(rings.Length * songProgress);

		minimap.setMapSize();

		// add to path
		if (AddLineSegment(songProgress, iLocusRingOfLastPoint) > 0.1f){
			//jump (songProgress and previous songProgress
			nmConsecutiveAirborneLines++;
		}
		else{ // no rise (We're landing or on the ground)
			// A ride height of 0.1 or less ends an airborne run and may label it; above 0.1 the
			// run count grows instead.
			MarkAirTimeForJump();
		}

		//End of path?
		int previousLineIndex = lineIndex; // store for extending line to the right
		lineIndex++;
		if(lineIndex >= line.Length){
			lineIndex = line.Length - 1; 
		}

		// On reaching 1, progress, slot and run count all restart, so the replay loops from the
		// left.
		songProgress += tickSpeed;	
		if(songProgress >= 1){
			//whole line added
			songProgress = 0;
			lineIndex = 0;
			nmConsecutiveAirborneLines = 0;
		}



		//Unrecorded?
		// when songProgress has left the predetermined loction of the next first jump, its done. 
		// goal is to add the recording of the next jump into this one in advance
		if (Game.Instance.bestJumps.Length != 0){
			// Fast-forward: while the ring at the current progress has almost no best jump (below
			// 0.01), points are added without waiting for a tick. Flat stretches appear at once
			// and the replay slows only at jumps. A pending airborne run is labelled first.
			iLocusRingOfLastPoint = (int)(rings.Length * songProgress);
			int debugloop = 0;	
			while(rings[iLocusRingOfLastPoint].veryBestJumps_JumpHeight < 0.01f){
				iLocusRingOfLastPoint = (int)(rings.Length * songProgress);

				if(nmConsecutiveAirborneLines > 0){
					MarkAirTimeForJump();
				}

				AddLineSegment(songProgress, iLocusRingOfLastPoint); 				

				previousLineIndex = lineIndex;
				lineIndex++;
				if(lineIndex >= line.Length){
					lineIndex = line.Length - 1; 
				}
				
				songProgress += tickSpeed;	
				if(songProgress >= 1){
					//whole line added
					songProgress = 0;
					lineIndex = 0;
					nmConsecutiveAirborneLines = 0;
				}

				
				//safety
				debugloop++;
				// Caps the skip at 2000 steps, two full passes at tickSpeed 0.001.
				if (debugloop > 2000){
					Logger.LogError("MinimapJumpMarkers has looped to much. breaking");
					break; // escape the while
				}
			}			
		}


		// extend line with last point
		for(int i = previousLineIndex; i < line.Length; i++)
		{
			// Fills every later slot with the last written point so the unfinished part collapses
			// onto it.
			line[i] = line[previousLineIndex];
		}		

		Vector.SetColors(vectorLine, lineColors); // change colors instead (based on jump height) or static ring-color
		Vector.DrawLine(vectorLine);
	}
}
