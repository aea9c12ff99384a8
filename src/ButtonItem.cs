/*
 * Builds one menu button from the shared "MenuButton" resource, parents it under the given menu,
 * and wires its press to the menu method whose name is in method. It labels the button by
 * broadcasting SetText with name. Buttons in a Settings menu get layer 25 on the button and its
 * text; others keep the menu's layer.
 */
using UnityEngine;

public class ButtonItem : Item
  {
    public string name;
    public string method;
    public GameObject go;
    /// <summary>
    /// Loaded on the first make call and then shared by every ButtonItem, since the field is
    /// static.
    /// </summary>
    static UnityEngine.Object buttonPrefab;

    public ButtonItem (string _name, string _method)
      {
        name = _name;
        method = _method;
      }

    public override GameObject make (Menu menu, Vector3 pos)
      {
        if (buttonPrefab == null)
          buttonPrefab = Resources.Load ("MenuButton");

        go = Object.Instantiate (buttonPrefab) as GameObject;
        go.transform.parent = menu.transform;
        go.layer = menu.gameObject.layer;
        go.transform.localPosition = pos + new Vector3 (0, 0, 0);

        UIButton button01 = go.GetComponent<UIButton> ();
        button01.scriptWithMethodToInvoke = menu;
        button01.methodToInvoke = method;
        button01.gameObject.BroadcastMessage ("SetText", name);

        if (menu is Settings)
          {
            go.GetComponentInChildren<GUIText> ().gameObject.layer = 25;
            button01.gameObject.layer = 25;
          }
        else
          {
            go.layer = menu.gameObject.layer;
          }

        return button01.gameObject;
      }
  }
