/*
 * The search options: look in the local library, online, or both. Local only by default, so typing
 * searches the library as you go.
 */
using UnityEngine;

public class SearchPreferenceCheckbox : MonoBehaviour
{
	public static bool searchLocal = true;
	public static bool searchOnline = false;
}
