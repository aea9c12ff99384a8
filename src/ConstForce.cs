/*
 * Every frame sets each smoke plume component on this object to push along its forward direction
 * times speed, so the push follows the object's rotation.
 */
using UnityEngine;
using System.Collections.Generic;

public class ConstForce : MonoBehaviour {
    public float speed;

    void Start () {
		
	}

    void Update() {
        // Fetched anew each frame, so plumes added or removed at runtime are picked up.
        List<PigeonCoopToolkit.Effects.Trails.SmokePlume> things = new List<PigeonCoopToolkit.Effects.Trails.SmokePlume>(GetComponents<PigeonCoopToolkit.Effects.Trails.SmokePlume>());
        foreach (PigeonCoopToolkit.Effects.Trails.SmokePlume s in things)
        {
            s.ConstantForce = transform.forward * speed;
        }
    }
	
}
