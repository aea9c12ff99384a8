/*
 * Draws a trail of small cubes from an emitter on the surfer during gameplay. Gameplay start and
 * end messages toggle the component, and start sizes CubeCache and three slot arrays that share
 * one index per cube. Update spawns cubes into a wrapping ring on a fixed tick, shrinks them,
 * drifts them back along z with the song, and re-submits every slot each frame.
 */
using UnityEngine;

[RequireComponent(typeof(CubeCache))]

public class Hair : MonoBehaviour {

	public Surfer surfer;
	public Transform emitter;

	int maxCount = 75;

	CubeCache cubeCache;
	Vector3[] sprays;
	float[] sprayHeights;
	Vector3[] spraySizes;
	int currentSpray;

	float ringPos;
	float counter;

	void Awake() {
		// Stays disabled until OnGameplayStart has built the arrays that Update reads.
		enabled = false;
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger.AddListener("GameplayEnd", OnGameplayEnd);
		Messenger<float>.AddListener("PlayerJumped", OnPlayerJumped);
	}

	void OnDestroy() {
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger.RemoveListener("GameplayEnd", OnGameplayEnd);				
		Messenger<float>.RemoveListener("PlayerJumped", OnPlayerJumped);
	}

	void OnGameplayStart() {
		cubeCache = gameObject.GetComponent<CubeCache>();
		cubeCache.Init(maxCount);

		sprays = new Vector3[maxCount];
		sprayHeights = new float[maxCount];
		spraySizes = new Vector3[maxCount];
		for (int i = 0; i < maxCount; i++) {
			sprays[i] = new Vector3(0.0f, 0.0f, 0.0f);
			sprayHeights[i] = 0.0f;
			spraySizes[i] = new Vector3(1f, 1f, 1f);	
		}
		currentSpray = 0;

		enabled = true;		
	}

	void OnGameplayEnd() {
		enabled = false;
	}

	void OnPlayerJumped(float airSeconds) {
		cubeCache.AddOne(
            Vector3.zero,
            Quaternion.identity,
            Vector3.zero,
            0f,
            Color.black,  // base
            Color.black   // emission
			);

		cubeCache.Bake();
	}

	void SpawnOne() {
		float rng = 0.1f;
		Vector3 offset = new Vector3(Random.Range(-rng, rng), Random.Range(-rng, rng), Random.Range(-rng, rng));
		// The emitter offset rotated by the surfer's rotation, plus the surfer's position, gives
		// the spawn point; the offset adds up to 0.1 of jitter per axis.
		Vector3 emitterPos = surfer.transform.localRotation * emitter.transform.localPosition;
		sprays[currentSpray] = offset + emitterPos + surfer.transform.localPosition;
		sprayHeights[currentSpray] = 0f;
		spraySizes[currentSpray] = new Vector3(0.03f, 0.03f, 0.03f);

		currentSpray += 1;
		if (currentSpray >= maxCount) {
			currentSpray = 0;
		}
	}
	
	void Update () {

		float lastRingPos = ringPos;
		ringPos = SongSync.Playhead.ringPos;
		counter += Time.deltaTime;

		float TARGET_DELTA = 0.033f;

		// Runs once per elapsed 0.033 s, so a long frame catches up with several ticks. Each tick
		// writes 11 slots and then scales every size by 0.8, so a new cube is already 0.024 and
		// its slot is overwritten within seven ticks.
		while (counter > TARGET_DELTA) {
			SpawnOne();
			SpawnOne();
			SpawnOne();
			SpawnOne();
			SpawnOne();
			SpawnOne();
			SpawnOne();
			SpawnOne();
			SpawnOne();
			SpawnOne();
			SpawnOne();
			counter -= TARGET_DELTA;
			
			for (int i = 0; i < maxCount; i++) {
				spraySizes[i] *= 0.8f;
			}
		}

		float ringPosDelta = ringPos - lastRingPos;

		// Scales the ring progress since the last frame; a delta of 2 moves every cube 0.3 back on
		// z.
		float velZ = 0.15f * ringPosDelta;
		for (int i = 0; i < maxCount; i++) {
			sprays[i].z -= velZ;

			cubeCache.AddOne(
			sprays[i],
			Quaternion.identity,
			spraySizes[i],
			sprayHeights[i],
			GlobalColors.HighwayColor,  // base
			GlobalColors.HighwayColor   // emission
			);
		}

		cubeCache.Bake();
	}
}
