/*
 * Adds a GameObject lookup that returns the first object, itself or an active descendant, whose
 * name matches exactly; otherwise null.
 */
using UnityEngine;

public static class ExtensionMethods
{
	// traverce gameobject and all child of parrent and return first child with name
	public static GameObject FindInChildren (this GameObject go, string name) {
		Transform[] trs= go.GetComponentsInChildren<Transform>();
		foreach(Transform t in trs){
			if(t.gameObject.name == name){
				return t.gameObject;
			}
		}
		return null;
	}
}
