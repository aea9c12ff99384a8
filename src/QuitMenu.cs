/*
 * Button handlers for the quit menu: one exits the application, the other hides this menu and
 * shows the main menu.
 */
using UnityEngine;

/* QuitMenu Class
 * Handles all function calls from the quit menu
 * button click event handlers 
 */
public class QuitMenu : MonoBehaviour
{
    [SerializeField]
    private CoherentUIMenu MainMenu;

    public void DoQuit()
    {
        Debug.Log("Bye Bye");
        // Application.Quit has no effect while running in the Unity Editor.
        Application.Quit();
    }

    // Method to cancel quitting the game. 
    public void CancelQuit()
    {
        GetComponent<CoherentUIMenu>().Hide();
        MainMenu.Show();
    }
}
