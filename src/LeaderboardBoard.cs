/*
 * Builds and maintains the on-screen leaderboard rows for one song/mode board and wires up their
 * buttons and gamepad navigation. `make` clears the old rows and reads the entry count and entries
 * from the leaderboard data singletons. It then sorts the entries by score, instantiates up to
 * eleven row prefabs and fills in score text, comments, avatars, grade icons and buttons. Finally
 * it chains the rows into a vertical navigation list. Steam user data that arrives later through
 * the messenger patches names and avatars into rows already built. The flag button runs a
 * coroutine pair that opens a modal dialog and waits on a shared boolean until the dialog answers.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using InControl;
using AS2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class LeaderboardBoard : MonoBehaviour {
	
	/// <summary>
	/// One row of leaderboard data as returned by LeaderboardContents; `make` reads score, steamid,
	/// modename, comment, shape2D and scoreHistory from it.
	/// </summary>
	public struct LeaderboardEntry {
		public string name;
		public int xuid;
		public ulong steamid;
		public int score;
		public int characterId;
		public int stat1, stat2;
		public Texture2D shape2D;
		/// <summary>
		/// For modes whose name contains the ninja, mono or turbo hell text, `make` reads the last
		/// and the third-from-last values, so the array must hold at least three items there.
		/// </summary>
		public float[] scoreHistory;
		public string comment;
		public string modename;
	}

	public GameObject prefab_ListItem;
	public GameObject textInput;
	
	/// <summary>
	/// Row GameObjects currently on screen, in sorted order; `make` destroys and rebuilds them and
	/// `OnHandOverSteamUserData` searches them.
	/// </summary>
	private List<GameObject> entryList;

	/// <summary>
	/// Reset to empty each time `make` builds the local player's own row with a comment button.
	/// </summary>
	public static string commentTextInput = String.Empty;

	/// <summary>
	/// Set by `PopupConfirmDialog` and cleared by `OnModalConfirm`; both confirm coroutines spin on
	/// it each frame.
	/// </summary>
	private bool waitingForConfirm;
	private bool confirmAnswerIsOK;
	private GameObject confirmDialog;


	private LeaderboardBoard() {
		// Created here so `make` and the Steam data handler never see a null list, even before the
		// first build.
		entryList = new List<GameObject>();
	}

	/// <summary>
	/// this is just an interface to leaderboardContents.
	/// </summary>
	public LeaderboardEntry scoreboardGetEntry(int rowNm, int universe) {
		// Forwards to the contents singleton with the same row index and universe.
		return LeaderboardContents.instance.leaderboardGetEntry(rowNm, universe);
	}

	public void assert(bool ok) {
		if (!ok) {
			// Throws a plain Exception when the condition is false; there is no message beyond the
			// fixed text.
			throw new Exception("assertion error");
		}
	}


	void OnDisable() {
		// Pairs with OnEnable so the handler only receives Steam data while this board is enabled.
		Messenger<ulong, SteamUserFriends.SteamUserdata>.RemoveListener("HandOverSteamUserData", OnHandOverSteamUserData);
	}

	void OnEnable() {
		Messenger<ulong, SteamUserFriends.SteamUserdata>.AddListener("HandOverSteamUserData", OnHandOverSteamUserData);
	}

	void OnHandOverSteamUserData(ulong steamid, SteamUserFriends.SteamUserdata sud) {
		// Every row with a matching steamid is updated, so duplicate rows for one user all get the
		// data.
		for (int i = 0; i < entryList.Count; i++) {
			SteamidHolder sh = entryList[i].GetComponentInChildren<SteamidHolder>();
			if (sh.steamid == steamid) {
				// The avatar is applied at most once per row, because `avatarUpdated` is also set
				// by `make` when cached data was used at build time. The name, by contrast, is
				// re-sent on every handover.
				if (sud.avatar != null && !sh.avatarUpdated) {
					sh.avatarUpdated = true;
					GameObject avatarHolder = entryList[i].FindInChildren("Avatar");
					avatarHolder.GetComponent<Renderer>().material.SetTexture("_MainTex", sud.avatar);
				}
				if (!string.IsNullOrEmpty(sud.username)) {
					entryList[i].BroadcastMessage("SetText", sud.username);
				}
			}
		}
	}

	public void SteamUserSelectedDelegate(IUIObject obj) {
		// The casts in these delegates silently ignore callers that are not UIButtons.
		UIButton button = obj as UIButton;
		if(button != null) {
			// Opens the user's page under Globals.BaseUrl, built from the steamid stored on the
			// username button.
			SteamUserFriends.instance.BrowseTo(Globals.BaseUrl + "/user/" + button.steamid.ToString() + "?ingame=true", false);
		}
	}

	public void ExternalLinkSelectedDelegate(IUIObject obj) {
		UIButton button = obj as UIButton;
		// Clicks on a comment link are ignored while the comment text input is visible.
		if (button != null && textInput.activeInHierarchy == false) {
			SteamUserFriends.instance.BrowseTo(button.songURL, /*allowInEng=*/false);
		}
	}

	public void SongLinkSelectedDelegate(IUIObject obj) {
		UIButton button = obj as UIButton;
		if (button != null) {
			SteamUserFriends.instance.BrowseTo(button.songURL, /*allowInEng=*/false);
		}
	}

	public void FlagButtonSelectedDelegate(IUIObject obj) {
		Debug.Log("Flag button clicked");
		// Clicks are ignored while the ride summary is open, so no dialog is stacked over it.
		if (! RideSummaryManager.isOpen) {
			UIButton button = obj as UIButton;
			if (button != null) {
				StartCoroutine(FlagCheatyRideAfterConfirm(button.steamid, button.storedTexture));
			}
		}
	}

	IEnumerator FlagCheatyRideAfterConfirm(ulong cheatySteamUserID, Texture2D rideShape) {
		// StartCoroutine runs PopupConfirmDialog synchronously up to its first yield, which has
		// already set waitingForConfirm to true. The loop below therefore waits instead of falling
		// straight through.
		StartCoroutine(PopupConfirmDialog("Flag this ride for cheating?", "Report Cheat", "Cancel", rideShape)); //don't yield
		Debug.Log("confirmation box opened");

		//wait for the answer
		while (waitingForConfirm) {
			yield return new WaitForEndOfFrame();
		}

		Debug.Log("Done waiting for confirm. Answer is Yes?:" + confirmAnswerIsOK.ToString());

		// Only an OK answer reports the ride; a cancel does nothing.
		if (confirmAnswerIsOK) {
			LeaderboardData.instance.ReportCheatRide(cheatySteamUserID);
		}
	}

	public void OnModalConfirm(bool b) {
		// The listener sees every ModalConfirmed broadcast, so answers are taken only while a
		// dialog from this board is pending.
		if (waitingForConfirm) { //in case we're responding to someone else's Messenger invocation
			waitingForConfirm = false;
			confirmAnswerIsOK = b;
		}
	}

	private IEnumerator PopupConfirmDialog(string heading, string okText, string cancelText, Texture2D rideShape) {
		// Registers before creating the dialog so an answer given as soon as it appears is not
		// missed.
		Messenger <bool>.AddListener("ModalConfirmed", OnModalConfirm);

		confirmDialog = (GameObject)Instantiate(Resources.Load("Modal_Dialog_CheatReport"));
		confirmDialog.BroadcastMessage("SetText", heading);
		confirmDialog.BroadcastMessage("SetText2", okText);
		confirmDialog.BroadcastMessage("SetText3", cancelText);
		if (rideShape != null) {
			// The ride's track shape is shown in the dialog only when one exists.
			confirmDialog.BroadcastMessage("SetCustomTexture", rideShape);
		}

		waitingForConfirm = true;

		while (waitingForConfirm) {
			yield return new WaitForEndOfFrame();
		}

		// Unsubscribes once answered, so later modal confirmations elsewhere stop reaching this
		// board.
		Messenger <bool>.RemoveListener("ModalConfirmed", OnModalConfirm);
	}

	public void CommentButtonSelectedDelegate(IUIObject obj) {
		UIButton button = obj as UIButton;
		if (button != null) {
			ulong cineadVariableID = button.steamid;
			// The text input is the first child of CommentInputParent, found under the comment
			// button's parent row.
			GameObject inputGO = button.gameObject.transform.parent.gameObject.FindInChildren ("CommentInputParent").transform.GetChild(0).gameObject;
			

			// A first press reveals the input field; a press while it is already showing submits
			// the text through EnterOrSendText.
			if (!inputGO.activeSelf) {
				inputGO.SetActive(true);


				TextInput inpText = inputGO.GetComponentInChildren<TextInput>();
				inpText.leaderboardBoard = this;
				// For any device whose name does not start with the keyboard prefix, or in Big
				// Picture mode, focus moves to the default gamepad target and Steam's gamepad text
				// entry is requested.
				if (!InputManager.ActiveDevice.Name.ToLower ().StartsWith ("keyboard") || SteamManagerAS2.isBigPicture) {
					UIGamepadManager.instance.HoverFocusTo (NavFrame.instance.GetDefaultGamepadHoverTarget ().gameObject);
					SteamUserFriends.instance.CaptureGamepadTextInput ("Scoreboard Comment", Convert.ToUInt32 (239), false);
				}
			} else {
				TextInput inpText = inputGO.GetComponentInChildren<TextInput>();
				inpText.EnterOrSendText();
			}
		}
	}





	//make / recreate the scoreboard
	//the return values indicate how many entries there were before culling
	public int make(int universe, string messageID, bool hasLeague) {

		// Tears down the previous rows first so repeated calls never stack duplicates. Returns
		// nmEntries, the count before the eleven-row cap is applied.
		foreach (var entryGO in entryList) {
			Destroy(entryGO);
		}
		entryList.Clear();
		
		
		//go thru all entries of this board
		int nmEntries = LeaderboardData.instance.getNmEntries(universe);

		GameObject textNoOneHasPlayed = gameObject.transform.parent.Find (messageID).gameObject;
		// A count of -2 returns before the board is activated or any message is changed.
		if (nmEntries == -2) {
			return nmEntries;
		}

		gameObject.SetActive (true);
		// A count of -1 shows the message object with loading text and builds no rows.
		if (nmEntries == -1) {
			textNoOneHasPlayed.SetActive (true);
			textNoOneHasPlayed.GetComponent<GUITextCoach> ().SetTheText ("Loading...");
			return nmEntries;
		}

		textNoOneHasPlayed.SetActive (false);
		topSoundcloudLinkCompass = null;

		Transform textSongNameParent = gameObject.transform.parent.Find ("Text_SongName");
		if (textSongNameParent != null) {
			UIButton soundcloudButton = textSongNameParent.gameObject.GetComponent<UIButton> ();
			if (soundcloudButton != null) {
				// With no song link, the song title button and its underline and logo children are
				// hidden or disabled. Otherwise they point at the link and use
				// SongLinkSelectedDelegate.
				if (string.IsNullOrEmpty (LeaderboardData.instance.currentSongLink)) {
					soundcloudButton.enabled = false;

					Transform underlineTogglerT = textSongNameParent.transform.Find ("UnderlineToggler");
					if (underlineTogglerT != null)
						underlineTogglerT.gameObject.SetActive (false);

					Transform soundcloudLogoT = textSongNameParent.transform.Find ("SoundCloudLogo");
					if (soundcloudLogoT != null)
						soundcloudLogoT.gameObject.SetActive (false);

				}
				else {
					soundcloudButton.songURL = LeaderboardData.instance.currentSongLink;
					soundcloudButton.SetValueChangedDelegate (SongLinkSelectedDelegate);
					soundcloudButton.enabled = true;

					Transform underlineTogglerT = textSongNameParent.transform.Find ("UnderlineToggler");
					if (underlineTogglerT != null)
						underlineTogglerT.gameObject.SetActive (true);

				
					Transform soundcloudLogoT = textSongNameParent.transform.Find ("SoundCloudLogo");
					if (soundcloudLogoT != null)
						soundcloudLogoT.gameObject.SetActive (true);

					topSoundcloudLinkCompass = soundcloudButton.gameObject.GetComponent<UIGamepadCompass> ();
				}
			}
		}

		UIGamepadCompass entriesAndCommentsCompass = gameObject.transform.parent.Find ("EntriesCompassParent").gameObject.GetComponent<UIGamepadCompass> ();
		UIGamepadCompass compUpOut = gameObject.transform.parent.Find ("TabsCompassParent").gameObject.GetComponent<UIGamepadCompass>();

		if (topSoundcloudLinkCompass != null) {
			compUpOut.nextUp = null;
		} else {
			compUpOut.nextUp = null;
		}




		Dictionary<string, LeaderboardBoard.LeaderboardEntry> steamidToLBE = new Dictionary<string, LeaderboardBoard.LeaderboardEntry> ();
		List<LeaderboardBoard.LeaderboardEntry> leInMidsort = new List<LeaderboardBoard.LeaderboardEntry> ();
		// Each entry is collected into a list, and a dictionary keyed by xuid text is filled
		// alongside it.
		for (int i = 0; i < nmEntries; i ++) {
			LeaderboardBoard.LeaderboardEntry le = scoreboardGetEntry (i, universe);

			steamidToLBE [le.xuid.ToString ()] = le;
			leInMidsort.Add (le);
		}

		LeaderboardBoard.LeaderboardEntry[] lesifnds = null;
		lesifnds = leInMidsort.ToArray ();
		// Sorts in descending score order. For example, comparing a=500 with b=900 returns 400, so
		// 900 is placed before 500.
		Array.Sort (lesifnds,
			delegate (LeaderboardBoard.LeaderboardEntry a, LeaderboardBoard.LeaderboardEntry b) {
				return b.score - a.score;
			}
		);
		leInMidsort = null;



		// An empty sorted array shows the no-plays message and returns 0.
		if (lesifnds.Length == 0) {
			
			textNoOneHasPlayed.SetActive (true);
			textNoOneHasPlayed.GetComponent<GUITextCoach> ().SetTheText ("No one has played this song/mode combination yet.");
			
			return nmEntries; // (0)
			
		}



		// Shows at most eleven rows. With 30 entries only the top 11 get rows, but 30 is still
		// returned.
		int nbExistingBoardEntries = Math.Min(11, lesifnds.Length);



		UIGamepadCompass prevInNav = compUpOut;
		//loop thru them
		for (int i = 0; i < nbExistingBoardEntries; i ++) {
			LeaderboardBoard.LeaderboardEntry le = lesifnds [i];
			
			
			//alter some stuff of the board for the new entry
			if (prefab_ListItem == null) {
				// The row prefab is loaded from Resources on first use when none was assigned.
				prefab_ListItem = (GameObject)Resources.Load("LeaderboardEntry");
			}
			GameObject listItem = Instantiate(prefab_ListItem) as GameObject;
			listItem.transform.parent = transform;
			
			//position it nicely
			float vertSpacing = 10.5f;
			// Rows stack downward 10.5 units apart; row 3, for example, sits at y = -10 - 31.5 =
			// -41.5.
			listItem.transform.localPosition = new Vector3(45f, -10f - i * vertSpacing, -0.2f);

			ulong steamid = le.steamid;

			SteamidHolder sh = listItem.GetComponentInChildren<SteamidHolder>();
			sh.steamid = steamid;

			// Uses Steam data already held for this user if there is any; otherwise the row waits
			// for OnHandOverSteamUserData.
			Nullable<SteamUserFriends.SteamUserdata> steamUserdata = SteamUserFriends.instance.GetSteamUserdataFromSteamid(steamid);

			GameObject textUsernameT = listItem.FindInChildren("Text_Username");
			UIGamepadCompass compNameTest = textUsernameT.gameObject.GetComponent<UIGamepadCompass> ();  // this belongs onto the entriesAndCommentsCompass (see below)
			JObject customBoardColorMap;
			// The optional boardColor resource maps a steamid string to a color with 0–255
			// channels, so r=255 becomes 1.0. The lookup is skipped when the player blocks
			// scoreboard colors.
			if (!Game.Instance.settings.blockScoreboardColors && Globals.TryGetResource("boardColor", out customBoardColorMap) && customBoardColorMap[steamid.ToString()] != null) {
				JToken col = customBoardColorMap[steamid.ToString()]["color"];
				compNameTest.gameObject.GetComponentInChildren<GUIText> ().color = new Color ((float)col["r"]/255f, (float)col["g"]/255f, (float)col["b"]/255f);
			}

			// The mode name checks are case-insensitive substring matches. In these modes the
			// score text gets a check mark, the score and the third-from-last history value when
			// the last and third-from-last values differ, and a cross otherwise.
			if (le.modename.ToLower ().IndexOf("ninja") != -1 || le.modename.ToLower().IndexOf("mono") != -1 || le.modename.ToLower().IndexOf("turbo hell") != -1) {
				float[] stats = le.scoreHistory;

				if (stats [stats.Length - 1] != stats [stats.Length - 3]) {
					listItem.BroadcastMessage("SetText2", "\n✓ " + le.score.ToString("#,0") + "\n" + stats [stats.Length - 3].ToString ("#,#"), SendMessageOptions.DontRequireReceiver);
				} else {
					listItem.BroadcastMessage("SetText2", "✘ " + le.score.ToString("#,0"), SendMessageOptions.DontRequireReceiver);
				}
			} else {
				listItem.BroadcastMessage("SetText2", le.score.ToString("#,0"), SendMessageOptions.DontRequireReceiver);
			}

			UIButton removeCommentSend = listItem.FindInChildren ("Text_Comment").gameObject.GetComponent<UIButton> ();
			UIGamepadCompass removeCommentSendNav = listItem.FindInChildren ("Text_Comment").gameObject.GetComponent<UIGamepadCompass> ();
			bool textCommentIsUrlCompatible = false;
			// When comments are blocked the comment text is never set and the link stays disabled.
			if (!Game.Instance.settings.blockScoreboardComments) {
				if (!string.IsNullOrEmpty (le.comment)) {
					string searchLowerS = le.comment.ToLower ();
					int irst = searchLowerS.IndexOf ("http:");
					if (irst < 0) {
						irst = searchLowerS.IndexOf ("https:");
					}
					if (irst >= 0) {
						string execlink = le.comment.Substring (irst);
						int ifspec = execlink.IndexOf (" ");
						if (ifspec >= 0) {
							execlink = execlink.Substring (0, ifspec);
						}
						if (AllowExternalUrl (execlink)) {
							removeCommentSend.AddValueChangedDelegate (ExternalLinkSelectedDelegate);
							removeCommentSend.songURL = execlink;
							textCommentIsUrlCompatible = true;
						}
					}
				}
				listItem.BroadcastMessage ("SetText6", !string.IsNullOrEmpty (le.comment) ? le.comment : string.Empty, SendMessageOptions.DontRequireReceiver);
			}
			// Only a comment holding an allowed link keeps its button and navigation stop enabled;
			// plain comments are display-only.
			if (!textCommentIsUrlCompatible) {
				removeCommentSend.enabled = false;
				removeCommentSendNav.enabled = false;
			}

			UIButton textUsernameButton = listItem.FindInChildren ("Text_Username").gameObject.GetComponent<UIButton> ();
			textUsernameButton.steamid = le.steamid;
			// Rows with steamid 0 get no profile-opening delegate.
			if (le.steamid != 0) {
				textUsernameButton.AddValueChangedDelegate (SteamUserSelectedDelegate);
			}

			if (steamUserdata.HasValue) {
				listItem.FindInChildren("Avatar").GetComponent<Renderer>().material.SetTexture("_MainTex", steamUserdata.Value.avatar);

				string overBoard_steamUsername = steamUserdata.Value.username;
				if (!string.IsNullOrEmpty(overBoard_steamUsername))
					listItem.BroadcastMessage("SetText", overBoard_steamUsername);
				sh.avatarUpdated = true;
			}
			


			GameObject modeGraphic = listItem.FindInChildren ("ModeGraphic");
			if (modeGraphic != null) {
				// Mode and song graphics come from the current selection, so every row shows the
				// same images rather than per-entry ones.
				ModeSelect.Mode mode = ModeSelect.GetCurrentMode ();
				modeGraphic.GetComponent<Renderer> ().material.mainTexture = ModeSelect.GetModeTexture2D (mode);
			}
			GameObject songGraphic = listItem.FindInChildren ("SongGraphic");
			if (songGraphic != null) {
				songGraphic.GetComponent<Renderer> ().material = HubCard.portraitSongMaterial;
			}

			//display mode icon
			GameObject modeIcon = listItem.FindInChildren("ModeIcon");

			hasLeague = true;
			if (hasLeague) {        //we always want to show the mode icon on this scoreboard
				Texture2D modeIcon2D = null;
				if (! string.IsNullOrEmpty(le.modename)) {
					Texture2D[] textures = NavFrame.instance.modeIconsForLeagues;
					// These four mode names map to fixed slots 0–3 of the league icon array; any
					// other name leaves modeIcon2D null and falls through to the checks below.
					switch (le.modename.ToLower ()) {
					case "pusher":
						modeIcon2D = textures [0];
						break;
					case "eraser":
						modeIcon2D = textures [1];
						break;
					case "vegas":
						modeIcon2D = textures [2];
						break;
					case "pointman":
						modeIcon2D = textures [3];
						break;
					}

					if (modeIcon2D != null) {
						modeIcon.GetComponent<Renderer>().material.SetTexture("_MainTex", modeIcon2D);
					} else if (le.modename.ToLower () == "endless ninja" || le.modename.ToLower () == "mono forever 2") {
						Texture2D auxiliar = new Texture2D(2, 2);
						// The grade is taken from the score's last digit. For example, score
						// 123454 gives 4 and GradeA. If the last and third-from-last history
						// values differ, it gives 3 and GradeB. Digits outside 1–7 use GradeF.
						int digit = le.score % 10;
						if (le.scoreHistory[le.scoreHistory.Length - 1] != le.scoreHistory[le.scoreHistory.Length - 3]) {
							digit --;
						}
						switch (digit) {
						case 1:
							auxiliar.LoadImage(OurAssets.GradeD);
							break;
						case 2:
							auxiliar.LoadImage(OurAssets.GradeC);
							break;
						case 3:
							auxiliar.LoadImage(OurAssets.GradeB);
							break;
						case 4:
							auxiliar.LoadImage(OurAssets.GradeA);
							break;
						case 5:
							auxiliar.LoadImage(OurAssets.GradeS);
							break;
						case 6:
							auxiliar.LoadImage(OurAssets.GradeSS);
							break;
						case 7:
							auxiliar.LoadImage(OurAssets.GradePS);
							break;
						default:
							auxiliar.LoadImage (OurAssets.GradeF);
							break;
						}
						modeIcon.GetComponent<Renderer> ().material.SetTexture ("_MainTex", auxiliar);
					} else if (le.modename.ToLower () == "1m forever" || le.modename.ToLower () == "1m challenge" || le.modename.ToLower () == "1,000,000" || le.modename.ToLower () == "1m madness") {
						Texture2D auxiliar = new Texture2D(2, 2);
						// Fixed thresholds choose the grade; for example 985000 passes 980000 but
						// not 990000 and gets GradeS.
						if (le.score >= 999999) {
							auxiliar.LoadImage (OurAssets.GradePS);
						} else if (le.score >= 990000) {
							auxiliar.LoadImage (OurAssets.GradeSS);
						} else if (le.score >= 980000) {
							auxiliar.LoadImage (OurAssets.GradeS);
						} else if (le.score >= 950000) {
							auxiliar.LoadImage (OurAssets.GradeA);
						} else if (le.score >= 900000) {
							auxiliar.LoadImage (OurAssets.GradeB);
						} else if (le.score >= 800000) {
							auxiliar.LoadImage (OurAssets.GradeC);
						} else if (le.score >= 700000) {
							auxiliar.LoadImage (OurAssets.GradeD);
						} else {
							auxiliar.LoadImage (OurAssets.GradeF);
						}
						modeIcon.GetComponent<Renderer>().material.SetTexture("_MainTex", auxiliar);
					} else {
						// Unrecognised mode names hide the icon; an empty mode name leaves it
						// untouched.
						modeIcon.gameObject.SetActive(false);
					}
				}
			} else {
				modeIcon.gameObject.SetActive(false);
			}

			GameObject trackShape = listItem.FindInChildren ("TrackShape").gameObject;
			if (le.shape2D != null) {
				trackShape.GetComponent<Renderer> ().material.mainTexture = le.shape2D;
			} else {
				// Rows without a track shape hide that object instead of showing a stale texture.
				trackShape.SetActive(false);
			}


			UIButton textCommentButton = listItem.FindInChildren ("COMMENT Button").gameObject.GetComponent<UIButton> ();
			UIGamepadCompass textCommentButtonCompass = listItem.FindInChildren ("COMMENT Button").gameObject.GetComponent<UIGamepadCompass>();
			// Only the local player's own row gets a comment button, and only while comments are
			// allowed.
			if (!Game.Instance.settings.blockScoreboardComments && le.steamid == SteamUserFriends.instance.steamid) {
				textCommentButton.gameObject.SetActive (true);
				textCommentButton.AddValueChangedDelegate (CommentButtonSelectedDelegate);
				textCommentButton.steamid = (ulong)i;
				commentTextInput = String.Empty;
			} else {
				textCommentButton.gameObject.SetActive(false);
				textCommentButtonCompass.enabled = false;
			}

			UIButton cheatFlagButton = listItem.FindInChildren("FLAG Button").gameObject.GetComponent<UIButton>();

			// Every row gets a flag button carrying the entry's steamid and track shape for the
			// confirm dialog.
			cheatFlagButton.gameObject.SetActive (true);
			cheatFlagButton.AddValueChangedDelegate (FlagButtonSelectedDelegate);
			cheatFlagButton.steamid = le.steamid;
			cheatFlagButton.storedTexture = le.shape2D;





			entryList.Add(listItem);



			// link into the entries & comments compass
			compNameTest.parentCompass = entriesAndCommentsCompass;
			// Each username stop is added below the previous stop, so the tabs compass leads down
			// through the rows in score order.
			entriesAndCommentsCompass.AddChild (compNameTest);

			compNameTest.nextUp = prevInNav;
			prevInNav.nextDown = compNameTest;
			prevInNav = compNameTest;

			// When a comment link exists it becomes the next vertical stop below the username. The
			// row's comment button is linked to its left, horizontally only.
			if (removeCommentSendNav.enabled) {

				removeCommentSendNav.parentCompass = entriesAndCommentsCompass;
				entriesAndCommentsCompass.AddChild (removeCommentSendNav);

				removeCommentSendNav.nextUp = prevInNav;
				prevInNav.nextDown = removeCommentSendNav;

				if (textCommentButtonCompass.enabled) {

					textCommentButtonCompass.parentCompass = entriesAndCommentsCompass;
					entriesAndCommentsCompass.AddChild (textCommentButtonCompass);

					textCommentButtonCompass.nextRight = removeCommentSendNav;
					removeCommentSendNav.nextLeft = textCommentButtonCompass;
				}
				prevInNav = removeCommentSendNav;
			} else if (textCommentButtonCompass.enabled) {
				textCommentButtonCompass.parentCompass = entriesAndCommentsCompass;
				entriesAndCommentsCompass.AddChild (textCommentButtonCompass);

				textCommentButtonCompass.nextUp = prevInNav;
				prevInNav.nextDown = textCommentButtonCompass;

				prevInNav = textCommentButtonCompass;
			}
		}

		// The last stop in the chain leads down to the launch compass.
		if(prevInNav != null)
		prevInNav.nextDown = NavFrame.instance.GetLaunchCompass();

		return nmEntries;
	}



	private static List<string> allowedLinkPrefixes;

	private static List<string> allowedDomains;

	/// <summary>
	/// checks whether a link from a comment points to one of the allowed sites
	/// </summary>
	/// <param name="url">the link to check</param>
	/// <returns>whether the link may be opened</returns>
	public static bool AllowExternalUrl(string url) {
		// Lowercases the URL, then builds both lists on the first call; allowedDomains being null
		// is the signal to build.
		string lower = url.ToLower ();
		if(allowedDomains == null) {
			allowedLinkPrefixes = new List<string>();
			allowedLinkPrefixes.Add ("http://");
			allowedLinkPrefixes.Add ("https://");
			allowedLinkPrefixes.Add ("http://www.");
			allowedLinkPrefixes.Add ("https://www.");
			allowedLinkPrefixes.Add ("http://store.");
			allowedLinkPrefixes.Add ("https://store.");

			allowedDomains = new List<string> ();
			allowedDomains.Add ("youtube.com");
			allowedDomains.Add ("vimeo.com");
			allowedDomains.Add ("twitch.tv");

			allowedDomains.Add ("steamgames.com");
			allowedDomains.Add ("steampowered.com");
			allowedDomains.Add ("steamcommunity.com");

			allowedDomains.Add ("soundcloud.com");

			allowedDomains.Add ("audio-surf.com");
			allowedDomains.Add ("audiosurf2.com");
			allowedDomains.Add ("audiosurf2.info");

			allowedDomains.Add ("last.fm");


			allowedDomains.Add ("youtu.be");
		}

		//see https://stackoverflow.com/a/7391769
		try {
			// The host must equal an allowed domain or end with a dot plus one. This admits
			// subdomains but rejects a host that only shares the trailing letters without a dot
			// boundary.
			string domainName = new Uri (lower).Host;
			for (int i = 0; i < allowedDomains.Count; i++) {
				if (domainName == allowedDomains [i] || domainName.EndsWith ("." + allowedDomains [i])) {
					return true;
				}
			}
			// A URL that parses but has a host outside the list is rejected here; the prefix check
			// below is reached only when Uri throws.
			return false;
		} catch (Exception uriFormatE) {
			Debug.Log ("error parsing url in comment:" + uriFormatE.ToString ());
		}

		// For unparsable URLs, the link must start with one of the listed scheme prefixes
		// immediately followed by an allowed domain.
		foreach (string prefix in allowedLinkPrefixes) {
			foreach (string domain in allowedDomains) {
				if (lower.StartsWith (prefix + domain)) {
					return true;
				}
			}
		}
			
		return false;
	}
	/// <summary>
	/// Set by `make` to the song link button's compass when a song link exists and reset to null at
	/// each build.
	/// </summary>
	private UIGamepadCompass topSoundcloudLinkCompass;
	}
