/*
 * Objects waiting to be destroyed: skin objects that a new run of the skin code did not keep. KillAll
 * destroys them all at once.
 */
using UnityEngine;
using System.Collections.Generic;

public class DeathRow
{
	private static DeathRow instance;
	private List<GameObject> condemned = new List<GameObject>();

	public static DeathRow Instance
	{
		get
		{
			if (instance == null)
			{
				instance = new DeathRow();
			}
			return instance;
		}
	}

	public void Add(GameObject go)
	{
		if (go != null && !condemned.Contains(go))
		{
			condemned.Add(go);
		}
	}

	public void KillAll()
	{
		foreach (GameObject go in condemned)
		{
			if (go != null)
			{
				Object.Destroy(go);
			}
		}
		condemned.Clear();
	}
}
