/*
 * Sits on an object built by skin code (see Killswitch) and sends it to the DeathRow when a run of
 * the skin code ends ("CheckKeepAlive") without having kept it alive.
 */
using UnityEngine;

public class KillswitchWatcher : MonoBehaviour
{
	public int keepAliveCode;

	void OnEnable()
	{
		Messenger<int>.AddListener("CheckKeepAlive", OnCheckKeepAlive);
	}

	void OnDisable()
	{
		Messenger<int>.RemoveListener("CheckKeepAlive", OnCheckKeepAlive);
	}

	void OnCheckKeepAlive(int code)
	{
		if (code != keepAliveCode)
		{
			DeathRow.Instance.Add(gameObject);
		}
	}
}
