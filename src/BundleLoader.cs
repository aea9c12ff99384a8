/*
 * Lets Lua scripts load add-on content through a global AssetBundles table, whose missing keys
 * call LoadAssetBundle with ".as2assets" appended. A load decompresses the gzip file into a
 * self-deleting temp file, reads it as a zip, and checks the Version, Name and UnityVersion
 * entries. It then picks the bundle for this platform by pointer size and loads it from memory or
 * through a temporary file, checking the CRC of every entry it reads. Loaded bundles and temp
 * paths are tracked so that Dispose can unload and delete them. Any load after disposal throws.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using LuaInterface;
using Ionic.Zip;
using Ionic.Crc;
using Ionic.Zlib;
using System.Text.RegularExpressions;

public sealed class BundleLoader : IDisposable
{
	private readonly List<AssetBundle> _bundles = new List<AssetBundle>();
	private readonly List<string> _temp_files = new List<string>();
	private readonly LuaTable _table;
	private readonly Func<string> _getBasePath;
	private readonly Action<string> _log;
	private bool _disposed;
	private const string _InvalidAsset = "File is not an AS2Asset file.";

	public BundleLoader(Lua lua, Func<string> get_base_path, Action<string> log = null)
	{
		_getBasePath = get_base_path;
		_log = log ?? Debug.Log;

		// This must run before DoString, because the chunk copies the LoadAssetBundle global into
		// a local.
		LuaRegistrationHelper.TaggedInstanceMethods(lua, this);
		// Keys are lowercased. AssetBundles.Foo first checks the raw "foo" slot. On a miss it
		// loads "foo.as2assets" and caches the result under both "Foo" and "foo". Non-string keys
		// raise an error at the caller's level, and setting __metatable to false hides the
		// metatable.
		_table = (LuaTable)lua.DoString(@"--AssetBundles metatable
			local LoadAssetBundle, tolower, rawget = LoadAssetBundle, string.lower, rawget
			local table = setmetatable({}, {
				__metatable = false,
				__index = function(table, name)
					if type(name) ~= 'string' then error('expected string name, got ' .. type(name), 2) end
					local ret
					local upper = name
					name = tolower(name)
					if upper == name then
						upper = nil
					else
						ret = rawget(table, name)
						if ret ~= nil then
							table[upper] = ret
							return ret
						end
					end
					ret = LoadAssetBundle(name .. '.as2assets')
					table[name] = ret
					if upper ~= nil then table[upper] = ret end
					return ret
				end,
			})
			AssetBundles = table
			return table
		")[0];
	}

	private static ObjectDisposedException _DisposedException()
	{
		return new ObjectDisposedException("BundleLoader");
	}

	private void _Dispose(bool disposing)
	{
		if (_disposed) return;

		foreach (var file in _temp_files)
		{
			try { File.Delete(file); }
			catch (Exception ex) { Debug.LogWarning("Failed to delete temporary file " + file + "\n" + ex); }
		}

		// The finalizer path only deletes temp files. The Lua table and the bundles are touched
		// only from Dispose, because managed objects must not be used during finalization.
		if (disposing)
		{
			_table.Dispose();
			foreach (var bundle in _bundles) bundle.Unload(true);
			_bundles.Clear();
		}

		_disposed = true;
	}

	~BundleLoader() { _Dispose(false); }

	public void Dispose()
	{
		_Dispose(true);
		GC.SuppressFinalize(this);
	}

	[LuaGlobal(Description = "Loads the asset bundle and adds it to the global AssetBundles table. The table has a metamethod that calls this function if a key doesn't exist; it is the preferred way to load asset bundles.")]
	public LuaAssetBundle LoadAssetBundle(string file)
	{
		if (_disposed) throw _DisposedException();
		if (file == null) throw new ArgumentNullException("file");

		string base_dir = _getBasePath();
		file = Path.Combine(base_dir, file);
		CodeEditor.VerifyPathContains(base_dir, file);

		_log("Loading AS2Asset: " + file);
		string file_name = Path.GetFileNameWithoutExtension(file);
		// The random suffix keeps repeated loads of the same name apart, and DeleteOnClose removes
		// the file when the using block ends.
		using (var stream = new FileStream(Application.temporaryCachePath + "/AssetBundle_" + file_name
			+ UnityEngine.Random.Range(0, int.MaxValue), FileMode.Create, FileAccess.ReadWrite, FileShare.None,
			4096, FileOptions.DeleteOnClose))
		{
			try
			{
				// The whole archive is decompressed first because the zip reader needs a seekable
				// stream. The rewind at the next step makes it read from byte 0.
				using (var gzip = new GZipStream(File.Open(file, FileMode.Open), CompressionMode.Decompress))
					_CopyStream(gzip, stream);
				stream.Position = 0;

				using (var zip = ZipFile.Read(stream, new ReadOptions { Encoding = System.Text.Encoding.UTF8 }))
				{
					var version = _GetMetadata(zip, "Version", _InvalidAsset);
					// For "Audiosurf2Assets/1.2.5", group 1 is "1" and group 2 is "2": the file is
					// accepted with a warning. A version like "2.0.0" throws, and the third number
					// is ignored.
					var match = System.Text.RegularExpressions.Regex.Match(version, @"^Audiosurf2Assets/(\d+)\.(\d+)\.\d+$");
					if (!match.Success) throw _AssetException();
					if (match.Groups[1].Value != "1")
						throw new NotSupportedException("AS2Asset file is version " + match.Groups[1].Value
							+ ". Only version 1 is supported.");
					version = match.Groups[2].Value;
					if (version != "0")
						_log("Warning: AS2Asset is version 1." + version + ". Only version 1.0 is supported.");

					// The archive's Name entry, not the file name, becomes the table key below.
					string name = _GetMetadata(zip, "Name");
					if (name != file_name)
						_log($"Warning: AS2Asset filename is \"{file_name}\" and its actual name is \"{name}\". "
							+ "The actual name will be used.");

					string unity_version = _GetMetadata(zip, "UnityVersion");
					if (unity_version != Application.unityVersion) _log(string.Format("Warning: AS2Asset was built with " +
						"Unity version {0}. AS2 is currently using Unity {1}.", unity_version, Application.unityVersion));

					// A 4-byte pointer means a 32-bit process.
					string os = IntPtr.Size == 4 ? "Win32" : "Win64";
					var asset = zip["AssetBundles\\" + os];
					if (asset == null) throw new FormatException("AS2Asset file does not support this platform.");

					long asset_size = asset.UncompressedSize;
					AssetBundle bundle;
					// Bundles under 8 MiB are read into one array, while larger ones are streamed
					// to disk so they are not held in memory.
					if (asset_size < 8 * 1024 * 1024)
					{
						byte[] temp = new byte[asset_size];
						using (var asset_stream = asset.OpenReader())
						{
							// Reads repeat until every byte has arrived, and a stream that ends
							// early throws. The CRC is checked afterwards, once the whole
							// entry has passed through the stream.
							int offset = 0;
							while (offset < asset_size)
							{
								int read = asset_stream.Read(temp, offset, (int)asset_size - offset);
								if (read == 0) throw new IOException("Read from zip failed");
								offset += read;
							}
							_CheckCrc(asset_stream, asset);
						}

						bundle = AssetBundle.LoadFromMemory(temp);
						_bundles.Add(bundle);
					}
					else
					{
						string temp_file = Application.temporaryCachePath + "/AssetBundle_" + asset.Crc + "_"
							+ Path.GetFileName(name) + UnityEngine.Random.Range(0, int.MaxValue);
						// The path is recorded before writing, so Dispose can retry the delete if
						// the cleanup below fails.
						_temp_files.Add(temp_file);
						try
						{
							using (var asset_stream = File.Open(temp_file, FileMode.Create, FileAccess.Write, FileShare.None))
							{
								using (var src_stream = asset.OpenReader())
								{
									_CopyStream(src_stream, asset_stream);
									_CheckCrc(src_stream, asset);
								}
							}

							bundle = AssetBundle.LoadFromFile(temp_file);
							_bundles.Add(bundle);
						}
						finally
						{
							try { File.Delete(temp_file); } catch (Exception ex)
							{ _log("Failed to delete temporary file " + temp_file + "\n" + ex); }
						}
					}

					var handle = new LuaAssetBundle(bundle);
					// RawSet skips __index and stores the bundle under its real name. The __index
					// caller also stores it under the name it requested.
					_table.RawSet(name, handle);
					return handle;
				}
			}
			catch (ZipException ex) { _log(file + "\n" + ex); throw _AssetException(); }
			catch (ZlibException ex) { _log(file + "\n" + ex); throw _AssetException(); }
		}
	}

	private static FormatException _AssetException()
	{
		return new FormatException(_InvalidAsset);
	}

	/// <summary>
	/// err replaces the default message. Version uses it, so an archive without Version is reported
	/// as not an AS2Asset file at all.
	/// </summary>
	private static string _GetMetadata(ZipFile zip, string name, string err = null)
	{
		var entry = zip[name];
		if (entry == null)
			throw new FormatException(err ?? "AS2Asset file missing required entry: " + name);

		using (var stream = entry.OpenReader())
		using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
		{
			string ret = reader.ReadToEnd();
			_CheckCrc(stream, entry);
			return ret;
		}
	}

	private static void _CheckCrc(CrcCalculatorStream stream, ZipEntry entry)
	{
		// The stream's CRC covers only the bytes read so far, so callers must consume the whole
		// entry before comparing.
		if (stream.Crc != entry.Crc)
			throw new BadCrcException("AS2Asset file is corrupt (CRC mismatch)");
	}

	private static void _CopyStream(Stream source, Stream dest)
	{
		// Copies until Read returns 0. Only the length actually read is written, so a partial
		// final chunk is handled.
		byte[] buffer = new byte[4096];
		int length;
		while ((length = source.Read(buffer, 0, 4096)) != 0) dest.Write(buffer, 0, length);
	}
}
