/*
 * Draws the player's live path across the minimap as a Vectrosity line and moves this object to
 * the newest point as a position marker. GameplayStart schedules Build 1.5 s later; Build
 * allocates one point per map column and repeats UpdateTimed every 0.2 s. Each update reads the
 * playhead ring and surfer jump height, then writes and colours the current column. It either
 * moves the marker directly or shifts the offset parent so the line scrolls. With hideInLobby set,
 * the GUITexture stays hidden until LobbyClose and the line is not drawn in the lobby.
 */
using UnityEngine;

[RequireComponent(typeof(GUITexture))]
public class MinimapMarker : MonoBehaviour {

	public MinimapTexture minimap;	
	public Surfer surfer;
	public SurferTricks surferTricks; 
	public float jumpHeightScaler; // story a ring in terms of height, this is for scaling them back down again
	
	public Color colorNormal; 
	public Color colorJump; 	

	TrackServer.Node[] rings;
	SongSync.HighwayPosition playhead;
	float maxY;
	float minY;

	Vector2[] line;
	Color[] lineColors; 
	
	VectorLine vectorLine;
	public Material lineMaterial;
	public float lineWidth;
	
	public bool useScrollOffset = false; 
	public float minimapYOffset;
	public bool hideInLobby = false;
	
	public Transform offset; // should be this gameobjects parent, the actual line will be transformed to match f i
	
	/// <summary>
	/// In scroll mode the marker transform is set only once; later updates move offset by the
	/// change from firstPos.
	/// </summary>
	bool once = false;
	Vector3 firstPos; 

	// Use this for initialization
	void Start () {
		if (hideInLobby){
			GUITexture gui = gameObject.GetComponent<GUITexture>();
			if (gui != null)
				gui.enabled = false; 
			Messenger.AddListener("LobbyClose", OnLobbyClose);
		}
	}
	void OnLobbyClose(){
		GUITexture gui = gameObject.GetComponent<GUITexture>();
		if (gui != null)
			gui.enabled = true; 
		// Unsubscribes so re-showing happens only once.
		Messenger.RemoveListener("LobbyClose", OnLobbyClose);
	}
	void OnEnable(){
		Messenger.AddListener("GameplayStart", OnGameplayStart);
	}	
	void OnDisable(){
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		CancelInvoke();
	}
	
	void OnGameplayStart(){
		// we will start the minimap a few frames after the gameplay so that ring animation has started
		Invoke("Build", 1.5f);
	}
	
	void Build(){
		TrackServer.Node[] rings = Highway.Instance.rings;					
		// create line
		
		float lineCenterZ = 0;
		minimap.setMapSize();
		
		// One point per column: mapSize.x of 300 gives 300 points and 299 colours.
		line = new Vector2[(int)minimap.mapSize.x];
		lineColors = new Color[(int)minimap.mapSize.x - 1];
		
		if (vectorLine != null)
			Vector.DestroyLine(vectorLine);
		vectorLine = new VectorLine("ProgressLine", line, lineColors, lineMaterial, lineWidth, lineCenterZ, 2, LineType.Continuous, Joins.Fill);
		Vector.DrawLine(vectorLine);
		
		
		
		// every fifth of a second
		CancelInvoke();
		// The CancelInvoke above drops any earlier repetition, so a second GameplayStart does not
		// run UpdateTimed twice.
		InvokeRepeating("UpdateTimed", 0.2f, 0.2f);
	}
	
	
	/// <summary>
	/// The first update writes column 0 whatever the playhead says.
	/// </summary>
	bool firstUpdate = true;
	
	void UpdateTimed(){
		maxY = minimap.GetMaxY();
		minY = minimap.GetMinY();
				
		
		if (line == null)
			return;

		rings = Highway.Instance.rings;
		if (rings == null){
			Debug.LogWarning("MinimapMarker: tried to use highway.rings before it was initialized");
			return;
		}	

		playhead = SongSync.Playhead;
		
		//number between 0 and 1
		float songProgress = (float)playhead.iCurrentRing/(float)rings.Length;			
		
		// The surfer's scaled jump height is stacked on the current ring's physical height.
		float height = jumpHeightScaler*surfer.jumpHeight + rings[playhead.iCurrentRing].physicalY;	
		
		//The highest and lowest histogram height should reach the respected top and bottom
		float maxMinDif = maxY - minY;	
		float relativeLowerPosition = 1f; 

		// A range of zero or less leaves the factor at 1.
		if (maxMinDif > 0)
			relativeLowerPosition = (height-minY)/maxMinDif;		
		
		minimap.setMapSize();
		// place marker in time of song  
		int wOffset = (firstUpdate == true ? 0 : (int)(songProgress * minimap.mapSize.x));
		firstUpdate = false;

		// The column is progress times map width, so ring 500 of 2000 with mapSize.x 300 gives
		// column 75. Clamping keeps it inside the point array.
		wOffset = Mathf.Min(line.Length -1, Mathf.Max(0, wOffset));
		
		//we shifted the line to the center of the screen, so the points can no longer be calculated independently, but need to be calculated before drawing to texture
		line[wOffset] = new Vector2(wOffset + minimap.mapPos.x, (minimap.honestMinimapHeightScaler*relativeLowerPosition) * minimap.mapSize.y + minimap.mapPos.y);

		//if marker is ahead the of surfer (it happens): extend to the right with current point
		for (var i = wOffset; i < line.Length; i++)
		{
			// Copies the current point to the right so columns ahead of the playhead do not show
			// stale points.
			line[i] = line[wOffset];
		}
		
		// The last point has no colour slot; white marks a jump and otherwise the ring's colour is
		// used.
		if(wOffset < lineColors.Length)
		{
			lineColors[wOffset] = surfer.jumpHeight > 0 ? Color.white: rings[playhead.iCurrentRing].color; // if the surfer is jumping, make this point white to visualize his jump
		}
		
		// calculate offset
		float posX = line[wOffset].x / AspectUtility.screenWidth;
		// Position as a fraction of the screen, the viewport units a GUITexture's transform uses.
		float posY = line[wOffset].y / AspectUtility.screenHeight;

		//! Hack patch: setting the transform seems to turn the line into a screen-space line in Unity 5 (was previously world space in unity 4.5) so if you set it twice it will break. setting this property is also unnecessary if user has no offset
		if (useScrollOffset)
		{
			if (!once)
			{
				// The first call records where the marker was placed.
				transform.position = new Vector3(posX, posY, 0f);
				firstPos = transform.position;
				once = true;
			}

			// If the point moves from 0.2 to 0.3 of a 1000 px screen, the offset becomes −100 px.
			// This keeps the newest point where the marker started, with minimapYOffset added
			// vertically.
			float lineOffsetX = posX - firstPos.x;
			lineOffsetX *= AspectUtility.screenWidth;

			float lineOffsetY = posY - firstPos.y;
			lineOffsetY *= AspectUtility.screenHeight;

			offset.localPosition = new Vector3(-lineOffsetX, -lineOffsetY + minimapYOffset, 0.0f);
		}
		else
		{
			if (float.IsNaN(posY)) // unknown bug, seems to occur when you retry many times
			{
				Debug.LogWarning("NaN in Minimap marker");
				// A NaN y is replaced with 0 so the transform gets a valid position.
				posY = 0;
			}
			// adjust marker in time
			transform.position = new Vector3(posX, posY, 0f);
		}
		// DRAW LINE
		if ( (hideInLobby && !GameSocket.Instance.inLobby) || !hideInLobby)
		{
			// Drawing happens only when hideInLobby is off or the socket reports being outside the
			// lobby.
			Vector.SetColors(vectorLine, lineColors); // change colors instead (based on jump height) or static ring-color
			if (useScrollOffset)
			{
				// In scroll mode the line is drawn through offset so it moves with it.
				Vector.DrawLine(vectorLine, offset);
			}
			else
			{
				Vector.DrawLine(vectorLine);
			}
		}
	}
}
