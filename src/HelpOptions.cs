/*
 * Help menu with two buttons; Settings names startSettings by string, which opens the
 * SettingsMenu.
 */
using UnityEngine;

public class HelpOptions : Menu {
    public override void Start()
    {
        base.Start();
        Item[] myContents = {
            new ButtonItem("How to Play", "nothing"),
            new ButtonItem("Settings", "startSettings"),
        };
        setContents(myContents, 15);
    }

	public void startSettings() {
		startOtherMenu("SettingsMenu", 1);
	}

    
}
