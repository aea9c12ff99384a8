/*
 * During gameplay, each physics step adds forces to the rigidbody. There is a constant downward
 * pull and an upward push proportional to the highway's current intensity. A spring term pulls
 * toward local height 1. A one-shot kick is added when a traffic pickup or a HoverUp message has
 * set the hit flag since the previous step.
 */
using UnityEngine;


public class Hovercraft : MonoBehaviour
{
    public float upForce = 0.1f;
    public float intensityUpForceScaler = 10;
    public Vector3 hitTraffic_upForce_OneShot;
    bool hit;

    Rigidbody rb;

	void OnEnable ()
    {
        Messenger<int,int,Vector3>.AddListener("TrafficCollected", OnTrafficCollected);
        Messenger.AddListener("HoverUp", OnHoverUp);

	}

    void OnDisable()
    {
        Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", OnTrafficCollected);
        Messenger.RemoveListener("HoverUp", OnHoverUp);
    }

    void OnTrafficCollected(int i1, int i2, Vector3 v1)
    {
        OnHoverUp();
    }

    void OnHoverUp()
    {
        this.hit = true;
    }

    void FixedUpdate ()
    {
        if (Game.Instance.gameplayStarted)
        {
            if (rb == null)
            {
                rb = GetComponent<Rigidbody>();
            }

            rb.AddForce(-10 * Vector3.up);

            float intensity = Highway.Instance.GetCurrentIntensity();

            // At local y 0.6 with upForce 0.1, the spring term is 0.04 upward. Above a height of 1
            // it turns downward.
            Vector3 force = (hit ? this.hitTraffic_upForce_OneShot : Vector3.zero) + (intensity * intensityUpForceScaler * Vector3.up) + ((1.0f - this.transform.localPosition.y) * upForce * Vector3.up);
            if (!float.IsNaN(force.x) && !float.IsNaN(force.y) && !float.IsNaN(force.z))
            {
                rb.AddForce(force);
            }

            // The flag is cleared every step, so each hit adds its kick only once.
            hit = false;
        }
    }
}
