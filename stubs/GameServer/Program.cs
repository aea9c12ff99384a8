// Stand-in for the game's web server: the command line, a small HTTP/1.1 listener on 127.0.0.1 and the form reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace GameServer
{
	public class Request
	{
		public string Method;
		public string Path;
		public Dictionary<string, string> Fields = new Dictionary<string, string>();
		public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

		public string this[string name] { get { string v; return Fields.TryGetValue(name, out v) ? v : null; } }
	}

	public class Reply
	{
		public int Status = 200;
		public string ContentType = "text/xml; charset=utf-8";
		public byte[] Body = new byte[0];

		public static Reply Text(string text, string type = "text/xml; charset=utf-8", int status = 200)
		{
			return new Reply { Status = status, ContentType = type, Body = Encoding.UTF8.GetBytes(text ?? "") };
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = -1;
			var options = new Options();
			for (int i = 0; i < args.Length; i++)
			{
				string a = args[i];
				string next = i + 1 < args.Length ? args[i + 1] : null;
				if (a == "--data" && next != null) { options.DataFolder = next; i++; }
				else if (a == "--motd" && next != null) { options.Motd = next; i++; }
				else if (a == "--admin" && next != null) { options.Admins.Add(ulong.Parse(next)); i++; }
				else if (a == "--sotd" && next != null) { options.Sotd.Add(next); i++; }
				else if (a == "--yash" && next != null && next.Contains('=')) { options.Yash.Add(next); i++; }
				else if (port < 0 && int.TryParse(a, out int p) && p >= 0 && p < 65536) port = p;
				else
				{
					Console.Error.WriteLine("usage: GameServer PORT [--data DIR] [--motd TEXT] [--admin STEAMID] [--sotd \"Title|Artist|DurationMs[|streamURL]\"] [--yash VIDEOID=FILE]");
					return 2;
				}
			}
			if (port < 0) port = 8765;
			if (options.Admins.Count == 0) options.Admins.Add(76561197968121676UL);
			var server = new Endpoints(Store.Load(options.DataFolder), options);
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("listening on http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			Console.Out.Flush();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Task.Run(() => Serve(client, server));
			}
		}

		static void Serve(TcpClient client, Endpoints server)
		{
			using (client)
			{
				try
				{
					NetworkStream net = client.GetStream();
					net.ReadTimeout = 30000;
					Request request = ReadRequest(net);
					if (request == null) return;
					Reply reply;
					try { reply = server.Handle(request); }
					catch (Exception e) { reply = Reply.Text("server error: " + e.Message, "text/plain; charset=utf-8", 500); }
					Console.WriteLine(request.Method + " " + request.Path + " " + reply.Status);
					string head = "HTTP/1.1 " + reply.Status + " " + Reason(reply.Status) + "\r\nContent-Type: " + reply.ContentType +
						"\r\nContent-Length: " + reply.Body.Length + "\r\nConnection: close\r\n\r\n";
					byte[] h = Encoding.ASCII.GetBytes(head);
					net.Write(h, 0, h.Length);
					if (request.Method != "HEAD") net.Write(reply.Body, 0, reply.Body.Length);
					net.Flush();
				}
				catch (IOException) { }
			}
		}

		static string Reason(int status)
		{
			switch (status)
			{
				case 200: return "OK";
				case 400: return "Bad Request";
				case 403: return "Forbidden";
				case 404: return "Not Found";
				case 411: return "Length Required";
				default: return "Internal Server Error";
			}
		}

		static Request ReadRequest(NetworkStream net)
		{
			var head = new MemoryStream();
			while (true)
			{
				int b = net.ReadByte();
				if (b < 0 || head.Length > 65536) return null;
				head.WriteByte((byte)b);
				byte[] h = head.GetBuffer();
				long n = head.Length;
				if (n >= 4 && h[n - 4] == '\r' && h[n - 3] == '\n' && h[n - 2] == '\r' && h[n - 1] == '\n') break;
			}
			string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
			string[] first = lines[0].Split(' ');
			if (first.Length < 2) return null;
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 1; i < lines.Length; i++)
			{
				int c = lines[i].IndexOf(':');
				if (c > 0) headers[lines[i].Substring(0, c).Trim()] = lines[i].Substring(c + 1).Trim();
			}
			var request = new Request { Method = first[0].ToUpperInvariant() };
			string target = first[1];
			int q = target.IndexOf('?');
			request.Path = Uri.UnescapeDataString(q >= 0 ? target.Substring(0, q) : target);
			if (q >= 0) ReadUrlEncoded(target.Substring(q + 1), request);
			string value;
			if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
			{
				byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
				net.Write(cont, 0, cont.Length);
			}
			int length = headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0;
			byte[] body = new byte[length];
			for (int got = 0; got < length; )
			{
				int n = net.Read(body, got, length - got);
				if (n <= 0) return null;
				got += n;
			}
			string type = headers.TryGetValue("Content-Type", out value) ? value : "";
			if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)) ReadMultipart(body, type, request);
			else if (length > 0) ReadUrlEncoded(Encoding.UTF8.GetString(body), request);
			return request;
		}

		static void ReadUrlEncoded(string text, Request request)
		{
			foreach (string pair in text.Split('&'))
			{
				if (pair.Length == 0) continue;
				int e = pair.IndexOf('=');
				string name = HttpUtility.UrlDecode(e >= 0 ? pair.Substring(0, e) : pair, Encoding.UTF8);
				request.Fields[name] = e >= 0 ? HttpUtility.UrlDecode(pair.Substring(e + 1), Encoding.UTF8) : "";
			}
		}

		// Each part: --boundary CRLF headers CRLF CRLF content CRLF; a part with a filename is a file.
		static void ReadMultipart(byte[] body, string type, Request request)
		{
			int bi = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
			if (bi < 0) return;
			byte[] mark = Encoding.ASCII.GetBytes("--" + type.Substring(bi + 9).Trim('"', ' '));
			int pos = IndexOf(body, mark, 0);
			while (pos >= 0)
			{
				int start = pos + mark.Length;
				if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-')) break;
				int end = IndexOf(body, mark, start);
				if (end < 0) break;
				int split = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
				if (split < 0 || split > end) break;
				string partHead = Encoding.UTF8.GetString(body, start, split - start);
				int contentStart = split + 4, contentEnd = end - 2;
				byte[] content = new byte[Math.Max(0, contentEnd - contentStart)];
				Array.Copy(body, contentStart, content, 0, content.Length);
				string name = HeaderParam(partHead, "name");
				if (name != null)
				{
					if (HeaderParam(partHead, "filename") != null) request.Files[name] = content;
					else request.Fields[name] = Encoding.UTF8.GetString(content);
				}
				pos = end;
			}
		}

		static string HeaderParam(string head, string param)
		{
			foreach (string piece in head.Split(';', '\n'))
			{
				string t = piece.Trim();
				if (t.StartsWith(param + "=", StringComparison.OrdinalIgnoreCase)) return t.Substring(param.Length + 1).Trim('"', '\r');
			}
			return null;
		}

		static int IndexOf(byte[] hay, byte[] needle, int from)
		{
			for (int i = from; i <= hay.Length - needle.Length; i++)
			{
				int j = 0;
				while (j < needle.Length && hay[i + j] == needle[j]) j++;
				if (j == needle.Length) return i;
			}
			return -1;
		}
	}
}
