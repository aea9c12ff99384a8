/*
 * Each frame, drives the camera animator's Running flag from W and the weapon's Fire flag from
 * Space.
 */
using UnityEngine;

namespace FenbeVan.Mecanim {
  /// <summary>
  /// First Person Sooter Controller.
  /// </summary>
  public class FPSController : MonoBehaviour {
    public Animator CamAnimator;
    public Animator WeaponAnimator;
    public float moveSpeed;
    // Use this for initialization
    void Start () {

    }

    // Update is called once per frame
    void Update () {
      //If player is pushing 'w' key, animation running become true. 
      CamAnimator.SetBool("Running", Input.GetKey(KeyCode.W));
      //If player is pushing 'space' key, animation 'Fire' of weapon become true.
      WeaponAnimator.SetBool ("Fire" , Input.GetKey (KeyCode.Space));
      //Move Player
      if ( Input.GetKey(KeyCode.W) ) {
        // Scaling by deltaTime makes moveSpeed units per second whatever the frame rate.
        transform.position += transform.forward * moveSpeed * Time.deltaTime;
      }
    }
  }
}
