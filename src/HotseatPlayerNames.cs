/*
 * Fills a UI dropdown with the local names that scores can be saved under, and keeps the chosen
 * name in a static field shared across instances. Start seeds that name, builds the option list,
 * selects the matching entry and hooks up both controls. Picking the add-new entry swaps the
 * visible control to the input field by flipping the two canvas groups. Finishing the edit swaps
 * back, inserts the typed name, selects it and records it in the database.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HotseatPlayerNames : MonoBehaviour
{
    public static string currentLocalScoreUsername = string.Empty;
    public string addNewText = "Add New...";
    public Dropdown dropdown;
    public InputField inputField;

    void Start()
    {
        if (dropdown == null)
        {
            dropdown = GetComponent<Dropdown>();
        }

        // The name is seeded only when it is empty, so a name chosen earlier survives reloading
        // this menu.
        if (string.IsNullOrEmpty(currentLocalScoreUsername))
        {
            if (!string.IsNullOrEmpty(LocalnameEntry.localNameEnteredAtBootup))
            {
                currentLocalScoreUsername = LocalnameEntry.localNameEnteredAtBootup;
            }
            else
            {
                currentLocalScoreUsername = SteamUserFriends.instance.username;
            }
        }

        List<Dropdown.OptionData> listOfOptions = new List<Dropdown.OptionData>();

        // The add-new entry always sits at index 0. OnDropdownSelectionChanged recognises it by
        // its text, so a username equal to addNewText would act as the add-new entry.
        listOfOptions.Add(new Dropdown.OptionData(addNewText, null));

        listOfOptions.Add(new Dropdown.OptionData(SteamUserFriends.instance.username, null));

        // With local score priority set, only the name typed at bootup is added. Otherwise every
        // username stored in the local database is added.
        if (Game.localScorePriority == true)
        {
            if(!string.IsNullOrEmpty(LocalnameEntry.localNameEnteredAtBootup))
            {
                listOfOptions.Add(new Dropdown.OptionData(LocalnameEntry.localNameEnteredAtBootup, null));
            }
        }
        else
        {
            string[] localUsernames = ASDatabase.instance.GetLocalUsernames();

            // insert a new data option for every username found
            foreach (string username in localUsernames)
            {
                listOfOptions.Add(new Dropdown.OptionData(username, null));
            }
        }

        dropdown.options = listOfOptions;
        dropdown.onValueChanged.AddListener(OnDropdownSelectionChanged);

        // set selected text of the dropdown
        for(int i = 0; i < listOfOptions.Count;i++)
        {
            if(listOfOptions[i].text == currentLocalScoreUsername)
            {
                dropdown.value = i;
            }
        }

        inputField.onEndEdit.AddListener(OnEnteredNewName);
    }

    public void OnEnteredNewName(string str)
    {
        CanvasGroup cg = inputField.gameObject.GetComponent<CanvasGroup>();
        cg.alpha = 0;
        cg.blocksRaycasts = false;
        cg.interactable = false;

        CanvasGroup dropdowncg = dropdown.gameObject.GetComponent<CanvasGroup>();
        dropdowncg.alpha = 1;
        dropdowncg.interactable = true;
        dropdowncg.blocksRaycasts = true;

        if (string.IsNullOrEmpty(str))
        {
            int previous = dropdown.options.FindIndex(o => o.text == currentLocalScoreUsername);
            dropdown.value = Mathf.Max(previous, 1);
            return;
        }

        // Index 1 places the new name just below the add-new entry, ahead of the older names.
        dropdown.options.Insert(1, new Dropdown.OptionData(str, null));
        dropdown.value = 1;
        currentLocalScoreUsername = str;
        // This makes sure the name has a database entry. The returned id is not used here.
        ASDatabase.instance.GetLocalUsernameID_AddIfNeeded(str);
    }

    public void OnDropdownSelectionChanged(int index)
    {
        string desired = dropdown.options[index].text;
        if(desired == addNewText)
        {
            CanvasGroup cg = inputField.gameObject.GetComponent<CanvasGroup>();
            cg.alpha = 1;
            cg.blocksRaycasts = true;
            cg.interactable = true;

            inputField.text = string.Empty;
            inputField.ActivateInputField();

            CanvasGroup dropdowncg = dropdown.gameObject.GetComponent<CanvasGroup>();
            dropdowncg.alpha = 0;
            dropdowncg.interactable = false;
            dropdowncg.blocksRaycasts = false;
            return;
        }
        currentLocalScoreUsername = desired;
    }
}
