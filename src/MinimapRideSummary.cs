/*
 * After a ride, replays the player's recorded jump heights across the minimap as a Vectrosity line
 * and labels each landed-jump record as the replay passes its landing ring. Start invokes Build
 * after 0.5 s. Build allocates the line and one label per ScorecardFinal.jumpsLandedStats entry,
 * parented under jumpPointsText_Parent, then repeats UpdateTimed about 30 times a second. Each
 * update writes a point, advances songProgress by tickSpeed, fast-forwards across flat stretches
 * and fills the rest of the line with the last point. OnDisable destroys the line.
 */
using UnityEngine;

public class MinimapRideSummary : MonoBehaviour {

	/// <summary>
	/// Fraction of the song added per point, so a full pass takes 1000 steps, or one step per line
	/// slot when the line has fewer slots.
	/// </summary>
	float tickSpeed = 0.001f;
	
	public MinimapTexture minimap;	
	public float jumpHeightScaler; // story a ring in terms of height, this is for scaling them back down again
	
	public Color colorNormal; 
	public Color colorJump; 	
	
	TrackServer.Node[] rings;
	
	float maxY;
	float minY;
	float songProgress; 
	int lineIndex; 

	bool displayOnStart = true;
	
	//**** AIR TIME ****
	public GameObject airTimeTextPrefab; //used to create clones of this in UpdateTimed
	/// <summary>
	/// Clone i belongs to jumpsLandedStats[i]; currentAirTextClone walks both arrays together.
	/// </summary>
	GameObject[] airTextClones;
	
	Vector2[] line;
	Color[] lineColors; 
	
	VectorLine vectorLine;
	public Material lineMaterial;
	public float lineWidth;	

	public SpriteText spriteText_Heading; 
	public SpriteText spriteText_BlocksPoints; 
	public SpriteText spriteText_TrickPoints; 
	public SpriteText spriteText_FinalPoints; 
	public Transform jumpPointsText_Parent; // parent of the airtime jump texts shown beside the results


	// Use this for initialization
	void Start () {
		
		maxY = minimap.GetMaxY();
		minY = minimap.GetMinY();	
				
		Invoke("Build", 0.5f);	
	}
	void OnDisable(){
		if(vectorLine != null)
			Vector.DestroyLine(vectorLine);

		// A null line makes the repeating UpdateTimed return at its first check.
		vectorLine = null; 
	}	
	
	void Build(){
		rings = Highway.Instance.rings;	
		// Without rings, nothing is built and UpdateTimed is never scheduled.
		if (rings == null) // should never be, but has occured a few times in the past
			return;
		
		Vector.SetCamera();
		float lineCenterZ = 0;		


		minimap.setMapSize();
		
		// Two points per column, with one fewer colour than points.
		line = new Vector2[2* (int)minimap.mapSize.x];
		lineColors = new Color[2* (int)minimap.mapSize.x  - 1];	
		
		tickSpeed = Mathf.Max(tickSpeed, 1f / line.Length);
		vectorLine = new VectorLine("MyJumpsLine", line, lineColors, lineMaterial, lineWidth, lineCenterZ, 2, LineType.Continuous, Joins.Fill);
		Vector.DrawLine(vectorLine);

		
		// Labels and the timer exist only when landed-jump stats exist; otherwise the line stays
		// empty.
		if(ScorecardFinal.jumpsLandedStats != null){
			airTextClones = new GameObject[ScorecardFinal.jumpsLandedStats.Length];			
			for (var i = 0; i < ScorecardFinal.jumpsLandedStats.Length; i++){
				airTextClones[i] = Instantiate(airTimeTextPrefab) as GameObject;
				airTextClones[i].transform.parent = jumpPointsText_Parent;
			}
			
			// The first call comes after 0.2 s, then one every 0.033 s.
			InvokeRepeating("UpdateTimed", 0.2f, 0.033f);	
		}	
	}
	
	/// <summary>
	/// Heights come from recordedSurferJumpHeights indexed by ring, so that array must be at least
	/// as long as rings. The point spans the full mapSize.y without honestMinimapHeightScaler: with
	/// minY 0, maxY 20 and y 5, it sits a quarter of mapSize.y above mapPos.y.
	/// </summary>
	float AddLineSegment(float songProgress, int iCurrentRing){
		// get ring from progress		
		float rideHeight = ScorecardFinal.recordedSurferJumpHeights[iCurrentRing];			
		float y = rings[iCurrentRing].pos.y + (jumpHeightScaler * rideHeight);			
		
		//this shoud work as the mins are standard here and are not calculated individually (as they are in histogram view)
		float relativeLowerPositionClamped = (y - minY) / (maxY - minY);
		
		int wOffset = (int)(songProgress * minimap.mapSize.x);
		
		Vector2 pos = new Vector2(wOffset + minimap.mapPos.x, relativeLowerPositionClamped * minimap.mapSize.y + minimap.mapPos.y);
		
		// add line point
		line[lineIndex] = pos;


		if (lineIndex < lineColors.Length){
			lineColors[lineIndex] = ScorecardFinal.recordedSurferJumpHeights[iCurrentRing] > 0 ? 
				Color.white: 
				rings[iCurrentRing].color;
		}
		
		return rideHeight;
	}
	
	
	// only called when this line is a jump line
	void MarkAirTimeForJump(){
		// Nothing is done once every label has been placed.
		if (currentAirTextClone >= airTextClones.Length)
			return;

		GameObject clone = (GameObject)airTextClones[currentAirTextClone];
		SpriteText spritetext = clone.GetComponentInChildren<SpriteText>();      		 
		// Text depends on the stats. Points above 0 show thousands-separated, at size 10 above
		// 22222, 8 above 11111 and 6 otherwise: 15000 becomes "15,000 points" at size 8. Otherwise
		// potentialPoints of at least 10000 shows "epic fail", above 0 shows "crash", and anything
		// else shows empty text.
		if (ScorecardFinal.jumpsLandedStats[currentAirTextClone].pointsScored > 0){

			spritetext.Text = ScorecardFinal.jumpsLandedStats[currentAirTextClone].pointsScored.ToString("#,#") + " points";

			if (ScorecardFinal.jumpsLandedStats[currentAirTextClone].pointsScored > 22222){
				spritetext.characterSize = 10f;
			}else if (ScorecardFinal.jumpsLandedStats[currentAirTextClone].pointsScored > 11111){
				spritetext.characterSize = 8f;
			}else{
				spritetext.characterSize = 6f;
			}
		} else if (ScorecardFinal.jumpsLandedStats[currentAirTextClone].potentialPoints >= 10000){
			// too short air time, but that if they had landed correctly, it would have been at least one section worth
			spritetext.Text = "epic fail";
		}else if (ScorecardFinal.jumpsLandedStats[currentAirTextClone].potentialPoints > 0){
			// too short air time to win any points, but it was still taken
			spritetext.Text = "crash";
		}else{
			// 0 points because nothing to crash on or they just didnt jump
			spritetext.Text = ""; 
		}

		// position: current point of the line
		Vector3 mid = (Vector3)line[lineIndex];
		// The label sits at the current line point, converted to the same 200-unit-high space
		// centred on 0.
		mid.y = 200*(-0.5f + mid.y/Screen.height);		
		float aspect = (float)(Screen.width)/Screen.height;
		mid.x = (aspect) * 200 *(-0.5f + mid.x/Screen.width); // screen.aspect changes for every screen resolution on newer mac version	
		mid.z = -2.1f;
		clone.transform.position = mid;

		// Every stats entry consumes a label in order, even one with empty text.
		nmConsecutiveAirborneLines = 0;
		currentAirTextClone++;
	}
	
	/// <summary>
	/// Index into both airTextClones and jumpsLandedStats; it is never reset, so after the first
	/// pass no new labels are placed.
	/// </summary>
	int currentAirTextClone;
	int nmConsecutiveAirborneLines;
	
	void UpdateTimed(){
		// Also skipped while disabled, inactive or before the line is built.
		if (!enabled || !gameObject.active || vectorLine == null || !CharacterManager.Instance.canJump){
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

		int iLocusRingOfLastPoint = (int)(rings.Length * songProgress);
		// make sure that airtimes in the minimap are set befor leaving the for loop
		if(currentAirTextClone < airTextClones.Length && 
		   iLocusRingOfLastPoint >= ScorecardFinal.jumpsLandedStats[currentAirTextClone].landingRing){
			// Labels are taken strictly in array order. An entry whose landingRing is not yet
			// reached holds back every later one.
			MarkAirTimeForJump();
		}
		
		minimap.setMapSize();
		// determine whether the linesegment should be tinted (amount of time spent in air, and width of line will still indicate that)
		if (AddLineSegment(songProgress, iLocusRingOfLastPoint) > 0.1f){
			//jump (songProgress and previous songProgress
			nmConsecutiveAirborneLines++;
		}
		
		//End of path?
		// extend line with last point
		int previousLineIndex = lineIndex; // store for extending line to the right
		lineIndex++;
		if(lineIndex >= line.Length){
			// Clamping makes later points overwrite the last slot once a pass has more steps than
			// slots.
			lineIndex = line.Length - 1; 
		}
		
		songProgress += tickSpeed;	
		// Progress, slot and run count restart, but labels already placed stay.
		if(songProgress >= 1){
			//whole line added, reset counters
			songProgress = 0;
			lineIndex = 0;
			nmConsecutiveAirborneLines = 0;
		}		
		

		//Unrecorded?
		if (ScorecardFinal.jumpsLandedStats.Length != 0){			
			// Fast-forward: while the recorded height at the current ring is below 0.01, points
			// are added within this call. Flat stretches appear at once, and labels are still
			// placed as their landing rings pass.
			iLocusRingOfLastPoint = (int)(rings.Length * songProgress);			

			int debugloop = 0;	
			while(ScorecardFinal.recordedSurferJumpHeights[iLocusRingOfLastPoint] < 0.01f){ // songProgress has left the predetermined loction of the next first jump, its done.


				iLocusRingOfLastPoint = (int)(rings.Length * songProgress);

				if(currentAirTextClone < airTextClones.Length &&
				   iLocusRingOfLastPoint >= ScorecardFinal.jumpsLandedStats[currentAirTextClone].landingRing){
					MarkAirTimeForJump();
				}
				
				AddLineSegment(songProgress, iLocusRingOfLastPoint); 
				previousLineIndex = lineIndex;
				lineIndex++;
				if(lineIndex >= line.Length){ // if the song reaches its end
					lineIndex = line.Length - 1; 
				}
				
				songProgress += tickSpeed;	
				if(songProgress >= 1){
					songProgress = 0;
					lineIndex = 0;
					nmConsecutiveAirborneLines = 0;
				}
				
				//safety
				debugloop++;
				// Caps the skip at 2000 steps, two full passes at tickSpeed 0.001.
				if (debugloop > 2000){
					Logger.LogError("MinimapJumpMarkers has looped to much. breaking");
					break;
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
