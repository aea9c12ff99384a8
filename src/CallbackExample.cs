/*
 * Callback targets: one parses a volume string and plays the attached AudioSource, the other tints
 * the renderer's material yellow.
 */
using UnityEngine;

public class CallbackExample : MonoBehaviour
  {

    void PlaySound (string volume)
      {
        Debug.Log ("called back");
        GetComponent<AudioSource> ().volume = float.Parse (volume);
        GetComponent<AudioSource> ().Play (); 
      }

    void ChangeToYellow ()
      {
        GetComponent<Renderer> ().material.color = Color.yellow;
      }
  }
