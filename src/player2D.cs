/*
 * Turns one player's jump and duck presses into a state and scores that state against the track's
 * per-ring actions. Each frame after gameplay starts, Update fetches the ring actions once and
 * reads the current ring from the song playhead. It then updates the state, lets CalculateScore
 * score every ring passed since the last frame, and hands the state to the character controller. A
 * coroutine started in Start redraws the score text twice a second.
 */
using UnityEngine;
using System.Collections;


public class player2D : MonoBehaviour {
	public string playerName = "dude";
	public AttachToHighway_Custom att;
	public JumpDuck_CharacterController dudeMecanim;
	public enum PLAYERSTATE{jumping, ducking, normal, raving};
	PLAYERSTATE playerstate = PLAYERSTATE.normal;
	public int playerNum;
	string btnJump, btnDuck;
	public JumpDuck_TrackBuilder jumpDuckBuilder;
	
	bool isJumping;
	
	public GUIText scoreText;
	
	bool[] doneCollisionTestingNode;
	
	
	int score = 0;
	int efficiency = 0;
	int prevDisplayedScore = -1;
	
	// Use this for initialization
	void Start () {
		// Player 0 reads the arrow keys, so its button names stay null. Players 1 to 3 read input
		// buttons named by this table.
		switch( playerNum ) {
			case 0:			
				btnJump = null;
				btnDuck = null;
				break;
				
			case 1:
				btnJump = "A";
				btnDuck = "B";
				break;
			
			case 2:
				btnJump = "2A";
				btnDuck = "2B";
				break;
				
			case 3:
				btnJump = "3A";
				btnDuck = "3B";
				break;
		}
		scoreText.material.color = Color.black;
		StartCoroutine( UpdateScoreDisplay() );
	}
	
	void OnEnable()
	{
		Messenger.AddListener("GameplayStart", OnGameplayStart );
	}
	
	void OnDisable()
	{
		Messenger.RemoveListener("GameplayStart", OnGameplayStart );
	}
	
	void OnGameplayStart()
	{
		
	}
	
	//call this a few times a second
	IEnumerator UpdateScoreDisplay() {
		while( true ) {
			// prevDisplayedScore starts at -1, so the first pass always writes the text, even for
			// a score of 0. After that the text is only rewritten when the score has changed.
			if( score != prevDisplayedScore )
			{
				scoreText.text = playerName + ":" + score.ToString();
				prevDisplayedScore = score;
			}
			yield return new WaitForSeconds( 0.5f ); //don't need to update every frame, so give other scripts time every frame
		}		
	}
	
	/// <summary>
	/// Returns true once the ring counts. A matching jump or duck adds to score, and staying normal
	/// on a ring that is neither adds to efficiency. A false result leaves the ring open, so
	/// CalculateScore retries it on the next frame.
	/// </summary>
	bool ScoreNode( JumpDuck_TrackBuilder.NodeAction nodeAction )
	{
		if( ( nodeAction == JumpDuck_TrackBuilder.NodeAction.jump && playerstate == PLAYERSTATE.jumping )
		|| (nodeAction == JumpDuck_TrackBuilder.NodeAction.duck && playerstate == PLAYERSTATE.ducking  ) )
		{
			score++;//our score is based on the ring just behind us
			return true; //is already scored
		}
		else if( nodeAction != JumpDuck_TrackBuilder.NodeAction.jump && nodeAction != JumpDuck_TrackBuilder.NodeAction.duck && playerstate == PLAYERSTATE.normal ){
			efficiency++;
			return true; //is already scored
		}
		return false; //not yet scored.
	}
	
	bool hasFinishedScoringPrevRing = false;
	int iPrevRing;
	int iCurrentRing;
	JumpDuck_TrackBuilder.NodeAction[] nodeActions = null;
	
	void CalculateScore()
	{
		if( nodeActions == null ) //wait until the array is filled.
			return;
		// Retries the last ring until it scores, then scores each newer ring exactly once.
		// Example: with iPrevRing 3 and iCurrentRing 5, rings 4 and 5 are scored, and only ring
		// 5's result decides whether it gets retried.
		if( hasFinishedScoringPrevRing == false )
		{
			hasFinishedScoringPrevRing = ScoreNode( nodeActions[iPrevRing] );
		}
		while( iPrevRing < iCurrentRing)
		{
			iPrevRing++;
			hasFinishedScoringPrevRing = ScoreNode( nodeActions[iPrevRing] );
		}
		
	}
	
	
	bool jumpButtonDown = false;
	bool duckButtonDown = false;
	
	JumpDuck_TrackBuilder.NodeAction currentNode;
	
	bool currentStateHasSucceeded = false; //this prevents you from having a state end early and then start up again if you're still holding it.
	
	public void Update()
	{		
		if( Game.Instance.gameplayStarted == false )
				return;
		
		if( nodeActions == null ) {
			nodeActions = jumpDuckBuilder.GetNodeActions();
		}
		
		
		iCurrentRing = SongSync.Playhead.iCurrentRing;
		currentNode = nodeActions[iCurrentRing];
		
		
		
		if( playerNum == 0 ? Input.GetKeyDown( KeyCode.UpArrow ) : Input.GetButtonDown( btnJump ) ) //detect when arrow key or button is pressed
		{
			// A fresh press always takes over the state and clears currentStateHasSucceeded, so
			// pressing duck while jump is held switches to ducking.
			jumpButtonDown = true;
			playerstate = PLAYERSTATE.jumping;
			currentStateHasSucceeded = false;
			
		}
		if( playerNum == 0 ? Input.GetKeyUp( KeyCode.UpArrow) : Input.GetButtonUp( btnJump ) ) //detect when arrow key or button is released
		{
			jumpButtonDown = false;

		}
		if( playerNum == 0 ? Input.GetKeyDown( KeyCode.DownArrow ) : Input.GetButtonDown( btnDuck ) ) //detect when arrow key or button is pressed
		{
			duckButtonDown = true;
			playerstate = PLAYERSTATE.ducking;
			currentStateHasSucceeded = false;
		}
		if( playerNum == 0 ? Input.GetKeyUp( KeyCode.DownArrow ) : Input.GetButtonUp( btnDuck ) ) //detect when arrow key or button is released
		{
			duckButtonDown = false;
		}
		
		// While the button is held, the state lasts until the player has been on a matching ring
		// once and then reaches a non-matching one. It then drops to normal and needs a new press.
		// Example: holding jump across the rings none, jump, jump, none stays jumping through the
		// jump rings and ends on the last none.
		if( playerstate == PLAYERSTATE.jumping )
		{			
			if( jumpButtonDown == false )
			{
				playerstate = PLAYERSTATE.normal;
				
			}
			else
			{
				if( currentStateHasSucceeded ) //if you've already gone ahead once.
				{
					if( currentNode != JumpDuck_TrackBuilder.NodeAction.jump ) {
						playerstate = PLAYERSTATE.normal;
					}
				}
				else //if you haven't been to an ok state yet
				{
					if( currentNode == JumpDuck_TrackBuilder.NodeAction.jump )
					{	
						currentStateHasSucceeded = true;						
					}
				}
			}
		}
		else if( playerstate == PLAYERSTATE.ducking )
		{
			if( duckButtonDown == false )
			{
				playerstate = PLAYERSTATE.normal;
			}
			else 
			{
				if( currentStateHasSucceeded ) //if you've already gone ahead once.
				{
					if( currentNode != JumpDuck_TrackBuilder.NodeAction.duck ) {
						playerstate = PLAYERSTATE.normal;
					}
				}
				else //if you haven't been to an ok state yet
				{
					if( currentNode == JumpDuck_TrackBuilder.NodeAction.duck )
					{	
						currentStateHasSucceeded = true;						
					}
				}
			}
		}
		
		CalculateScore();
	
		dudeMecanim.SetState( playerstate );
		dudeMecanim.UpdateManual();
		
		
	}
}
