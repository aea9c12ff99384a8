/*
 * Writes a string to a SpriteText, a TextMesh or both, and it can be driven by "SetText"
 * broadcasts. When neither reference is assigned, it looks for a SpriteText with a level-by-level
 * search from this object down and takes a TextMesh from GetComponentInChildren. staticMessage, if
 * non-empty, is applied once in Start.
 */
using System.Collections.Generic;
using UnityEngine;

public class TextSetter : MonoBehaviour
{
    public SpriteText spriteText;

    public TextMesh textMesh;

    public string staticMessage;

    private void Start()
    {
        if (staticMessage.Length > 0)
        {
            SetText(staticMessage);
        }
    }

    /// <summary>
    /// Only the SpriteText is touched; when none is assigned or found, the call does nothing.
    /// </summary>
    public void SetMaxWidth(float width)
    {
        if (spriteText == null)
        {
            SpriteText topmostSpriteText = GetTopmostSpriteText(base.gameObject);
            if (topmostSpriteText != null)
            {
                topmostSpriteText.maxWidth = width;
            }
        }
        else
        {
            spriteText.maxWidth = width;
        }
    }

    public void SetText(string message)
    {
        // The search fallback runs only when both references are unset; if either is assigned, the
        // other is never searched for.
        if (spriteText == null && textMesh == null)
        {
            SpriteText topmostSpriteText = GetTopmostSpriteText(base.gameObject);
            if (topmostSpriteText != null)
            {
                topmostSpriteText.Text = message;
            }
            TextMesh componentInChildren = base.gameObject.GetComponentInChildren<TextMesh>();
            if (componentInChildren != null)
            {
                componentInChildren.text = message;
            }
        }
        else
        {
            if (spriteText != null)
            {
                spriteText.Text = message;
            }
            if (textMesh != null)
            {
                textMesh.text = message;
            }
        }
    }

    /// <summary>
    /// Checks this object first, then hands its direct children to the list overload.
    /// </summary>
    private SpriteText GetTopmostSpriteText(GameObject go)
    {
        SpriteText component = go.GetComponent<SpriteText>();
        if (component != null)
        {
            return component;
        }
        List<GameObject> list = new List<GameObject>();
        for (int i = 0; i < go.transform.GetChildCount(); i++)
        {
            list.Add(go.transform.GetChild(i).gameObject);
        }
        return GetTopmostSpriteText(list);
    }

    /// <summary>
    /// Breadth-first: each call checks one depth level in child order and collects the next level.
    /// The shallowest match wins, and an empty level ends the search with null.
    /// </summary>
    private SpriteText GetTopmostSpriteText(List<GameObject> gos)
    {
        if (gos.Count < 1)
        {
            return null;
        }
        List<GameObject> list = new List<GameObject>();
        for (int i = 0; i < gos.Count; i++)
        {
            SpriteText component = gos[i].GetComponent<SpriteText>();
            if (component != null)
            {
                return component;
            }
            for (int j = 0; j < gos[i].transform.GetChildCount(); j++)
            {
                list.Add(gos[i].transform.GetChild(j).gameObject);
            }
        }
        return GetTopmostSpriteText(list);
    }
}
