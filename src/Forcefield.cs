/*
 * A force field that shows where it is hit: OnHit records the point, a mode and a strength, and each
 * hit fades out over a second. The newest hit is handed to the renderer's shader (_HitPoint, _HitMode,
 * _HitStrength).
 */
using UnityEngine;

public class Forcefield : MonoBehaviour
{
	public float fadeSeconds = 1f;

	private Vector3 hitPoint;
	private float hitMode;
	private float hitStrength;

	public void OnHit(Vector3 point, float mode, float strength)
	{
		hitPoint = point;
		hitMode = mode;
		hitStrength = strength;
	}

	void Update()
	{
		if (hitStrength <= 0f)
		{
			return;
		}
		hitStrength = Mathf.Max(0f, hitStrength - Time.deltaTime / fadeSeconds);
		Renderer r = GetComponent<Renderer>();
		Material m = r != null ? r.material : null;
		if (m != null)
		{
			m.SetVector("_HitPoint", new Vector4(hitPoint.x, hitPoint.y, hitPoint.z, 1f));
			m.SetFloat("_HitMode", hitMode);
			m.SetFloat("_HitStrength", hitStrength);
		}
	}
}
