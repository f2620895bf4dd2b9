// Part of the cloud stand-in (see StandIn.cs): stands in for MagentaCLOUD as CloudMagenta uses it:
// the sign-in page accounts.login.idm.telekom.com/oauth2/auth, the token endpoint /oauth2/tokens,
// the OCS calls cloud/user (account id, e-mail) and core/getapppassword on magentacloud.de, and
// WebDAV under remote.php/dav/files/<id>/Quatetec (PROPFIND, MKCOL, PUT, GET, DELETE) with Basic
// authentication by e-mail and app password. One account; its app folder is <data>/magenta/,
// missing until MKCOL creates it (or someone copies files there).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn
{
	/// <summary>
	/// Routes two hosts: the sign-in host's authorize and token paths go to the shared OAuth
	/// object, whose code exchange answers a fixed scope, and the cloud host's paths go to OCS or
	/// WebDAV handlers. OCS calls need a bearer token issued for this service and return either the
	/// fixed account's id and e-mail or the saved app password inside an ocs meta/data envelope.
	/// WebDAV calls need Basic credentials equal to that e-mail and app password. Only the
	/// account's app folder and the files directly in it are served, from a FileStore, with ETags
	/// built from the last write ticks and, for files, the length.
	/// </summary>
	sealed class Magenta
	{
		public const string UserId = "120049010000000000000001";
		public const string EMail = "user@magentacloud.standin";
		const string SERVICE = "magenta", APP_FOLDER = "Quatetec";
		const string OCS = "/ocs/v1.php/", DAV = "/remote.php/dav/files/";
		readonly OAuth m_aAuth;
		readonly FileStore m_aStore;

		public Magenta(OAuth aAuth, string sDir)
		{
			m_aAuth = aAuth;
			m_aStore = new FileStore(sDir);
		}

		public void Register(Dictionary<string, Func<Request, Response>> aHosts)
		{
			// The code exchange answers scope "userinfo": CloudMagenta then refreshes for
			// "magentacloud", reads cloud/user and core/getapppassword, and only then reports
			// itself signed in.
			aHosts["accounts.login.idm.telekom.com"] = r =>
				r.Path == "/oauth2/auth" ? m_aAuth.Authorize(r, SERVICE) :
				r.Path == "/oauth2/tokens" ? m_aAuth.Token(r, SERVICE, "userinfo") : Response.Text(404, "not found");
			aHosts["magentacloud.de"] = r => r.Path.StartsWith(OCS) ? Ocs(r) : r.Path.StartsWith(DAV) ? Dav(r) : Response.Text(404, "not found");
		}

		static Response OcsReply(int nStatus, int nCode, string sMessage, JsonNode aData)
		{
			return Response.Json(nStatus, new JsonObject
			{
				["ocs"] = new JsonObject
				{
					["meta"] = new JsonObject { ["status"] = nStatus == 200 ? "ok" : "failure", ["statuscode"] = nCode, ["message"] = sMessage },
					["data"] = aData,
				}
			});
		}

		Response Ocs(Request r)
		{
			if (m_aAuth.CheckBearer(r, SERVICE) != null)
				return OcsReply(401, 997, "Current user is not logged in", new JsonArray());
			switch (r.Path.Substring(OCS.Length))
			{
				case "cloud/user":
					return OcsReply(200, 100, "OK", new JsonObject { ["id"] = UserId, ["email"] = EMail, ["display-name"] = "Stand-in user" });
				case "core/getapppassword":
					return OcsReply(200, 100, "OK", new JsonObject { ["apppassword"] = m_aAuth.MagentaAppPassword });
			}
			return OcsReply(404, 998, "Invalid query", new JsonArray());
		}

		bool BasicOk(Request r)
		{
			string sAuth = r.Header("Authorization") ?? "";
			if (!sAuth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				return false;
			try { return Encoding.UTF8.GetString(Convert.FromBase64String(sAuth.Substring(6).Trim())) == EMail + ":" + m_aAuth.MagentaAppPassword; }
			catch (FormatException) { return false; }
		}

		Response Dav(Request r)
		{
			if (!BasicOk(r))
				return Response.Xml(401, DavError("No 'Authorization: Basic' header found. Either the client didn't send one, or the server is misconfigured"))
					.With("WWW-Authenticate", "Basic realm=\"MagentaCLOUD\", charset=\"UTF-8\"");
			string[] v = r.Path.Substring(DAV.Length).TrimEnd('/').Split('/');
			if (Http.Decode(v[0]) != UserId)
				return Response.Xml(403, DavError("Access to another user's files is not allowed"));
			if (v.Length == 1 || Http.Decode(v[1]) != APP_FOLDER || v.Length > 3)
				return Response.Xml(404, DavError("File not found in the stand-in (only the app folder " + APP_FOLDER + " is served)"));
			string sFolderHref = DAV + UserId + "/" + APP_FOLDER + "/";
			if (v.Length == 2)
			{
				switch (r.Method)
				{
					case "PROPFIND":
						if (!m_aStore.Exists)
							return Response.Xml(404, DavError("File with name " + APP_FOLDER + " could not be located"));
						StringBuilder sb = new StringBuilder();
						sb.Append(Entry(sFolderHref, new DirectoryInfo(m_aStore.Dir)));
						if (r.Header("Depth") != "0")
							foreach (FileSystemInfo f in m_aStore.List())
								sb.Append(Entry(sFolderHref + Uri.EscapeDataString(f.Name) + (f is FileInfo ? "" : "/"), f));
						return Response.Xml(207, "<?xml version=\"1.0\"?>\n<d:multistatus xmlns:d=\"DAV:\">" + sb + "</d:multistatus>");
					case "MKCOL":
						if (m_aStore.Exists)
							return Response.Xml(405, DavError("The resource you tried to create already exists"));
						Directory.CreateDirectory(m_aStore.Dir);
						return new Response(201);
				}
				return Response.Xml(405, DavError("Method not allowed on the folder"));
			}
			string sName = Http.Decode(v[2]);
			FileInfo aFile = m_aStore.Get(sName);
			switch (r.Method)
			{
				case "PUT":
					if (!FileStore.ValidName(sName))
						return Response.Xml(400, DavError("Invalid name"));
					if (!m_aStore.Exists)
						return Response.Xml(409, DavError("Parent folder does not exist"));
					FileInfo f = m_aStore.Put(sName, r.Body, null);
					return new Response(aFile == null ? 201 : 204).With("ETag", ETag(f));
				case "GET":
				case "HEAD":
					if (aFile == null)
						return Response.Xml(404, DavError("File with name " + sName + " could not be located"));
					return Response.Bytes(200, File.ReadAllBytes(aFile.FullName)).With("ETag", ETag(aFile)).With("Last-Modified", aFile.LastWriteTimeUtc.ToString("r", CultureInfo.InvariantCulture));
				case "DELETE":
					if (aFile == null)
						return Response.Xml(404, DavError("File with name " + sName + " could not be located"));
					m_aStore.Delete(sName);
					return new Response(204);
			}
			return Response.Xml(405, DavError("Method not allowed"));
		}

		static string ETag(FileSystemInfo f)
		{
			return "\"" + f.LastWriteTimeUtc.Ticks.ToString("x") + (f is FileInfo ? ((FileInfo)f).Length.ToString("x") : "") + "\"";
		}

		static string Entry(string sHref, FileSystemInfo f)
		{
			FileInfo aFile = f as FileInfo;
			return "<d:response><d:href>" + SecurityElement.Escape(sHref) + "</d:href><d:propstat><d:prop>"
				+ "<d:getlastmodified>" + f.LastWriteTimeUtc.ToString("r", CultureInfo.InvariantCulture) + "</d:getlastmodified>"
				+ (aFile != null ? "<d:getcontentlength>" + aFile.Length + "</d:getcontentlength><d:resourcetype/><d:getcontenttype>application/octet-stream</d:getcontenttype>" : "<d:resourcetype><d:collection/></d:resourcetype>")
				+ "<d:getetag>" + SecurityElement.Escape(ETag(f)) + "</d:getetag>"
				+ "</d:prop><d:status>HTTP/1.1 200 OK</d:status></d:propstat></d:response>";
		}

		static string DavError(string sMessage)
		{
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<d:error xmlns:d=\"DAV:\"><d:message>" + SecurityElement.Escape(sMessage) + "</d:message></d:error>";
		}
	}
}
