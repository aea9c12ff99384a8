/*
 * Component with no behaviour; its only member is an empty constructor.
 */
using UnityEngine;

public class ButtonNavScripts : MonoBehaviour
  {
    public ButtonNavScripts ()
      {
      }
  }
