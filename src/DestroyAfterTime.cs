/*
 * Destroys its object lifetime seconds after Start through a delayed Invoke.
 */
using UnityEngine;

public class DestroyAfterTime : MonoBehaviour {

	public float lifetime = 0;

	void Start ()
	{
		Invoke("DestroyMe", lifetime);
	}

	void DestroyMe()
	{
		GameObject.Destroy(this.gameObject);
	}
}
