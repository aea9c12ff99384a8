/*
 * Serializable pair of a GameObject and a label text, so Unity can show and save it as a field.
 */
using UnityEngine;

[System.Serializable]
public class PrefabListItem //this is a class instead of a struct because while structs are passed by value, they are not inlined .. so we would be allocing memory
{
   
	public GameObject item;
	public string itemText;
}
