// Stand-in for the LuaInterface fork's table and function references, wrapping MoonSharp's Table and function values.
using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;

namespace LuaInterface
{
	public abstract class LuaBase : IDisposable
	{
		public Lua Owner { get; protected set; }

		public virtual void Dispose()
		{
		}
	}

	public sealed class LuaFunction : LuaBase
	{
		internal readonly DynValue fn;

		internal LuaFunction(Lua owner, DynValue fn)
		{
			Owner = owner;
			this.fn = fn;
		}

		public object[] Call(params object[] args)
		{
			DynValue[] a = (args ?? new object[0]).Select(Owner.ToLua).ToArray();
			return Owner.Results(Owner.Run(() => Owner.script.Call(fn, a)));
		}
	}

	public sealed class LuaTable : LuaBase
	{
		internal readonly Table table;

		internal LuaTable(Lua owner, Table table)
		{
			Owner = owner;
			this.table = table;
		}

		public bool IsOrphaned { get; set; }

		public object this[string key]
		{
			get { return Owner.ToObject(Owner.Index(table, K(key))); }
			set { Owner.SetIndex(table, K(key), Owner.ToLua(value)); }
		}

		public object this[int key]
		{
			get { return Owner.ToObject(Owner.Index(table, DynValue.NewNumber(key))); }
			set { Owner.SetIndex(table, DynValue.NewNumber(key), Owner.ToLua(value)); }
		}

		public int Length
		{
			get { return table.Length; }
		}

		public LuaValue GetValue(string key)
		{
			return LuaValue.From(Owner.Index(table, K(key)));
		}

		public LuaValue RawGetValue(int key)
		{
			return LuaValue.From(table.Get(key));
		}

		public bool ContainsKey(object key)
		{
			return !Owner.Index(table, Owner.ToLua(key)).IsNil();
		}

		public void RawSetValue(LuaValue key, LuaValue value)
		{
			table.Set(key.ToDyn(), value.ToDyn());
		}

		public void RawSet(object key, object value)
		{
			table.Set(Owner.ToLua(key), Owner.ToLua(value));
		}

		public LuaTable NewReference()
		{
			return new LuaTable(Owner, table);
		}

		public IEnumerable<object> IPairs
		{
			get
			{
				for (int i = 1; ; i++)
				{
					DynValue v = table.Get(i);
					if (v.IsNil())
						yield break;
					yield return Owner.ToObject(v);
				}
			}
		}

		public IEnumerable<KeyValuePair<string, object>> SPairs
		{
			get { return Pairs().Where(p => p.Key.Type == DataType.String).Select(p => new KeyValuePair<string, object>(p.Key.String, Owner.ToObject(p.Value))); }
		}

		public object[] ToArray()
		{
			return IPairs.ToArray();
		}

		public void ForEach(Action<object, object> a)
		{
			foreach (var p in Pairs())
				a(Owner.ToObject(p.Key), Owner.ToObject(p.Value));
		}

		public void ForEachS(Action<string, object> a)
		{
			foreach (var p in SPairs.ToList())
				a(p.Key, p.Value);
		}

		public void ForEachSV(Action<string, LuaValue> a)
		{
			foreach (var p in Pairs().Where(p => p.Key.Type == DataType.String))
				a(p.Key.String, LuaValue.From(p.Value));
		}

		public void ForEachI(Action<int, object> a)
		{
			int i = 0;
			foreach (object v in IPairs.ToList())
				a(++i, v);
		}

		public void ForEachV(Action<LuaValue, object> a)
		{
			foreach (var p in Pairs())
				a(LuaValue.From(p.Key), Owner.ToObject(p.Value));
		}

		public void ForEachVV(Action<LuaValue, LuaValue> a)
		{
			foreach (var p in Pairs())
				a(LuaValue.From(p.Key), LuaValue.From(p.Value));
		}

		static DynValue K(string key)
		{
			return key == null ? DynValue.Nil : DynValue.NewString(key);
		}

		List<TablePair> Pairs()
		{
			return table.Pairs.ToList();
		}
	}
}
