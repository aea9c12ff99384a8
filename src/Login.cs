/*
 * Shows a 25-character username field with immediate-mode GUI. The name is loaded from PlayerPrefs
 * at start, and saved and copied to Game.Instance.username when the component is disabled.
 */
using UnityEngine;

public class Login : MonoBehaviour
{

    string stringToEdit = "username";
    void Start()
    {
        string defaultValue = "username";
        stringToEdit = PlayerPrefs.GetString("asausername", defaultValue);
    }

    void OnDisable()
    {
        PlayerPrefs.SetString("asausername", stringToEdit);
        PlayerPrefs.Save();
        Game.Instance.username = stringToEdit;
    }

    void OnGUI()
    {
        stringToEdit = GUI.TextField(new Rect(10, 10, 200, 20), stringToEdit, 25);
    }
}
