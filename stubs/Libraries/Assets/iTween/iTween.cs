// Stand-in for the iTween asset: tweens finish at once (MoveTo places, ValueTo sends its last value), nothing animates.
using System;
using System.Collections;
using UnityEngine;

public partial class iTween : MonoBehaviour
{
	public enum EaseType { easeOutExpo }

	public float time;

	public static Hashtable Hash(params object[] args)
	{
		Hashtable h = new Hashtable(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i + 1 < args.Length; i += 2)
			h[args[i]] = args[i + 1];
		return h;
	}

	static float Get(Hashtable h, string key, float fallback)
	{
		return h.ContainsKey(key) ? Convert.ToSingle(h[key]) : fallback;
	}

	public static void MoveTo(GameObject target, Hashtable args)
	{
		bool local = args.ContainsKey("islocal") && (bool)args["islocal"];
		Vector3 p = local ? target.transform.localPosition : target.transform.position;
		if (args.ContainsKey("position"))
			p = (Vector3)args["position"];
		p = new Vector3(Get(args, "x", p.x), Get(args, "y", p.y), Get(args, "z", p.z));
		if (local)
			target.transform.localPosition = p;
		else
			target.transform.position = p;
	}

	public static void ValueTo(GameObject target, Hashtable args)
	{
		if (!args.ContainsKey("onupdate"))
			return;
		GameObject receiver = args.ContainsKey("onupdatetarget") ? (GameObject)args["onupdatetarget"] : target;
		receiver.SendMessage((string)args["onupdate"], args["to"], SendMessageOptions.DontRequireReceiver);
	}

	public static void PunchScale(GameObject target, Hashtable args) { }

	public static void PunchScale(GameObject target, Vector3 amount, float time) { }

	public static void Stop() { }

	public static void Stop(GameObject target) { }
}

public partial class iTweenEvent : MonoBehaviour
{
	public string tweenName = "";

	public void Play() { }
}
