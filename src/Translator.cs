/*
 * Returns the given string unchanged and records each distinct string once in a lazily created
 * dictionary mapping it to itself.
 */
using System.Collections.Generic;

public static class Translator
{	
	static bool isWriteMode = true;
	
	public static string Translate(string en_string)
	{
		if(dict == null)
		{
			dict = new Dictionary<string, string>();
		}

		if(!dict.ContainsKey(en_string))
			dict.Add(en_string, en_string);
		return en_string;
	}
	
	private static Dictionary<string, string> dict;
}
