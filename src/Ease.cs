/*
 * Easing curves for tweens: each takes a start and an end value and a progress t from 0 to 1 and
 * returns the eased value between them (the _v3 forms do it per component). punch gives a shake that
 * starts at zero, swings past the amount and dies away by t = 1.
 */
using UnityEngine;

public static class Ease
{
	public static float easeInExpo(float start, float end, float t)
	{
		if (t <= 0f) return start;
		return start + (end - start) * Mathf.Pow(2f, 10f * (t - 1f));
	}

	public static float easeOutExpo(float start, float end, float t)
	{
		if (t >= 1f) return end;
		return start + (end - start) * (1f - Mathf.Pow(2f, -10f * t));
	}

	public static float easeInOutQuint(float start, float end, float t)
	{
		t *= 2f;
		if (t < 1f) return start + (end - start) * 0.5f * t * t * t * t * t;
		t -= 2f;
		return start + (end - start) * 0.5f * (t * t * t * t * t + 2f);
	}

	public static Vector3 easeInExpo_v3(Vector3 start, Vector3 end, float t)
	{
		return new Vector3(easeInExpo(start.x, end.x, t), easeInExpo(start.y, end.y, t), easeInExpo(start.z, end.z, t));
	}

	public static Vector3 easeOutExpo_v3(Vector3 start, Vector3 end, float t)
	{
		return new Vector3(easeOutExpo(start.x, end.x, t), easeOutExpo(start.y, end.y, t), easeOutExpo(start.z, end.z, t));
	}

	public static float punch(float amount, float t)
	{
		if (t <= 0f || t >= 1f) return 0f;
		return amount * Mathf.Pow(2f, -8f * t) * Mathf.Sin(t * Mathf.PI * 6f);
	}
}
