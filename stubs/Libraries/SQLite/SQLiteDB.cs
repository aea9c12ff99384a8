// Stand-in for the SQLiteDB/SQLiteQuery asset wrapper, handing on to Microsoft.Data.Sqlite: the database image lives in the caller's stream.
using System;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

public class SQLiteDB
{
	internal SqliteConnection conn;
	Stream stream;
	string path;

	public void OpenStream(string name, Stream s)
	{
		stream = s;
		path = Path.Combine(Path.GetTempPath(), "sqlitedb_" + name + "_" + Guid.NewGuid().ToString("N") + ".db");
		s.Position = 0;
		using (var f = File.Create(path))
			s.CopyTo(f);
		conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
		conn.Open();
	}

	internal void WriteBack()
	{
		byte[] image = File.ReadAllBytes(path);
		stream.SetLength(0);
		stream.Write(image, 0, image.Length);
	}

	public void Close()
	{
		if (conn == null)
			return;
		conn.Dispose();
		conn = null;
		WriteBack();
		File.Delete(path);
	}

	public long LastInsertRowId()
	{
		using (var c = conn.CreateCommand())
		{
			c.CommandText = "SELECT last_insert_rowid()";
			return (long)c.ExecuteScalar();
		}
	}
}

public class SQLiteQuery
{
	readonly SQLiteDB db;
	readonly SqliteCommand cmd;
	SqliteDataReader reader;

	public SQLiteQuery(SQLiteDB db, string sql)
	{
		this.db = db;
		var b = new StringBuilder();
		char quote = '\0';
		int n = 0;
		foreach (char c in sql)
		{
			if (quote != '\0')
				quote = c == quote ? '\0' : quote;
			else if (c == '\'' || c == '"' || c == '`')
				quote = c;
			else if (c == '?')
			{
				b.Append("@p").Append(++n);
				continue;
			}
			b.Append(c);
		}
		cmd = db.conn.CreateCommand();
		cmd.CommandText = b.ToString();
		cmd.Prepare();
	}

	void Add(object value)
	{
		cmd.Parameters.AddWithValue("@p" + (cmd.Parameters.Count + 1), value ?? DBNull.Value);
	}

	public void Bind(string value) { Add(value); }
	public void Bind(int value) { Add(value); }
	public void Bind(long value) { Add(value); }
	public void Bind(double value) { Add(value); }
	public void Bind(byte[] value) { Add(value); }

	public bool Step()
	{
		if (reader == null)
		{
			reader = cmd.ExecuteReader();
			if (reader.RecordsAffected >= 0)
				db.WriteBack();
		}
		return reader.Read();
	}

	public void Reset()
	{
		if (reader != null)
			reader.Dispose();
		reader = null;
		cmd.Parameters.Clear();
	}

	public void Release()
	{
		Reset();
		cmd.Dispose();
	}

	int Col(string name)
	{
		return reader.GetOrdinal(name);
	}

	public bool IsNULL(string col) { return reader.IsDBNull(Col(col)); }
	public string GetString(string col) { return IsNULL(col) ? null : reader.GetString(Col(col)); }
	public int GetInteger(string col) { return IsNULL(col) ? 0 : (int)reader.GetInt64(Col(col)); }
	public byte[] GetBlob(string col) { return IsNULL(col) ? null : reader.GetFieldValue<byte[]>(Col(col)); }
}
