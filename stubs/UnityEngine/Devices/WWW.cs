// Stand-in for the Unity engine's WWW and WWWForm: real requests over HttpClient and file://, finished inside the constructor;
// a host named in WWW.hosts is reached at the address given there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;

namespace UnityEngine
{
	public partial class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All, ConnectTimeout = TimeSpan.FromSeconds(3) }) { Timeout = TimeSpan.FromSeconds(30) };
		byte[] data = new byte[0];
		// Host name -> address on this machine ("http://127.0.0.1:PORT") that the player's --host flag sends that host's requests to.
		public static readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public string url { get; private set; }
		public string error { get; private set; }
		public bool isDone { get { return true; } }
		public float progress { get { return 1f; } }
		public byte[] bytes { get { return data; } }
		public string text
		{
			get
			{
				int bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(data, bom, data.Length - bom);
			}
		}
		public Texture2D texture { get { var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false); tex.LoadImage(data); return tex; } }
		public Texture2D textureNonReadable { get { return texture; } }
		public override bool keepWaiting { get { return false; } }

		public WWW(string url) { Fetch(url, null, null); }
		public WWW(string url, WWWForm form) { Fetch(url, form.data, form.headers); }

		void Fetch(string url, byte[] postData, Dictionary<string, string> headers)
		{
			this.url = url;
			try
			{
				if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) || !url.Contains("://"))
				{
					string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? url.Substring(7) : url;
					if (!File.Exists(path)) path = Uri.UnescapeDataString(path);
					if (File.Exists(path)) data = File.ReadAllBytes(path);
					else error = "Couldn't open file " + path;
					return;
				}
				var uri = new Uri(url);
				if (hosts.TryGetValue(uri.Host, out string to)) url = to.TrimEnd('/') + uri.PathAndQuery;
				var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
				if (postData != null)
				{
					request.Content = new ByteArrayContent(postData);
					foreach (var h in headers)
					{
						if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value)) request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
				}
				using (HttpResponseMessage response = client.Send(request))
				using (var body = new MemoryStream())
				{
					response.Content.ReadAsStream().CopyTo(body);
					data = body.ToArray();
					if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			}
			catch (Exception e)
			{
				error = e.Message;
			}
		}

		public void LoadImageIntoTexture(Texture2D tex) { tex.LoadImage(data); }
		public MovieTexture GetMovieTexture() { return new MovieTexture(); }

		// Decodes a RIFF/WAVE file (8/16/24/32-bit integer or 32-bit float PCM); other formats give null.
		public AudioClip GetAudioClip(bool threeD, bool stream)
		{
			byte[] b = data;
			if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
			int format = 0, channels = 0, rate = 0, bits = 0;
			for (int p = 12; p + 8 <= b.Length; )
			{
				string id = Encoding.ASCII.GetString(b, p, 4);
				int size = BitConverter.ToInt32(b, p + 4), start = p + 8;
				if (size < 0) return null;
				size = Math.Min(size, b.Length - start);
				if (id == "fmt " && size >= 16)
				{
					format = BitConverter.ToUInt16(b, start);
					channels = BitConverter.ToUInt16(b, start + 2);
					rate = BitConverter.ToInt32(b, start + 4);
					bits = BitConverter.ToUInt16(b, start + 14);
					if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, start + 24);
				}
				else if (id == "data" && channels > 0 && rate > 0 && (format == 1 || (format == 3 && bits == 32)))
				{
					int width = bits / 8;
					if (width < 1 || width > 4) return null;
					var samples = new float[size / width / channels * channels];
					for (int i = 0; i < samples.Length; i++)
					{
						int o = start + i * width;
						if (format == 3) samples[i] = BitConverter.ToSingle(b, o);
						else if (width == 1) samples[i] = (b[o] - 128) / 128f;
						else
						{
							int v = 0;
							for (int k = 0; k < width; k++) v |= b[o + k] << (8 * (4 - width + k));
							samples[i] = v / 2147483648f;
						}
					}
					AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(url.Split('?')[0]), samples.Length / channels, channels, rate, stream);
					clip.SetData(samples, 0);
					return clip;
				}
				p = start + size + (size & 1);
			}
			return null;
		}

		public void Dispose() { }

		public static string EscapeURL(string s) { return HttpUtility.UrlEncode(s, Encoding.UTF8); }
		public static string UnEscapeURL(string s) { return HttpUtility.UrlDecode(s, Encoding.UTF8); }
	}

	public partial class WWWForm
	{
		readonly List<(string name, byte[] value, string fileName, string mimeType)> fields = new List<(string, byte[], string, string)>();
		readonly string boundary = string.Concat(Enumerable.Range(0, 40).Select(i => (char)('a' + System.Random.Shared.Next(26))));
		bool hasBinary;

		public void AddField(string fieldName, string value) { AddField(fieldName, value, Encoding.UTF8); }
		public void AddField(string fieldName, string value, Encoding e) { fields.Add((fieldName, e.GetBytes(value ?? ""), null, "text/plain; charset=\"" + e.WebName + "\"")); }
		public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }
		public void AddBinaryData(string fieldName, byte[] contents)
		{
			fields.Add((fieldName, contents ?? new byte[0], fieldName + ".dat", "application/octet-stream"));
			hasBinary = true;
		}

		public Dictionary<string, string> headers
		{
			get { return new Dictionary<string, string> { { "Content-Type", hasBinary ? "multipart/form-data; boundary=" + boundary : "application/x-www-form-urlencoded" } }; }
		}

		public byte[] data
		{
			get
			{
				var body = new MemoryStream();
				void Put(string s) { byte[] a = Encoding.UTF8.GetBytes(s); body.Write(a, 0, a.Length); }
				foreach (var f in fields)
				{
					if (!hasBinary)
					{
						if (body.Length > 0) Put("&");
						Put(HttpUtility.UrlEncode(f.name) + "=" + HttpUtility.UrlEncode(f.value));
						continue;
					}
					Put("--" + boundary + "\r\nContent-Type: " + f.mimeType + "\r\nContent-disposition: form-data; name=\"" + f.name + "\"");
					Put((f.fileName != null ? "; filename=\"" + f.fileName + "\"" : "") + "\r\n\r\n");
					body.Write(f.value, 0, f.value.Length);
					Put("\r\n");
				}
				if (hasBinary) Put("--" + boundary + "--\r\n");
				return body.ToArray();
			}
		}
	}
}

namespace UnityEngine.Networking
{
	// Named by `using UnityEngine.Networking;` in src; nothing in src calls it yet.
	public partial class UnityWebRequest { }
}
