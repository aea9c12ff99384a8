/*
 * Routes log text to the Unity console. LogError adds an "error " prefix and logs as an error in
 * the editor but as a plain message in builds. It passes the context object when one is given. Log
 * discards its text; Log2 always writes it.
 */
using Sun;
using UnityEngine;

public static class Logger
{
	public static void LogError(string errorText)
	{
		Logger.LogError(errorText, null);
	}

	public static void LogError(string errorText, Object o)
	{
		errorText = "error " + errorText;
        if (Application.isEditor)
		{
			if (o != null)
			{
				Debug.LogError(errorText, o);
			}
			else
			{
				Debug.LogError(errorText);
			}
		}
		else
		{
			if (o != null)
			{
                Debug.Log(errorText, o);
			}
			else
			{
				Debug.Log(errorText);
			}
		}
	}

	public static void Log(string logText)
	{
	}

	public static void Log2(string str)
	{
		Debug.Log(str);
	}
}
