/*
 * Counts the particle collisions that hit this object.
 */
using UnityEngine;

public class ParticleCollisionReporter : MonoBehaviour {

	private int numCollisions;
	
	void OnParticleCollision(GameObject other) {
		numCollisions++;
	}
}
