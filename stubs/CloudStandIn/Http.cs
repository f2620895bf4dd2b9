// Part of the cloud stand-in (see StandIn.cs): a small HTTP/1.1 request reader and response writer
// (Content-Length and chunked request bodies, Expect: 100-continue, keep-alive), and the shared
// helpers for the services' files, JSON and times.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn
{
	/// <summary>
	/// Reads HTTP/1.1 requests from a stream and writes replies back, with shared helpers for query
	/// strings, JSON, times and a folder-backed file store. HttpConn refills a 64 KiB buffer only
	/// once it is used up and reads the request line and headers, joining a repeated header to the
	/// earlier value with a comma. It sends the interim 100 Continue only when a body is announced,
	/// then reads a Content-Length or chunked body and drops any chunk trailers. Write adds Date,
	/// Server, Content-Length and Connection headers, leaves the length and body out for 204 and
	/// 304, and leaves the body out for HEAD. ParseQuery keeps the first value of a repeated key
	/// and treats '+' as a space, and the JSON helpers give null instead of throwing on bad input.
	/// FileStore writes each file to a dot-named temporary file and moves it over the target under
	/// one lock shared by all stores, and List hides dot-named entries so those temporary files
	/// never show.
	/// </summary>
	sealed class Request
	{
		public string Method, Target, Scheme, Host;
		/// <summary>The path as sent, still percent-encoded.</summary>
		public string Path;
		public Dictionary<string, string> Query = new Dictionary<string, string>();
		public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public byte[] Body = new byte[0];

		public string Header(string sName) { string s; return Headers.TryGetValue(sName, out s) ? s : null; }
		public string BodyText { get { return Encoding.UTF8.GetString(Body); } }
		public Dictionary<string, string> Form() { return Http.ParseQuery(BodyText); }
		public string Q(string sName) { string s; return Query.TryGetValue(sName, out s) ? s : null; }

		public void SetTarget(string sTarget, string sHost)
		{
			if (sTarget.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || sTarget.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				Uri u = new Uri(sTarget);
				sHost = u.Host.ToLowerInvariant();
				sTarget = u.PathAndQuery;
			}
			Host = sHost;
			Target = sTarget;
			int n = sTarget.IndexOf('?');
			Path = n < 0 ? sTarget : sTarget.Substring(0, n);
			Query = Http.ParseQuery(n < 0 ? "" : sTarget.Substring(n + 1));
		}
	}

	sealed class Response
	{
		public int Status;
		public byte[] Body = new byte[0];
		public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

		public Response(int nStatus) { Status = nStatus; }
		public Response With(string sName, string sValue) { Headers.Add(new KeyValuePair<string, string>(sName, sValue)); return this; }
		public static Response Bytes(int nStatus, byte[] vBody, string sType = "application/octet-stream") { return new Response(nStatus) { Body = vBody }.With("Content-Type", sType); }
		public static Response Text(int nStatus, string s) { return Bytes(nStatus, Encoding.UTF8.GetBytes(s), "text/plain; charset=utf-8"); }
		public static Response Json(int nStatus, JsonNode j) { return Bytes(nStatus, Encoding.UTF8.GetBytes(Http.ToJson(j)), "application/json"); }
		public static Response Xml(int nStatus, string s) { return Bytes(nStatus, Encoding.UTF8.GetBytes(s), "application/xml; charset=utf-8"); }
	}

	sealed class HttpConn
	{
		readonly Stream m_aStream;
		readonly byte[] m_vBuf = new byte[65536];
		int m_nPos, m_nEnd;

		public HttpConn(Stream aStream) { m_aStream = aStream; }

		bool Fill()
		{
			if (m_nPos < m_nEnd)
				return true;
			m_nPos = 0;
			m_nEnd = m_aStream.Read(m_vBuf, 0, m_vBuf.Length);
			return m_nEnd > 0;
		}

		string ReadLine()
		{
			StringBuilder sb = new StringBuilder();
			while (true)
			{
				if (!Fill())
					return sb.Length == 0 ? null : sb.ToString();
				char ch = (char)m_vBuf[m_nPos++];
				if (ch == '\n')
					return sb.ToString().TrimEnd('\r');
				sb.Append(ch);
				if (sb.Length > 65536)
					throw new IOException("line too long");
			}
		}

		void ReadExact(long n, MemoryStream aTo)
		{
			while (n > 0)
			{
				if (!Fill())
					throw new EndOfStreamException();
				int k = (int)Math.Min(n, m_nEnd - m_nPos);
				aTo.Write(m_vBuf, m_nPos, k);
				m_nPos += k;
				n -= k;
			}
		}

		/// <summary>Null when the peer closed the connection.</summary>
		public Request ReadRequest()
		{
			string sLine = ReadLine();
			while (sLine == "")
				sLine = ReadLine();
			if (sLine == null)
				return null;
			string[] v = sLine.Split(' ');
			if (v.Length < 3)
				throw new IOException("bad request line");
			Request r = new Request { Method = v[0].ToUpperInvariant(), Target = v[1] };
			for (sLine = ReadLine(); !string.IsNullOrEmpty(sLine); sLine = ReadLine())
			{
				int n = sLine.IndexOf(':');
				if (n <= 0)
					continue;
				string sName = sLine.Substring(0, n).Trim(), sValue = sLine.Substring(n + 1).Trim();
				string sOld;
				r.Headers[sName] = r.Headers.TryGetValue(sName, out sOld) ? sOld + ", " + sValue : sValue;
			}
			if (r.Method == "CONNECT")
				return r;
			string sChunked = r.Header("Transfer-Encoding"), sLength = r.Header("Content-Length");
			bool bChunked = sChunked != null && sChunked.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
			if ((bChunked || (sLength != null && sLength != "0")) && string.Equals(r.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
				WriteRaw("HTTP/1.1 100 Continue\r\n\r\n");
			MemoryStream aBody = new MemoryStream();
			if (bChunked)
			{
				while (true)
				{
					string sSize = ReadLine();
					if (sSize == null)
						throw new EndOfStreamException();
					long nSize = long.Parse(sSize.Split(';')[0].Trim(), NumberStyles.HexNumber);
					if (nSize == 0)
					{
						while (!string.IsNullOrEmpty(ReadLine())) { }
						break;
					}
					ReadExact(nSize, aBody);
					ReadLine();
				}
			}
			else if (sLength != null)
				ReadExact(long.Parse(sLength), aBody);
			r.Body = aBody.ToArray();
			return r;
		}

		public void WriteRaw(string s)
		{
			byte[] v = Encoding.ASCII.GetBytes(s);
			m_aStream.Write(v, 0, v.Length);
			m_aStream.Flush();
		}

		public void Write(Response aResp, bool bHead, bool bClose)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("HTTP/1.1 ").Append(aResp.Status).Append(' ').Append(Reason(aResp.Status)).Append("\r\n");
			sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
			sb.Append("Server: CloudStandIn\r\n");
			foreach (KeyValuePair<string, string> h in aResp.Headers)
				sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
			if (aResp.Status != 204 && aResp.Status != 304)
				sb.Append("Content-Length: ").Append(aResp.Body.Length).Append("\r\n");
			sb.Append(bClose ? "Connection: close\r\n" : "Connection: keep-alive\r\n");
			sb.Append("\r\n");
			byte[] vHead = Encoding.UTF8.GetBytes(sb.ToString());
			m_aStream.Write(vHead, 0, vHead.Length);
			if (!bHead && aResp.Status != 204 && aResp.Status != 304)
				m_aStream.Write(aResp.Body, 0, aResp.Body.Length);
			m_aStream.Flush();
		}

		static string Reason(int n)
		{
			switch (n)
			{
				case 200: return "OK";
				case 201: return "Created";
				case 202: return "Accepted";
				case 204: return "No Content";
				case 207: return "Multi-Status";
				case 302: return "Found";
				case 400: return "Bad Request";
				case 401: return "Unauthorized";
				case 403: return "Forbidden";
				case 404: return "Not Found";
				case 405: return "Method Not Allowed";
				case 409: return "Conflict";
				case 416: return "Range Not Satisfiable";
				case 502: return "Bad Gateway";
				default: return "Status";
			}
		}
	}

	static class Http
	{
		static readonly JsonSerializerOptions s_aRelaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		public static Dictionary<string, string> ParseQuery(string s)
		{
			Dictionary<string, string> d = new Dictionary<string, string>();
			foreach (string sPart in s.Split('&'))
			{
				if (sPart == "")
					continue;
				int n = sPart.IndexOf('=');
				string sKey = Decode(n < 0 ? sPart : sPart.Substring(0, n));
				if (!d.ContainsKey(sKey))
					d[sKey] = n < 0 ? "" : Decode(sPart.Substring(n + 1));
			}
			return d;
		}

		public static string Decode(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
		public static string Encode(string s) { return Uri.EscapeDataString(s); }
		public static string Get(this Dictionary<string, string> d, string sKey) { string s; return d.TryGetValue(sKey, out s) ? s : null; }

		/// <summary>Non-ASCII text stays as UTF-8 in bodies; bAscii escapes it (for header values).</summary>
		public static string ToJson(JsonNode j, bool bAscii = false) { return bAscii ? j.ToJsonString() : j.ToJsonString(s_aRelaxed); }

		public static JsonNode ParseJson(string s)
		{
			try { return JsonNode.Parse(s); }
			catch (Exception) { return null; }
		}

		public static string Str(JsonNode j, string sKey)
		{
			try { return j?[sKey]?.GetValue<string>(); }
			catch (Exception) { return null; }
		}

		public static string Iso(DateTime t, bool bMillis)
		{
			return t.ToUniversalTime().ToString(bMillis ? "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
		}

		/// <summary>A time the client sent; one without a zone counts as UTC.</summary>
		public static DateTime? ParseTime(string s)
		{
			DateTime t;
			if (s != null && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t))
				return t;
			return null;
		}
	}

	/// <summary>One service's files: a folder of the data folder, one file per cloud file, the
	/// file's last write time being its modified time.</summary>
	sealed class FileStore
	{
		public readonly string Dir;
		static readonly object s_aLock = new object();

		public FileStore(string sDir) { Dir = sDir; }

		public static bool ValidName(string s)
		{
			return !string.IsNullOrEmpty(s) && s != "." && s != ".." && s.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;
		}

		public static string Id(string sName) { return Convert.ToHexString(Encoding.UTF8.GetBytes(sName)).ToLowerInvariant(); }

		public static string NameOf(string sId)
		{
			try { return Encoding.UTF8.GetString(Convert.FromHexString(sId)); }
			catch (Exception) { return null; }
		}

		public bool Exists { get { return Directory.Exists(Dir); } }

		public FileInfo Get(string sName)
		{
			if (!ValidName(sName))
				return null;
			FileInfo f = new FileInfo(System.IO.Path.Combine(Dir, sName));
			return f.Exists ? f : null;
		}

		/// <summary>Files and folders (but hidden ones), ordered by name; null when the folder is missing.</summary>
		public FileSystemInfo[] List()
		{
			lock (s_aLock)
				return Exists ? new DirectoryInfo(Dir).GetFileSystemInfos().Where(f => !f.Name.StartsWith(".")).OrderBy(f => f.Name, StringComparer.Ordinal).ToArray() : null;
		}

		public FileInfo Put(string sName, byte[] vData, DateTime? tModifiedUtc)
		{
			lock (s_aLock)
			{
				Directory.CreateDirectory(Dir);
				string sPath = System.IO.Path.Combine(Dir, sName), sTemp = System.IO.Path.Combine(Dir, ".upload-" + Guid.NewGuid().ToString("N"));
				File.WriteAllBytes(sTemp, vData);
				File.Move(sTemp, sPath, true);
				File.SetLastWriteTimeUtc(sPath, tModifiedUtc ?? DateTime.UtcNow);
				return new FileInfo(sPath);
			}
		}

		public bool Delete(string sName)
		{
			lock (s_aLock)
			{
				FileInfo f = Get(sName);
				if (f == null)
					return false;
				f.Delete();
				return true;
			}
		}
	}
}
