/*
 * On start, sets the button's label and invoked method from the static flag, which defaults to
 * true; set the flag before Start runs.
 */
using UnityEngine;

public class TutorialContinueReminder_ButtonSetter : MonoBehaviour
{
	public static bool continueTutorialToGameplay = true;
    public UIButton button;
	public SpriteText buttonText;
	
    void Start() {
		if (continueTutorialToGameplay) {
			buttonText.Text = "Play";
			button.methodToInvoke = "ToGameplay";
		}
		else {
			buttonText.Text = "View Jumps";
			button.methodToInvoke = "ToMinimapJumpsScreen";
		}
	}
}
