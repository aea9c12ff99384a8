// Stand-in for the LuaInterface fork's LuaValue: a copied Lua value (nil, boolean, number or string) usable as a dictionary key.
using System;
using MoonSharp.Interpreter;

namespace LuaInterface
{
	public enum LuaType
	{
		Nil,
		Boolean,
		Number,
		String,
		Table,
		Function,
		UserData,
		Thread
	}

	public struct LuaValue : IEquatable<LuaValue>
	{
		public static readonly LuaValue Nil = default(LuaValue);
		readonly LuaType type;
		readonly double n;
		readonly string s;

		LuaValue(LuaType type, double n, string s)
		{
			this.type = type;
			this.n = n;
			this.s = s;
		}

		public LuaType Type
		{
			get { return type; }
		}

		public bool IsSupported
		{
			get { return type <= LuaType.String; }
		}

		public string AsString
		{
			get { return s; }
		}

		public float? AsFloat
		{
			get { return type == LuaType.Number ? (float)n : (float?)null; }
		}

		public bool If()
		{
			return type != LuaType.Nil && !(type == LuaType.Boolean && n == 0);
		}

		public bool TryGetAs<T>(ref T value)
		{
			Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			object r = null;
			if (type == LuaType.Number && (t.IsPrimitive || t.IsEnum) && t != typeof(bool) && t != typeof(char))
			{
				if (t == typeof(double) || t == typeof(float))
					r = Convert.ChangeType(n, t);
				else
					r = t.IsEnum ? Enum.ToObject(t, (long)n) : Convert.ChangeType((long)n, t);
			}
			else if (type == LuaType.Boolean && t == typeof(bool))
				r = n != 0;
			else if (type == LuaType.String && t == typeof(string))
				r = s;
			if (r == null)
				return false;
			value = (T)r;
			return true;
		}

		public T OrDefault<T>(T defaultValue)
		{
			TryGetAs(ref defaultValue);
			return defaultValue;
		}

		internal static LuaValue From(DynValue v)
		{
			switch (v.Type)
			{
				case DataType.Boolean: return v.Boolean;
				case DataType.Number: return v.Number;
				case DataType.String: return v.String;
				case DataType.Table: return new LuaValue(LuaType.Table, 0, null);
				case DataType.Function:
				case DataType.ClrFunction: return new LuaValue(LuaType.Function, 0, null);
				case DataType.UserData: return new LuaValue(LuaType.UserData, 0, null);
				case DataType.Thread: return new LuaValue(LuaType.Thread, 0, null);
				case DataType.Tuple: return v.Tuple.Length > 0 ? From(v.Tuple[0]) : Nil;
				default: return Nil;
			}
		}

		internal DynValue ToDyn()
		{
			switch (type)
			{
				case LuaType.Boolean: return DynValue.NewBoolean(n != 0);
				case LuaType.Number: return DynValue.NewNumber(n);
				case LuaType.String: return DynValue.NewString(s);
				default: return DynValue.Nil;
			}
		}

		public static implicit operator LuaValue(bool b)
		{
			return new LuaValue(LuaType.Boolean, b ? 1 : 0, null);
		}

		public static implicit operator LuaValue(double d)
		{
			return new LuaValue(LuaType.Number, d, null);
		}

		public static implicit operator LuaValue(string str)
		{
			return str == null ? Nil : new LuaValue(LuaType.String, 0, str);
		}

		T Cast<T>()
		{
			T r = default(T);
			if (!TryGetAs(ref r))
				throw new InvalidCastException("Lua " + type + " is not " + typeof(T).Name);
			return r;
		}

		T? CastOrNull<T>() where T : struct
		{
			T r = default(T);
			return TryGetAs(ref r) ? r : (T?)null;
		}

		public static explicit operator float(LuaValue v) { return v.Cast<float>(); }
		public static explicit operator double(LuaValue v) { return v.Cast<double>(); }
		public static explicit operator int(LuaValue v) { return v.Cast<int>(); }
		public static explicit operator bool(LuaValue v) { return v.Cast<bool>(); }
		public static explicit operator string(LuaValue v) { return v.s; }
		public static explicit operator float?(LuaValue v) { return v.CastOrNull<float>(); }
		public static explicit operator int?(LuaValue v) { return v.CastOrNull<int>(); }
		public static explicit operator bool?(LuaValue v) { return v.CastOrNull<bool>(); }

		public bool Equals(LuaValue o)
		{
			return type == o.type && n.Equals(o.n) && s == o.s;
		}

		public override bool Equals(object o)
		{
			return o is LuaValue && Equals((LuaValue)o);
		}

		public override int GetHashCode()
		{
			return (int)type ^ n.GetHashCode() ^ (s == null ? 0 : s.GetHashCode());
		}

		public override string ToString()
		{
			return type == LuaType.String ? s : type == LuaType.Number ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : type == LuaType.Boolean ? (n != 0 ? "true" : "false") : type.ToString().ToLowerInvariant();
		}
	}
}
