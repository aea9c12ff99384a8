// Stand-in for the JSONObject asset: a small JSON parser/writer; strings keep their escapes and ToString writes JSON back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public partial class JSONObject
{
	enum Kind { Null, Bool, Number, String, Array, Object }

	Kind kind;
	string raw;
	bool b;
	readonly List<string> keys = new List<string>();
	public List<JSONObject> list = new List<JSONObject>();
	public double n;

	JSONObject() { }

	public JSONObject(string text, bool strict)
	{
		int i = 0;
		Parse(text ?? "", ref i, this);
	}

	public bool HasField(string name) { return keys.Contains(name); }

	public JSONObject GetField(string name)
	{
		int k = keys.IndexOf(name);
		return k < 0 ? null : list[k];
	}

	public JSONObject this[string name] { get { return GetField(name); } }

	public JSONObject this[int index] { get { return list[index]; } }

	public static implicit operator bool(JSONObject o)
	{
		return (object)o != null && (o.kind != Kind.Bool || o.b);
	}

	static void Skip(string s, ref int i)
	{
		while (i < s.Length && char.IsWhiteSpace(s[i]))
			i++;
	}

	static string ReadString(string s, ref int i)
	{
		int start = ++i;
		while (i < s.Length && s[i] != '"')
			i += s[i] == '\\' ? 2 : 1;
		string r = s.Substring(start, Math.Min(i, s.Length) - start);
		i++;
		return r;
	}

	static void Parse(string s, ref int i, JSONObject o)
	{
		Skip(s, ref i);
		if (i >= s.Length)
			return;
		char c = s[i];
		if (c == '{' || c == '[')
		{
			o.kind = c == '{' ? Kind.Object : Kind.Array;
			char close = c == '{' ? '}' : ']';
			i++;
			while (true)
			{
				Skip(s, ref i);
				if (i >= s.Length)
					return;
				if (s[i] == close)
				{
					i++;
					return;
				}
				if (s[i] == ',')
				{
					i++;
					continue;
				}
				string key = null;
				if (o.kind == Kind.Object)
				{
					if (s[i] != '"')
						return;
					key = ReadString(s, ref i);
					Skip(s, ref i);
					if (i < s.Length && s[i] == ':')
						i++;
				}
				JSONObject child = new JSONObject();
				int before = i;
				Parse(s, ref i, child);
				if (i == before)
					return;
				if (key != null)
					o.keys.Add(key);
				o.list.Add(child);
			}
		}
		if (c == '"')
		{
			o.kind = Kind.String;
			o.raw = ReadString(s, ref i);
			return;
		}
		int st = i;
		while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0)
			i++;
		string word = s.Substring(st, i - st);
		if (word == "true" || word == "false")
		{
			o.kind = Kind.Bool;
			o.b = word == "true";
		}
		else if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out o.n))
		{
			o.kind = Kind.Number;
			o.raw = word;
		}
	}

	void Write(StringBuilder sb)
	{
		switch (kind)
		{
			case Kind.Bool: sb.Append(b ? "true" : "false"); break;
			case Kind.Number: sb.Append(raw); break;
			case Kind.String: sb.Append('"').Append(raw).Append('"'); break;
			case Kind.Null: sb.Append("null"); break;
			default:
				sb.Append(kind == Kind.Object ? '{' : '[');
				for (int k = 0; k < list.Count; k++)
				{
					if (k > 0)
						sb.Append(',');
					if (kind == Kind.Object)
						sb.Append('"').Append(keys[k]).Append("\":");
					list[k].Write(sb);
				}
				sb.Append(kind == Kind.Object ? '}' : ']');
				break;
		}
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		Write(sb);
		return sb.ToString();
	}
}
