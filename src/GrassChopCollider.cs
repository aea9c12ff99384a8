/*
 * Damages an INfiniDy grass field while anything stays inside this trigger. Each physics step it
 * lowers Health, plays the chop sound and spawns a "Chips" clone. Update destroys each clone once
 * it is older than Remove_after seconds.
 */
using Nordarex.INfiniDy;
using System;
using System.Collections.Generic;
using UnityEngine;

public class GrassChopCollider : MonoBehaviour
{
	private void Start()
	{
	}

	private void OnTriggerStay(Collider other)
	{
		if (this.TreeHandler != null)
		{
			if (this.TreeHandler.AddChopHandler == true)
			{
				// Health drops by 5111 on every physics step that a collider stays inside, not
				// once per entry.
				this.TreeHandler.Health -= 5111f;
				if (this.Chop != null & this.Basher != null)
				{
					this.Basher.clip = this.Chop;
					this.Basher.PlayOneShot((AudioClip)this.Chop);
				}
				if (this.Chips != null)
				{
					GameObject DChips = (GameObject)UnityEngine.Object.Instantiate(this.Chips, other.gameObject.transform.position, other.gameObject.transform.rotation);
					DChips.SetActive(true);
					DChips.name = "Chips";
					// Clones are parented to this object, so they move with it and are destroyed
					// along with it.
					DChips.transform.parent = this.gameObject.transform;
					// To_erase and To_erase_timing stay index-aligned. Each clone and its spawn
					// time are added together and removed together.
					this.To_erase.Add(DChips);
					this.To_erase_timing.Add(Time.fixedTime);
				}
			}
		}
	}

	void Update()
	{
		// The loop walks backward so that RemoveAt does not shift entries that have not been
		// checked yet.
		for (int o = To_erase.Count - 1; o >= 0; o--)
		{
			// Clone ages are measured in Time.fixedTime, the same clock used when they were
			// recorded.
			if (Time.fixedTime - this.To_erase_timing[o] > Remove_after)
			{
				UnityEngine.Object.Destroy(To_erase[o]);
				To_erase.RemoveAt(o);
				To_erase_timing.RemoveAt(o);
			}
		}
	}

	public INfiniDyGrassField TreeHandler;

	public GameObject Chips;

	public AudioClip Chop;

	public AudioClip Bash;

	public AudioSource Basher;

	float timer = 0f;

	/// <summary>
	/// Lifetime in seconds of each spawned chip clone.
	/// </summary>
	public float Remove_after = 3f;
	List<GameObject> To_erase = new List<GameObject>();
	List<float> To_erase_timing = new List<float>();
}
