/*
 * Remembers which prototype object a clone's mesh came from (set by SceneManager and LuaMods when they
 * clone a prefab), so PrototypeCommands can reach the prototype's own material.
 */
using UnityEngine;

public class MeshReferencer : MonoBehaviour
{
	public GameObject sourceGo;
}
