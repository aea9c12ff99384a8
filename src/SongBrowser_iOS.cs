/*
 * Empty MonoBehaviour that has no fields or methods.
 */
using UnityEngine;

public class SongBrowser_iOS : MonoBehaviour 
{
}
