/*
 * The casual league's stash of blocks carried into a jump: each coloured block collected adds one, a
 * grey block empties it, and a landing uses it up. More blocks carried make a bigger trick multiplier
 * (0.1 per block, at most 9 on top of 1).
 */
using UnityEngine;

public class BlockStash : MonoBehaviour
{
	private int blockCount;

	void OnEnable()
	{
		Messenger<int, int, Vector3>.AddListener("TrafficCollected", OnTrafficCollected);
		Messenger.AddListener("PlayerLanded", OnLanded);
		Messenger.AddListener("PlayerCrashLanded", OnLanded);
		Messenger.AddListener("GameplayStart", OnLanded);
	}

	void OnDisable()
	{
		Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", OnTrafficCollected);
		Messenger.RemoveListener("PlayerLanded", OnLanded);
		Messenger.RemoveListener("PlayerCrashLanded", OnLanded);
		Messenger.RemoveListener("GameplayStart", OnLanded);
	}

	void OnTrafficCollected(int type, int lane, Vector3 pos)
	{
		if (type == CharacterManager.Instance.greyBlockType)
		{
			blockCount = 0;
		}
		else
		{
			blockCount++;
		}
	}

	void OnLanded()
	{
		blockCount = 0;
	}

	public int GetBlockCount()
	{
		return blockCount;
	}

	public float GetMultiplier()
	{
		return Mathf.Max(CharacterManager.Instance.minimumMultiplier, 1f + Mathf.Min(9f, blockCount * 0.1f));
	}
}
