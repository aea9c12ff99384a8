/*
 * Shows a ranked list of named scores as row objects instantiated under this transform. The
 * setters update liveScoreboardPlayers, re-sort it from highest to lowest score and mark it dirty.
 * A coroutine checks that flag every quarter second, then creates, updates or moves the row in
 * displayRows that shares each player's name. The first SetScore call clears any rival rows and
 * switches the board to local scores; from then on SetScoreRivals does nothing. Row positions
 * combine a top position chosen by aspect ratio, a spacing per rank and a scroll offset.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LiveScoreboard : MonoBehaviour 
{
	public class LiveScoreboardPlayer
	{
		public string name;
		public string displayName;
		
		public uint score;
		public string displayScore;

    public Texture2D tex;
    
    public bool isSpecial;
	}

	
	/// <summary>
	/// A struct, so a copy taken from displayRows must be stored back after changes, as
	/// UpdateScoreDisplay does.
	/// </summary>
	struct DisplayRow
	{
		public uint score;
		public string displayScore;
		
		public int currentRank;
	
		public GameObject go;
		public Renderer avatarRenderer;
		public Renderer backgroundRenderer;
	}

	public GameObject scoreboardRow;
	
	public Vector3 topRowPos;
	public Vector3 rowSpacing;
	public Vector3 topRowPos_16x10;
	private Vector3 topRowPos_Real;
	
	public List<LiveScoreboardPlayer> liveScoreboardPlayers;
	private Dictionary<string, DisplayRow> displayRows;
	
	/// <summary>
	/// Set by every score change and cleared by the coroutine after a redraw, so several changes
	/// within one quarter second cause a single update.
	/// </summary>
	private bool dirty;

	/// <summary>
	/// Starts false; the first SetScore call sets it after clearing the rival rows.
	/// </summary>
	private bool usingForLocalScores;
	
	private static LiveScoreboard s_Instance;
	/// <summary>
	/// Finds and caches the scene's LiveScoreboard on first access; when none exists it returns
	/// null, and the warning is logged only in the editor.
	/// </summary>
	public static LiveScoreboard instance
	{
	  get
	  {
	    if ( s_Instance == null )
	    {
	      s_Instance = FindObjectOfType( typeof(LiveScoreboard) ) as LiveScoreboard;
	      if ( s_Instance == null && Application.isEditor )
	      {
	        Debug.LogWarning("Could not locate a LiveScoreboard object. You should have exactly one LiveScoreboard in the scene.");
	      }
	    }
	    return s_Instance;
	  }
	}
	
	/// <summary>
	/// Same lookup as instance without the warning, so callers can test whether a board exists
	/// without logging.
	/// </summary>
	public static bool Exists()
	{
	  if ( s_Instance == null)
	  {
	    s_Instance = FindObjectOfType( typeof(LiveScoreboard) ) as LiveScoreboard;
	  }
	  return s_Instance != null;
	}
	
	void Start()
	{
		topRowPos_Real = topRowPos;

		// Aspect ratios up to 1.688 use the 16:10 position: 16:10 is 1.6 and takes it, while 16:9,
		// at about 1.778, keeps topRowPos.
		if ((float)Screen.width / (float)Screen.height <= 1.688f)
		{
			topRowPos_Real = topRowPos_16x10;
		}

		displayRows = new Dictionary<string, DisplayRow>();
		liveScoreboardPlayers = new List<LiveScoreboardPlayer>();
		// The loop runs only while the component is enabled and exits after a wait once enabled is
		// false.
		StartCoroutine(LoopUpdateScoreDisplay());
	}
	
	private void SortLiveScoreboardPlayers()
	{
		// Compares lsp2 to lsp1, so the list is in descending score order and each list index
		// equals the display rank, with 0 at the top.
		liveScoreboardPlayers.Sort(delegate(LiveScoreboardPlayer lsp1, LiveScoreboardPlayer lsp2) { return lsp2.score.CompareTo(lsp1.score); } );
	}
	
	public void SetScore(string competitorName, uint competitorScore)
	{
		SetScore(competitorName, competitorScore, null, null, false, null);
	}

	/// <summary>
	/// Set the score
	/// </summary>
	/// <param name="displayScore">What we want the score text to say. If this value is null or empty string, it shows competitorScore value instead. </param>
	public void SetScore(string competitorName, uint competitorScore, string displayScore, string displayName = null, bool isSpecial = false, Texture2D avatar = null)
	{
		// The first local score wipes all rival state: the player list is cleared, and each row
		// object is deactivated and destroyed before the dictionary is emptied.
		if(!usingForLocalScores)
		{
			liveScoreboardPlayers.Clear();
			foreach(var player in displayRows)
			{
				player.Value.go.SetActive(false);
				Destroy(player.Value.go);
			}
			displayRows.Clear();
			usingForLocalScores = true;
		}
		SetScoreReal(competitorName, competitorScore, displayScore, displayName, isSpecial, avatar);
	}

	public void SetScoreRivals(string competitorName, uint competitorScore, string displayScore, string displayName = null, bool isSpecial = false, Texture2D avatar = null)
	{
		if(!usingForLocalScores)
		{
			
			SetScoreReal(competitorName, competitorScore, displayScore, displayName, isSpecial, avatar);
		}
	}

	private void SetScoreReal(string competitorName, uint competitorScore, string displayScore, string displayName = null, bool isSpecial = false, Texture2D avatar = null)
	{
		if(string.IsNullOrEmpty(displayScore))
		{
			// The "#,#" format turns 0 into an empty string, so zero is written out as "0"; other
			// values get group separators, for example 1234567 becomes 1,234,567 in a culture that
			// uses commas.
			displayScore = (competitorScore != 0) ? competitorScore.ToString("#,#") : "0";
		}

		if(string.IsNullOrEmpty(displayName))
		{
			displayName = competitorName;
		}
		
		bool found = false;
		
		// Players are matched by competitorName, so a repeated name updates that entry, including
		// replacing its avatar with the new argument even when that is null.
		for(int i = 0; i < liveScoreboardPlayers.Count; ++i)
		{
			if(liveScoreboardPlayers[i].name == competitorName)
			{
				liveScoreboardPlayers[i].displayName = displayName;
		
				liveScoreboardPlayers[i].score = competitorScore;
				liveScoreboardPlayers[i].displayScore = displayScore;

				liveScoreboardPlayers[i].tex = avatar;
				liveScoreboardPlayers[i].isSpecial = isSpecial;

				found = true;
				break;
			}
		}
		
		if (!found)
		{
			LiveScoreboardPlayer player = new LiveScoreboardPlayer();
			player.name = competitorName;
			player.displayName = displayName;
			
			player.score = competitorScore;
			player.displayScore = displayScore;

			player.tex = avatar;
			player.isSpecial = isSpecial;

			liveScoreboardPlayers.Add(player);
		}
		
		SortLiveScoreboardPlayers();
		dirty = true;
	}
	
	private void UpdateDisplayRowTextScore(DisplayRow dr, bool transitionSlowly)
	{
		dr.go.BroadcastMessage("SetText2", dr.displayScore);
	}
	
	private void MoveDisplayRowToRank(DisplayRow dr, bool transitionSlowly)
	{
    // offset is ScoreHudOffset times the number of extra note lines; for example,
    // ScoreNoteLastLineCount 3 and ScoreHudOffset 0.05 give 0.1. textOffset is then set to (0,
    // -offset) whenever its y differs, so rows are placed with that scroll offset.
    int lines = AS2.Globals.ScoreNoteLastLineCount-1;
    float offset = AS2.Globals.ScoreHudOffset * (float)lines;
    if(textOffset.y > (offset*-1.0f) ||  textOffset.y < (offset*-1.0f) ) {
      textOffset = new Vector3(0.0f, offset*-1.0f);
    }
    // Rank 0 sits at the top position and each lower rank adds one rowSpacing, so rank 2 is the
    // top position plus twice the spacing, shifted by the offset.
    Vector3 pos = textOffset+ topRowPos_Real + rowSpacing * (float)dr.currentRank ;
		
		if(!transitionSlowly)
		{
			dr.go.transform.localPosition = pos;
		}
		else
		{
			float timeToTake = 0.4f;
      
      // Slow moves tween in local space over 0.4 seconds with an exponential ease-out, so rank
      // changes slide rather than jump.
      iTween.MoveTo(dr.go, iTween.Hash("easetype", iTween.EaseType.easeOutExpo, "x", pos.x, "y", pos.y, "z", pos.z, "time", timeToTake, "isLocal", true));
		}
	}

  /// <summary>
  /// Moves every row by -offset in y relative to where it is now, so each call shifts the rows
  /// further; textOffset is not changed.
  /// </summary>
  public void AddNewOffsetToAllRivals()
  {
    foreach (var item in displayRows)
    {
      int lines = AS2.Globals.ScoreNoteLastLineCount-1;
      float offset = AS2.Globals.ScoreHudOffset * (float)lines;
      Vector3 pos = new Vector3(0.0f, offset*-1.0f)+ item.Value.go.transform.localPosition;
      iTween.MoveTo(item.Value.go, iTween.Hash("easetype", iTween.EaseType.easeOutExpo, "x", pos.x, "y", pos.y, "z", pos.z, "time", 0.4f, "isLocal", true));
    }
  }
	
	private void UpdateScoreDisplay()
	{
		DisplayRow row = new DisplayRow();

		Newtonsoft.Json.Linq.JObject boardColorData = null;
    AS2.Globals.TryGetResource<Newtonsoft.Json.Linq.JObject>("boardColor", out boardColorData);
		
		for(int i = 0; i < liveScoreboardPlayers.Count; ++i)
		{
			// Existing rows get new score text and slide only when their rank changed; the updated
			// copy is written back so the next comparison sees the new rank.
			if(displayRows.TryGetValue(liveScoreboardPlayers[i].name, out row))
			{
				row.score = liveScoreboardPlayers[i].score;
				row.displayScore = liveScoreboardPlayers[i].displayScore;
				UpdateDisplayRowTextScore(row, true);
				
				if(row.currentRank != i)
				{
					row.currentRank = i;
					MoveDisplayRowToRank(row, true);
				}
				
				displayRows[liveScoreboardPlayers[i].name] = row;
			}
			else
			{
				row.score = liveScoreboardPlayers[i].score;
				row.displayScore = liveScoreboardPlayers[i].displayScore;
				row.currentRank = i;
		
				row.go = GameObject.Instantiate(scoreboardRow) as GameObject;
				row.go.transform.parent = transform;

        Transform avatarTr = row.go.transform.Find("Avatar");
				if(avatarTr != null)
				{
					row.avatarRenderer = avatarTr.gameObject.GetComponent<Renderer>();

					if(liveScoreboardPlayers[i].tex != null)
					{
						row.avatarRenderer.material.mainTexture = liveScoreboardPlayers[i].tex;
					}
					else
					{
						row.avatarRenderer.enabled = false;
					}
				}
        
        Transform backgroundTr = row.go.transform.Find("Background");
				if(backgroundTr != null)
				{
					row.backgroundRenderer = backgroundTr.gameObject.GetComponent<Renderer>();
					if(liveScoreboardPlayers[i].isSpecial)
          {
            // Special rows get an opaque black background.
            row.backgroundRenderer.material.color = new Color(0.0f, 0.0f, 0.0f, 1.0f);
          }
				}
				
        // boardColor is a JSON object keyed by player name, each entry holding a color with r, g
        // and b from 0 to 255 that are divided by 255. For special rows the colour is looked up by
        // the local Steam id instead of the row's name. Styling applies only when the row is
        // special or its name has an entry.
        if(liveScoreboardPlayers[i].isSpecial || (boardColorData != null && boardColorData[liveScoreboardPlayers[i].name] != null))
        {
          // style fonts for the special folks
          Transform t = row.go.transform.Find("Text_Name");
          if(t != null)
          {
            GUIText txt = t.gameObject.GetComponentInChildren<GUIText>();
            if(txt != null)
            {
              // When scoreboard colours are blocked, special rows are still made bold through the
              // last branch, while saved colours are skipped.
              if(!Game.Instance.settings.blockScoreboardColors &&   liveScoreboardPlayers[i].isSpecial && boardColorData != null && boardColorData[SteamUserFriends.instance.steamid.ToString()] != null)
              {
                // bold and color the font when it's us.
                txt.fontStyle = FontStyle.Bold;
                Newtonsoft.Json.Linq.JToken clr = boardColorData[SteamUserFriends.instance.steamid.ToString()]["color"];
                txt.color = new Color((float)clr["r"]/255.0f, (float)clr["g"]/255.0f, (float)clr["b"]/255.0f);
              }
              else if(!Game.Instance.settings.blockScoreboardColors && boardColorData != null && boardColorData[liveScoreboardPlayers[i].name] != null)
              {
                // if they have a saved color in boardColor then use that. 
                Newtonsoft.Json.Linq.JToken clr = boardColorData[liveScoreboardPlayers[i].name]["color"];
                txt.color = new Color((float)clr["r"]/255.0f, (float)clr["g"]/255.0f, (float)clr["b"]/255.0f);
              }
              else if(liveScoreboardPlayers[i].isSpecial)
              {
                // bold them.
                txt.fontStyle = FontStyle.Bold;
              }
            }
          }
        }
				
				row.go.BroadcastMessage("SetText", liveScoreboardPlayers[i].displayName);
				UpdateDisplayRowTextScore(row, false);
		
				// New rows are placed at once rather than tweened, since they have no earlier
				// position to slide from.
				displayRows.Add(liveScoreboardPlayers[i].name, row);
				
				MoveDisplayRowToRank(row, false);
			}
		}
	}
    
  [System.NonSerialized]
  Vector3 textOffset;
  /// <summary>
  /// Turning the scroll on sets textOffset to (0, -offset), and turning it off sets it to zero;
  /// MoveDisplayRowToRank reads the value the next time rows are positioned.
  /// </summary>
  public void setScroll(bool on)
  {
    int lines = AS2.Globals.ScoreNoteLastLineCount-1;
    float offset = AS2.Globals.ScoreHudOffset * (float)lines;
    if(on)
    {
      textOffset = new Vector3(0.0f, offset*-1.0f);
    }
    else
    {
      textOffset = new Vector3(0,0);
    }
  }
	
	private IEnumerator LoopUpdateScoreDisplay()
	{
		while(enabled)
		{
			// Because of the quarter-second polling, score changes appear after a delay of up to
			// that long.
			yield return new WaitForSeconds(0.25f / 1.0f);

      if(dirty)
      {
        UpdateScoreDisplay();
        
        dirty = false;
      }
		}
	}
}
