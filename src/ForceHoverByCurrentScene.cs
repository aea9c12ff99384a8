/*
 * Keeps a menu or tab button in its forced hover state when the scene or board it stands for is
 * the current one. The match is either a listed scene build index or, when no list is set, a
 * specialTest key checked against the leaderboard's or social board's current tab. Update
 * re-evaluates every frame outside gameplay using Application.loadedLevel. A
 * "PendingSceneChangeAlert" message evaluates the incoming scene at once, then skips the next two
 * Update evaluations so the level index doesn't overwrite that result. The same match result also
 * sets an optional child object's active state and the bold style of the button's text.
 */
using UnityEngine;

[ AddComponentMenu( "Cosmos/Utility/ForceHoverByCurrentScene" ) ]
public class ForceHoverByCurrentScene : MonoBehaviour
{
	/// <summary>
	/// When this holds any entries, the specialTest branch is never reached, even if no entry
	/// matches.
	/// </summary>
	public int[] ForcedHoverScenes;
	public bool boldGUITextOnForce = true;
	/// <summary>
	/// Picks one case of the switch in DoIt; an empty or unknown key leaves valid false, so the
	/// button is un-forced.
	/// </summary>
	public string specialTest;
	public GameObject toggledChild_Optional;
	/// <summary>
	/// Filled lazily from the grandparent the first time a leaderboard key is evaluated; the tab
	/// test itself reads the static Leaderboard.currentTab.
	/// </summary>
	public Leaderboard leaderboard;
	private UIButton button;
	private GUIText gtext;
	private Socialboard socialboard;
	private ToggleByHoverState toggleByHoverState;
	/// <summary>
	/// Number of upcoming Update frames that still skip evaluation after a scene-change alert.
	/// </summary>
	private int ignoreCounter;
	private UIGamepadCompass myCompass;

	void OnEnable()
	{
		// Subscribing in OnEnable and unsubscribing in OnDisable means only enabled instances
		// react to scene-change alerts.
		Messenger<int>.AddListener( "PendingSceneChangeAlert", OnPendingSceneChangeAlert );
	}

	void OnDisable()
	{
		Messenger<int>.RemoveListener( "PendingSceneChangeAlert", OnPendingSceneChangeAlert );
	}

	void Start()
	{
		this.toggleByHoverState = this.gameObject.GetComponent<ToggleByHoverState>();
	}

	void OnPendingSceneChangeAlert( int newScene )
	{
		// Set before DoIt so the next two Update calls keep the incoming scene's state instead of
		// re-evaluating with Application.loadedLevel, which may still report the outgoing level.
		this.ignoreCounter = 2;
		this.button = this.gameObject.GetComponent<UIButton>();
		this.gtext = this.gameObject.GetComponentInChildren<GUIText>();
		DoIt( newScene );
	}

	void Update()
	{
		// During gameplay nothing is re-evaluated; whatever state the last evaluation set stays in
		// place.
		if (Game.Instance.gameIsRunning )
		{
			return;
		}

		// Re-fetched every frame before the skip check; the alert path fetches them itself before
		// calling DoIt.
		this.button = this.gameObject.GetComponent<UIButton>();
		this.gtext = this.gameObject.GetComponentInChildren<GUIText>();

		if (this.ignoreCounter > 0) {
			this.ignoreCounter--;
			return;
		}

		DoIt( Application.loadedLevel );
	}

	void DoIt( int currentScene )
	{
		// Records whether the scene or tab matched; every step after the switch is driven by it.
		bool valid = false;

		// Example: with ForcedHoverScenes {2, 5} and currentScene 5, the match at n = 1 forces
		// hover and ends the loop.
		if (this.ForcedHoverScenes != null && this.ForcedHoverScenes.Length != 0) {
			for (int n=0; n<this.ForcedHoverScenes.Length; ++n) {
			  if (currentScene == this.ForcedHoverScenes[n]) {
			    this.button.SetForceDisplayState_Hover( true );
			    valid = true;
				break;
			  }
			}
		}
        else if (!string.IsNullOrEmpty(this.specialTest))
        {
            // Every case follows one pattern: find the board lazily, break with valid still false
            // when its current tab or board differs, otherwise force hover, show the optional
            // child and set valid.
            switch (this.specialTest)
            {
                case "GlobalScoreTab":
                    if( this.leaderboard == null )
                    {
                        this.leaderboard = transform.parent.parent.gameObject.GetComponent<Leaderboard>();
                    }
                    if( Leaderboard.currentTab != Leaderboard.tab.global )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "RegionalScoreTab":
                    if( this.leaderboard == null )
                    {
                        this.leaderboard = transform.parent.parent.gameObject.GetComponent<Leaderboard>();
                    }
                    if( Leaderboard.currentTab != Leaderboard.tab.region )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "FriendScoreTab":
                    if( this.leaderboard == null )
                    {
                        this.leaderboard = transform.parent.parent.gameObject.GetComponent<Leaderboard>();
                    }
                    if( Leaderboard.currentTab != Leaderboard.tab.friends )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "DethronesScoreTab":
                    if( this.leaderboard == null )
                    {
                        this.leaderboard = transform.parent.parent.gameObject.GetComponent<Leaderboard>();
                    }
                    if( Leaderboard.currentTab != Leaderboard.tab.none ) // changed the test condition for what should be DETHRONES
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "LeagueScoreTab":
                    if( this.leaderboard == null )
                    {
                        this.leaderboard = transform.parent.parent.gameObject.GetComponent<Leaderboard>();
                    }
                    if( Leaderboard.currentTab != Leaderboard.tab.leagueglobal )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "LeagueFriendsScoreTab":
                    if( this.leaderboard == null )
                    {
                        this.leaderboard = transform.parent.parent.gameObject.GetComponent<Leaderboard>();
                    }
                    if( Leaderboard.currentTab != Leaderboard.tab.leaguefriends )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "CommentScoreTab":
                    if( this.leaderboard == null )
                    {
                        this.leaderboard = transform.parent.parent.gameObject.GetComponent<Leaderboard>();
                    }
                    if( Leaderboard.currentTab != Leaderboard.tab.comments )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "Social_featured":
                    if( this.socialboard == null )
                    {
                        // Socialboard comes from the direct parent, one level up, while
                        // Leaderboard comes from the grandparent.
                        this.socialboard = transform.parent.gameObject.GetComponent<Socialboard>();
                    }
                    // Boards are identified by string, so the key's spelling must match
                    // currentBoard exactly.
                    if( this.socialboard.currentBoard != "featured" )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "Social_popular":
                    if( this.socialboard == null )
                    {
                        this.socialboard = transform.parent.gameObject.GetComponent<Socialboard>();
                    }
                    if( this.socialboard.currentBoard != "popular" )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "Social_popularMyMode":
                    if( this.socialboard == null )
                    {
                        this.socialboard = transform.parent.gameObject.GetComponent<Socialboard>();
                    }
                    if( this.socialboard.currentBoard != "popularMyMode" )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                case "Social_feed":
                    if( this.socialboard == null )
                    {
                        this.socialboard = transform.parent.gameObject.GetComponent<Socialboard>();
                    }
                    if( this.socialboard.currentBoard != "feed" )
                    {
                        break;
                    }
                    if (this.button != null)
                    {
                        this.button.SetForceDisplayState_Hover( true );
                    }
                    if (this.toggledChild_Optional != null)
                    {
                        this.toggledChild_Optional.SetActive( true );
                    }
                    valid = true;
                break;

                default:
                break;
            }
		}

        // Un-forces the button and hides the child when nothing matched, so a tab that stops being
        // current loses its highlight on the next evaluation.
        if (!valid) {
            if (this.button != null) { // 2015-06-14 crash cure
		        this.button.SetForceDisplayState_Hover( false );
            }
            if (this.toggledChild_Optional != null) {
                this.toggledChild_Optional.SetActive( false );
            }
		}

        // && binds tighter than ||, so a match alone shows the child even when there is no
        // ToggleByHoverState; hovering shows it too.
        if ( this.toggleByHoverState != null && this.toggleByHoverState.isHovered || valid) // ORed valid because we want to show the submersed gamepad button text if our listed item on the leaderboard is current
        {
            if (this.toggledChild_Optional != null) {
                this.toggledChild_Optional.SetActive( true );
            }
        }

        // newly added due to HOVER NORMAL DISPLAY STATES an issue surfaced with a gamepad 'underwater' by not relinquishing its control has to here now
        if ( this.toggleByHoverState != null && this.toggleByHoverState.isHovered == false && valid == false && this.toggledChild_Optional != null ) 
        {
            // Runs only when a ToggleByHoverState exists, is not hovered and nothing matched;
            // without that component, the !valid branch above has already hidden the child.
            this.toggledChild_Optional.SetActive( false );
        }

		// Text goes bold on a match and back to Normal otherwise; it is left untouched when
		// boldGUITextOnForce is false or there is no child GUIText.
		if (this.boldGUITextOnForce) {
			if (this.gtext != null) {
				if (valid) {
					this.gtext.fontStyle = FontStyle.Bold;
				}
                else
                {
					this.gtext.fontStyle = FontStyle.Normal;
				}
			}
		}
	}


}
