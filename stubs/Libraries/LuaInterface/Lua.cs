// Stand-in for the LuaInterface library (a modified fork), handing on to MoonSharp: the Lua state, registration of .NET methods, errors.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using MoonSharp.Interpreter;

namespace LuaInterface
{
	public static class LuaAPI
	{
		public class LuaInternalException : Exception
		{
			public LuaInternalException(string message, Exception inner = null) : base(message, inner) { }
		}
	}

	public class LuaException : Exception
	{
		public LuaException(string message, Exception inner) : base(message, inner) { }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class LuaGlobalAttribute : Attribute
	{
		public string Name { get; set; }
		public string Description { get; set; }
	}

	public static class LuaRegistrationHelper
	{
		public static void TaggedInstanceMethods(Lua lua, object o)
		{
			foreach (MethodInfo m in o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
			{
				var a = m.GetCustomAttribute<LuaGlobalAttribute>();
				if (a != null)
					lua.RegisterFunction(a.Name ?? m.Name, o, m);
			}
		}
	}

	public class Lua : IDisposable
	{
		internal Script script;
		DynValue getter, setter;

		static Lua()
		{
			UserData.RegistrationPolicy = MoonSharp.Interpreter.Interop.InteropRegistrationPolicy.Automatic;
		}

		public Lua()
		{
			script = new Script(CoreModules.Preset_Complete);
		}

		public object this[string name]
		{
			get { return ToObject(Index(script.Globals, DynValue.NewString(name))); }
			set { SetIndex(script.Globals, DynValue.NewString(name), ToLua(value)); }
		}

		public LuaTable NewTable()
		{
			return new LuaTable(this, new Table(script));
		}

		public LuaTable NewTable(int narr, int nrec)
		{
			return NewTable();
		}

		public LuaFunction GetFunction(string name)
		{
			return this[name] as LuaFunction;
		}

		public object[] DoString(string chunk)
		{
			return DoStringFromFile(chunk, "chunk");
		}

		public object[] DoStringFromFile(string chunk, string path)
		{
			return Results(Run(() => script.DoString(chunk, null, path)));
		}

		public void CleanLeaks()
		{
		}

		public void Dispose()
		{
			script = null;
		}

		public LuaFunction RegisterFunction(string path, object target, MethodBase function)
		{
			var m = (MethodInfo)function;
			ParameterInfo[] ps = m.GetParameters();
			DynValue cb = DynValue.NewCallback((ctx, args) =>
			{
				var a = new object[ps.Length];
				for (int i = 0; i < ps.Length; i++)
				{
					if (i >= args.Count && ps[i].HasDefaultValue)
						a[i] = ps[i].DefaultValue;
					else
						a[i] = ToClr(i < args.Count ? args[i] : DynValue.Nil, ps[i].ParameterType, i + 1, path);
				}
				object r;
				try
				{
					r = m.Invoke(target, a);
				}
				catch (TargetInvocationException e)
				{
					Exception inner = e.InnerException;
					if (inner is InterpreterException || inner is LuaAPI.LuaInternalException)
						ExceptionDispatchInfo.Capture(inner).Throw();
					throw new ScriptRuntimeException(inner);
				}
				return m.ReturnType == typeof(void) ? DynValue.Void : ToLua(r);
			}, path);
			SetIndex(script.Globals, DynValue.NewString(path), cb);
			return new LuaFunction(this, cb);
		}

		internal T Run<T>(Func<T> f)
		{
			try
			{
				return f();
			}
			catch (InternalErrorException e)
			{
				throw new LuaAPI.LuaInternalException(e.Message, e);
			}
			catch (InterpreterException e)
			{
				throw new LuaException(e.DecoratedMessage ?? e.Message, e);
			}
		}

		internal object[] Results(DynValue r)
		{
			if (r.Type == DataType.Void || (r.Type == DataType.Tuple && r.Tuple.Length == 0))
				return null;
			if (r.Type == DataType.Tuple)
				return r.Tuple.Select(ToObject).ToArray();
			return new object[] { ToObject(r) };
		}

		internal DynValue Index(Table t, DynValue key)
		{
			if (key.IsNil())
				return DynValue.Nil;
			if (t.MetaTable == null)
				return t.Get(key);
			getter = getter ?? script.LoadString("local t, k = ... return t[k]");
			return Run(() => script.Call(getter, t, key));
		}

		internal void SetIndex(Table t, DynValue key, DynValue value)
		{
			if (t.MetaTable == null)
			{
				t.Set(key, value);
				return;
			}
			setter = setter ?? script.LoadString("local t, k, v = ... t[k] = v");
			Run(() => script.Call(setter, t, key, value));
		}

		internal object ToObject(DynValue v)
		{
			switch (v.Type)
			{
				case DataType.Boolean: return v.Boolean;
				case DataType.Number: return v.Number;
				case DataType.String: return v.String;
				case DataType.Table: return new LuaTable(this, v.Table);
				case DataType.Function:
				case DataType.ClrFunction: return new LuaFunction(this, v);
				case DataType.UserData: return v.UserData.Object;
				case DataType.Tuple: return v.Tuple.Length > 0 ? ToObject(v.Tuple[0]) : null;
				default: return null;
			}
		}

		internal DynValue ToLua(object o)
		{
			switch (o)
			{
				case null: return DynValue.Nil;
				case DynValue d: return d;
				case bool b: return DynValue.NewBoolean(b);
				case string s: return DynValue.NewString(s);
				case LuaTable t: return DynValue.NewTable(t.table);
				case LuaFunction f: return f.fn;
				case LuaValue lv: return lv.ToDyn();
				case char c: return DynValue.NewString(c.ToString());
			}
			if (o.GetType().IsPrimitive || o is decimal)
				return DynValue.NewNumber(Convert.ToDouble(o));
			return UserData.Create(o) ?? DynValue.Nil;
		}

		internal object ToClr(DynValue v, Type t, int argn, string fname)
		{
			if (t == typeof(LuaValue))
				return LuaValue.From(v);
			Type u = Nullable.GetUnderlyingType(t) ?? t;
			if (v.IsNil())
				return t.IsValueType && u == t ? Activator.CreateInstance(t) : null;
			object o = ToObject(v);
			if (u.IsInstanceOfType(o))
				return o;
			if (u == typeof(bool))
				return v.CastToBool();
			if (u == typeof(string) && v.Type == DataType.Number)
				return v.CastToString();
			double? d = v.CastToNumber();
			if (d != null && (u.IsPrimitive || u.IsEnum || u == typeof(decimal)))
			{
				if (u == typeof(double) || u == typeof(float) || u == typeof(decimal))
					return Convert.ChangeType(d.Value, u);
				return u.IsEnum ? Enum.ToObject(u, (long)d.Value) : Convert.ChangeType((long)d.Value, u);
			}
			throw new ScriptRuntimeException("bad argument #" + argn + " to '" + fname + "' (" + u.Name + " expected, got " + v.Type.ToLuaTypeString() + ")");
		}
	}
}
