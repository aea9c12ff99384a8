/*
 * Shows the child object tied to whichever button is hovered or pressed, and hides the one shown
 * before it. Start hides every child and records the text of each child's "CharText" label. Update
 * then tracks the active index across frames. When that index changes, it swaps the children, can
 * move and open their shared parent, and rewrites the label with an unlock hint based on the
 * league and the game settings.
 */
using UnityEngine;

public class ActivateChildrenByButtonStates : MonoBehaviour {
	
	public UIButton[] buttons;
	public GameObject[] children;
	public Game.Leagues[] leagues;
	public bool moveParentTransformOnHoverChange;
	/// <summary>
	/// A value of -1 means nothing has been shown yet. Once set, it keeps the last index even when
	/// no button is hovered, so the last child stays visible.
	/// </summary>
	private int activeID = -1;
	
	/// <summary>
	/// Base label texts, kept so each hint is added to the unmodified text and hints never pile up
	/// over repeated hovers.
	/// </summary>
	private string[] descriptionTexts; // used to remove the "unlock:"
	private SpriteText[] descriptionSpriteTexts; 
	// Use this for initialization
	void Start () {
		// A mismatch is only logged, and Start carries on.
		if (buttons.Length != children.Length) {
			Logger.LogError("ActivateChildrenByButtonStates: input array lengths don't match");
		}
		// initialize descriptions array
		descriptionTexts = new string[children.Length];
		descriptionSpriteTexts = new SpriteText[children.Length];
		
		for (int i = 0; i < children.Length; i++) {
			children[i].active = false;
			for (int j = 0; j < children[i].transform.GetChildCount(); j++) {
				if (children[i].transform.GetChild(j).gameObject.name == "CharText") {
					descriptionSpriteTexts[i] = children[i].transform.GetChild(j).gameObject.GetComponent<SpriteText>();
					descriptionTexts[i] = descriptionSpriteTexts[i].Text;
				}
			}
		}
	}
	
	// Update is called once per frame
	void Update () {
		int previousActiveID = activeID;
		for (int i = 0; i < buttons.Length; i++) {
			// If several buttons qualify, the highest index wins, because the loop does not stop
			// at the first match.
			if (buttons[i].controlState == UIButton.CONTROL_STATE.OVER || buttons[i].controlState == UIButton.CONTROL_STATE.ACTIVE) {
				activeID = i;
			}
		}
		if (activeID != previousActiveID) {
			children[activeID].SetActiveRecursively(true);
			if (previousActiveID >= 0) {
				children[previousActiveID].SetActiveRecursively(false);
			}
			if (moveParentTransformOnHoverChange) {
				children[activeID].transform.parent.position = new Vector3(200, 64, -2);
				children[activeID].transform.parent.gameObject.SendMessage("Open");
				if (leagues != null) {
					// Check if league is locked.
					switch (leagues[activeID]) {
					case Game.Leagues.Pro:
						if (Game.Instance.settings.unlockedPro) {
							descriptionSpriteTexts[activeID].Text = descriptionTexts[activeID];
						} else {
							descriptionSpriteTexts[activeID].Text = descriptionTexts[activeID] + "\nUnlock: finish tutorial";
						}
						break;
					case Game.Leagues.Elite:
						if (Game.Instance.settings.unlockedElite) {
							descriptionSpriteTexts[activeID].Text = descriptionTexts[activeID];
						} else {
							descriptionSpriteTexts[activeID].Text = descriptionTexts[activeID] + "\nUnlock: 12,000 pts in 1 jump.";
						}
						break;
					default:
						// In the default case, index 0 never gets a hint.
						if (activeID > 0) {
							if (Game.Instance.settings.finishedTutorial1) {
								descriptionSpriteTexts[activeID].Text = descriptionTexts[activeID];
							} else {
								descriptionSpriteTexts[activeID].Text = descriptionTexts[activeID] + "\nUnlock: finish tutorial";
							}
						} else {
							descriptionSpriteTexts[activeID].Text = descriptionTexts[activeID];
						}
						break;
					}
				}
			}
		}
	}
}
