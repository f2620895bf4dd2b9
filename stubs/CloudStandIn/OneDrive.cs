// Part of the cloud stand-in (see StandIn.cs): stands in for OneDrive as CloudMicrosoft uses it:
// the sign-in page login.live.com/oauth20_authorize.srf, the token endpoint oauth20_token.srf,
// and on api.onedrive.com the app folder (approot) children listing with @odata.nextLink paging,
// item lookup and delete by path, item content, and upload sessions (createSession, then PUT with
// Content-Range to the uploadUrl). The app folder is <data>/onedrive/; an item's id is derived
// from its name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn
{
	sealed class OneDrive
	{
		const string SERVICE = "onedrive";
		const string ROOT = "https://api.onedrive.com";
		const string APPROOT = "/v1.0/drive/special/approot", ITEMS = "/v1.0/drive/items/", UP = "/up/";
		const string CREATE_SESSION = ":/upload.createSession";
		readonly OAuth m_aAuth;
		readonly FileStore m_aStore;

		sealed class Session
		{
			public string Name;
			public DateTime? Modified;
			public MemoryStream Data = new MemoryStream();
		}
		readonly Dictionary<string, Session> m_aSessions = new Dictionary<string, Session>();

		public OneDrive(OAuth aAuth, string sDir)
		{
			m_aAuth = aAuth;
			m_aStore = new FileStore(sDir);
			Directory.CreateDirectory(sDir);
		}

		public void Register(Dictionary<string, Func<Request, Response>> aHosts)
		{
			aHosts["login.live.com"] = r =>
				r.Path == "/oauth20_authorize.srf" ? m_aAuth.Authorize(r, SERVICE) :
				r.Path == "/oauth20_token.srf" ? m_aAuth.Token(r, SERVICE) : Response.Text(404, "not found");
			aHosts["api.onedrive.com"] = Api;
		}

		static Response Error(int nStatus, string sCode, string sMessage)
		{
			return Response.Json(nStatus, new JsonObject { ["error"] = new JsonObject { ["code"] = sCode, ["message"] = sMessage } });
		}

		static JsonObject Item(FileSystemInfo f)
		{
			string sId = FileStore.Id(f.Name), sCreated = Http.Iso(f.CreationTimeUtc, true), sModified = Http.Iso(f.LastWriteTimeUtc, true);
			JsonObject j = new JsonObject
			{
				["id"] = sId,
				["name"] = f.Name,
				["createdDateTime"] = sCreated,
				["lastModifiedDateTime"] = sModified,
				["fileSystemInfo"] = new JsonObject { ["createdDateTime"] = sCreated, ["lastModifiedDateTime"] = sModified },
				["parentReference"] = new JsonObject { ["path"] = "/drive/special/approot" },
			};
			FileInfo aFile = f as FileInfo;
			if (aFile != null)
			{
				j["size"] = aFile.Length;
				// Every file gets this one type in this stub, while OneDrive reports a MIME type
				// for each file's content.
				j["file"] = new JsonObject { ["mimeType"] = "application/octet-stream" };
				// This link leads to the items route in Api, which comes after the bearer check,
				// so in this stub fetching it needs the access token; OneDrive's downloadUrl is a
				// short-lived link that needs none.
				j["@content.downloadUrl"] = ROOT + ITEMS + sId + "/content";
			}
			else
			{
				j["size"] = 0;
				j["folder"] = new JsonObject { ["childCount"] = ((DirectoryInfo)f).GetFileSystemInfos().Length };
			}
			return j;
		}

		Response Api(Request r)
		{
			if (r.Path.StartsWith(UP))
				return r.Method == "PUT" ? Upload(r, r.Path.Substring(UP.Length)) : Error(405, "invalidRequest", "PUT the content to the uploadUrl");
			if (m_aAuth.CheckBearer(r, SERVICE) != null)
				return Error(401, "unauthenticated", "The access token is not valid or has expired.").With("WWW-Authenticate", "Bearer realm=\"OneDriveAPI\"");
			if (r.Path == APPROOT + "/children")
				return r.Method == "GET" ? List(r) : Error(405, "invalidRequest", "Method not allowed");
			if (r.Path.StartsWith(APPROOT + ":/"))
			{
				string sPath = r.Path.Substring(APPROOT.Length + 2);
				if (sPath.EndsWith(CREATE_SESSION))
					return r.Method == "POST" ? CreateSession(r, Http.Decode(sPath.Substring(0, sPath.Length - CREATE_SESSION.Length))) : Error(405, "invalidRequest", "Method not allowed");
				return ByName(r, m_aStore.Get(Http.Decode(sPath.TrimEnd(':'))));
			}
			if (r.Path.StartsWith(ITEMS))
			{
				string[] v = r.Path.Substring(ITEMS.Length).Split('/');
				FileInfo f = m_aStore.Get(FileStore.NameOf(v[0]));
				// In this stub the content comes back directly with 200, while OneDrive answers a
				// GET on an item's content with a 302 redirect to a download URL.
				if (f != null && v.Length == 2 && v[1] == "content" && r.Method == "GET")
					return Response.Bytes(200, File.ReadAllBytes(f.FullName));
			}
			return Error(404, "itemNotFound", "Item does not exist");
		}

		Response ByName(Request r, FileInfo f)
		{
			if (f == null)
				return Error(404, "itemNotFound", "Item does not exist");
			switch (r.Method)
			{
				case "GET":
					return Response.Json(200, Item(f));
				case "DELETE":
					m_aStore.Delete(f.Name);
					return new Response(204);
			}
			return Error(405, "invalidRequest", "Method not allowed");
		}

		Response List(Request r)
		{
			int nOffset = 0;
			if (r.Q("$skiptoken") != null && !int.TryParse(r.Q("$skiptoken"), out nOffset))
				return Error(400, "invalidRequest", "Invalid skip token");
			FileSystemInfo[] v = m_aStore.List() ?? new FileSystemInfo[0];
			JsonArray aValue = new JsonArray();
			int nEnd = Math.Min(v.Length, nOffset + StandIn.PageSize);
			for (int i = nOffset; i < nEnd; i++)
				aValue.Add(Item(v[i]));
			JsonObject j = new JsonObject { ["value"] = aValue };
			if (nEnd < v.Length)
				j["@odata.nextLink"] = ROOT + APPROOT + "/children?$skiptoken=" + nEnd;
			return Response.Json(200, j);
		}

		Response CreateSession(Request r, string sName)
		{
			if (!FileStore.ValidName(sName))
				return Error(400, "invalidRequest", "Invalid name");
			JsonNode aBody = Http.ParseJson(r.BodyText);
			string sId = Guid.NewGuid().ToString("N");
			lock (m_aSessions)
				m_aSessions[sId] = new Session { Name = sName, Modified = Http.ParseTime(Http.Str(aBody?["item"]?["fileSystemInfo"], "lastModifiedDateTime")) };
			return Response.Json(200, new JsonObject
			{
				["uploadUrl"] = ROOT + UP + sId,
				["expirationDateTime"] = Http.Iso(DateTime.UtcNow.AddHours(1), true),
				["nextExpectedRanges"] = new JsonArray { "0-" },
			});
		}

		/// <summary>One range of the file: "bytes first-last/total" (an empty file sends
		/// "bytes 0--1/0"). 202 while bytes are missing, then the item (201 new, 200 replaced).</summary>
		Response Upload(Request r, string sId)
		{
			Session s;
			lock (m_aSessions)
				if (!m_aSessions.TryGetValue(sId, out s))
					return Error(404, "itemNotFound", "Upload session not found");
			// With no Content-Range header, this stub takes the body as the whole file; OneDrive
			// requires the header on every fragment PUT to an upload session.
			long nFirst = 0, nTotal = r.Body.Length;
			string sRange = r.Header("Content-Range");
			if (sRange != null)
			{
				Match m = Regex.Match(sRange, @"^bytes\s+(\d+)-(-?\d+)/(\d+)$");
				if (!m.Success)
					return Error(400, "invalidRequest", "Invalid Content-Range");
				nFirst = long.Parse(m.Groups[1].Value);
				nTotal = long.Parse(m.Groups[3].Value);
				if (long.Parse(m.Groups[2].Value) - nFirst + 1 != r.Body.Length)
					return Error(400, "invalidRequest", "Content-Range does not match the body");
			}
			if (nFirst != s.Data.Length || nFirst + r.Body.Length > nTotal)
				return Error(416, "invalidRange", "Expected range " + s.Data.Length + "-");
			s.Data.Write(r.Body, 0, r.Body.Length);
			if (s.Data.Length < nTotal)
				return Response.Json(202, new JsonObject { ["nextExpectedRanges"] = new JsonArray { s.Data.Length + "-" } });
			lock (m_aSessions)
				m_aSessions.Remove(sId);
			bool bExisted = m_aStore.Get(s.Name) != null;
			return Response.Json(bExisted ? 200 : 201, Item(m_aStore.Put(s.Name, s.Data.ToArray(), s.Modified)));
		}
	}
}
