/*
 * On gameplay start, builds one static batch of target sprites along the flight path of every jump
 * mark in FlightPlanPrescanner.bestJumpRings, so the prescan must already have run. For each mark
 * it recomputes the jump heights and places a sprite on every sixth ring at that height. The
 * sprites are offset sideways, alternating sides between marks, and the cache is baked once.
 */
using UnityEngine;

public class FlightTargets : MonoBehaviour {

	public SpriteCache spriteCache;

	void Awake () {
		enabled = false;
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger.AddListener("GameplayEnd", OnGameplayEnd);
	}

	// Use this for initialization
	void Start () {

	}

	void OnDestroy() {
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger.RemoveListener("GameplayEnd", OnGameplayEnd);
	}

	TrackServer.Node[] rings;

	private void OnGameplayStart() {
		enabled = true;
		rings = Highway.Instance.rings;

		FlightPlanPrescanner prescanner = FlightPlanPrescanner.Instance;
		var hpos = new SongSync.HighwayPosition();

		int maxTargetsPerMark = 500;

		// Room for 500 sprites per mark, matching the cap below of 500 sprites at one per six path
		// nodes.
		spriteCache.Init(prescanner.bestJumpRings.Length * maxTargetsPerMark);
		Vector3 worldOffset = new Vector3(9.5f, 0.0f, 0.0f);

		for (int i = 0; i < prescanner.bestJumpRings.Length; i++) {
			// Even marks sit at +9.5 and odd marks at -9.5 along the ring's local x, rotated by
			// the ring's orientation.
			if ((i % 2) == 0) {
				worldOffset.x = 9.5f;
			} else {
				worldOffset.x = -9.5f;
			}
			hpos.Init(prescanner.bestJumpRings[i]);
			int numTargetNodes = FlightPathCalculator.Instance.CalculateJumpHeights(hpos, rings, false);
			float[] heights = FlightPathCalculator.Instance.jumpHeightsLocalPlayer;
			int numTargets = Mathf.Min(maxTargetsPerMark * 6, numTargetNodes);
			for (int k = 0; k < numTargets; k+=6) {
				int ringID = prescanner.bestJumpRings[i] + k;
				Vector3 pos = rings[ringID].pos;
				Quaternion rot = rings[ringID].rot;
				// Heights are indexed by the node offset k from the launch ring, the same offset
				// used to pick ringID.
				pos.y = heights[k];
				Vector3 displacedPos = rot*worldOffset;
				spriteCache.AddOne(pos+displacedPos, rot, new Vector3(2.0f, 2.0f, 0.0f));
			}
		}

		spriteCache.Bake();
	}

	private void OnGameplayEnd() {
		enabled = false;
	}
}
