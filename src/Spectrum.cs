/*
 * The skin runner's slot for a music spectrum source (LuaController.musicPlayer). Nothing reads it:
 * skins get the spectrum through SceneManager.GetSpectrum.
 */
using UnityEngine;

public class Spectrum : MonoBehaviour
{
}
