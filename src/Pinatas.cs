/*
 * On gameplay start, places one piñata a third of the way through each optimal jump at that jump's
 * best height, or disables itself if piñatas are off. Each frame it detects the playhead crossing
 * each piñata's stored ring and plays a reward sound when the surfer is jumping within 3 height
 * units of it.
 */
using UnityEngine;


public class Pinatas : MonoBehaviour {

	public GameObject pinata;
	public Surfer surfer;

	private struct Pina
	{
		public float ring;
		public float height;
		public GameObject go;
	}

	private Pina[] pinas;
	private float prevPlayerPos;

	void OnEnable () {
		Messenger.AddListener("GameplayStart", OnGameplayStart);
	}

	void OnDisable () {
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
	}

	private void OnGameplayStart()
	{
		if (CharacterManager.Instance.usePinatas)
		{
			TrackServer.Node[] nodes = Highway.Instance.rings;
			int numPinas = 0;
			// Counted first so the array is sized exactly before filling.
			for (int i = 0; i < nodes.Length; i++)
			{
				if (nodes[i].isOptimalJump)
				{
					numPinas++;
				}
			}

			pinas = new Pina[numPinas];
			int count = 0;
			for (int i = 0; i < nodes.Length; i++)
			{
				if (nodes[i].isOptimalJump)
				{
					int optimalJumpEnd = Highway.Instance.GetRingFromElapsedTime(nodes[i].seconds + nodes[i].jumpSeconds);
					// Example: a jump starting at ring 30 that ends at ring 42 places the piñata
					// at ring 34, since integer division makes (42-30)/3 equal 4.
					int idx = i + (optimalJumpEnd - i)/3;
					float height = nodes[idx].veryBestJumps_JumpHeight;
					
					TrackServer.Node node = nodes[idx];

					Vector3 pos = nodes[idx].pos;
					pos.y += height;
					Quaternion rot = nodes[idx].rot;
		       
					GameObject p = Instantiate(pinata, pos, rot) as GameObject;
					p.transform.parent = transform;

					Pina pina;
					pina.go = p;
					pina.height = height;
					pina.ring = idx;

					pinas[count] = pina;
					count++;
				}
			}
		}
		else
		{
			gameObject.SetActive(false);
		}
	}

	void Update ()
	{
		if (pinas == null)
		{
			return;
		}

		float playerPos = SongSync.Playhead.ringPos;
		for (int i = 0; i < pinas.Length; i++)
		{
			// Comparing with the previous frame's position makes each crossing fire once, even
			// when a frame skips past the ring.
			if (playerPos >= pinas[i].ring && prevPlayerPos < pinas[i].ring && surfer.isJumping)
			{
				//Player is in the 1/3 portion of the optimal jump and doing a deep surf
				float h = Mathf.Abs(surfer.jumpHeight - pinas[i].height);
				float tolerance = 3;
				if (h <= tolerance)
				{
					Debug.Log("Hit pinata!");
					SoundEffectManager.instance.PlayPinataHitReward();
				}
			}
		}
		prevPlayerPos = playerPos;
	}
}
