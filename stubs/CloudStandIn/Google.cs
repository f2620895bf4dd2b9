// Part of the cloud stand-in (see StandIn.cs): stands in for Google Drive (v2) as CloudGoogle uses
// it: the sign-in page accounts.google.com/o/oauth2/auth, the token endpoint /o/oauth2/token, and
// on www.googleapis.com the files list (nextPageToken paging), file metadata and content
// (?alt=media), delete by id, and multipart upload (POST new, PUT by id). The app folder is
// <data>/google/; a file's id is derived from its title.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn
{
	sealed class Google
	{
		const string SERVICE = "google";
		const string FILES = "/drive/v2/files", UPLOAD = "/upload/drive/v2/files";
		readonly OAuth m_aAuth;
		readonly FileStore m_aStore;

		public Google(OAuth aAuth, string sDir)
		{
			m_aAuth = aAuth;
			m_aStore = new FileStore(sDir);
			Directory.CreateDirectory(sDir);
		}

		public void Register(Dictionary<string, Func<Request, Response>> aHosts)
		{
			aHosts["accounts.google.com"] = r =>
				r.Path == "/o/oauth2/auth" ? m_aAuth.Authorize(r, SERVICE) :
				r.Path == "/o/oauth2/token" ? m_aAuth.Token(r, SERVICE) : Response.Text(404, "not found");
			aHosts["www.googleapis.com"] = Api;
		}

		static Response Error(int nStatus, string sMessage)
		{
			return Response.Json(nStatus, new JsonObject { ["error"] = new JsonObject { ["code"] = nStatus, ["message"] = sMessage } });
		}

		static JsonObject Item(FileInfo f)
		{
			string sId = FileStore.Id(f.Name);
			string sContent = "https://www.googleapis.com" + FILES + "/" + sId + "?alt=media";
			// mimeType is always application/octet-stream here, whatever the upload's metadata
			// gave, while Drive keeps the type a file was uploaded with.
			return new JsonObject
			{
				["kind"] = "drive#file",
				["id"] = sId,
				["title"] = f.Name,
				["mimeType"] = "application/octet-stream",
				["fileSize"] = f.Length.ToString(),
				["modifiedDate"] = Http.Iso(f.LastWriteTimeUtc, true),
				["downloadUrl"] = sContent,
				["webContentLink"] = sContent,
				["parents"] = new JsonArray { new JsonObject { ["id"] = "appfolder", ["isRoot"] = false } },
			};
		}

		Response Api(Request r)
		{
			if (m_aAuth.CheckBearer(r, SERVICE) != null)
				return Error(401, "Invalid Credentials").With("WWW-Authenticate", "Bearer realm=\"https://accounts.google.com/\", error=\"invalid_token\"");
			bool bUpload = r.Path.StartsWith(UPLOAD);
			string sRest = bUpload ? r.Path.Substring(UPLOAD.Length) : r.Path.StartsWith(FILES) ? r.Path.Substring(FILES.Length) : null;
			if (sRest == null)
				return Error(404, "Not Found");
			if (sRest == "" || sRest == "/")
			{
				if (bUpload && r.Method == "POST")
					return Upload(r, null);
				if (!bUpload && r.Method == "GET")
					return List(r);
				return Error(405, "Method not allowed");
			}
			string sId = Http.Decode(sRest.TrimStart('/'));
			FileInfo f = m_aStore.Get(FileStore.NameOf(sId));
			if (f == null)
				return Error(404, "File not found: " + sId);
			if (bUpload)
				return r.Method == "PUT" ? Upload(r, f) : Error(405, "Method not allowed");
			switch (r.Method)
			{
				case "GET":
					return r.Q("alt") == "media" ? Response.Bytes(200, File.ReadAllBytes(f.FullName)) : Response.Json(200, Item(f));
				case "DELETE":
					m_aStore.Delete(f.Name);
					return new Response(204);
			}
			return Error(405, "Method not allowed");
		}

		Response List(Request r)
		{
			int nOffset = 0, nMax;
			string sToken = r.Q("pageToken");
			if (sToken != null && (!sToken.StartsWith("page-") || !int.TryParse(sToken.Substring(5), out nOffset)))
				return Error(400, "Invalid Value: pageToken");
			// files.list (v2) answers up to 100 items a page when maxResults is not given.
			if (!int.TryParse(r.Q("maxResults"), out nMax) || nMax <= 0)
				nMax = 100;
			// The q search and other filters are not read, so every file of the folder is listed,
			// while Drive returns only the files that match q.
			List<FileInfo> vFiles = new List<FileInfo>();
			foreach (FileSystemInfo f in m_aStore.List() ?? new FileSystemInfo[0])
				if (f is FileInfo)
					vFiles.Add((FileInfo)f);
			JsonArray aItems = new JsonArray();
			int nEnd = Math.Min(vFiles.Count, nOffset + nMax);
			for (int i = nOffset; i < nEnd; i++)
				aItems.Add(Item(vFiles[i]));
			JsonObject j = new JsonObject { ["kind"] = "drive#fileList", ["items"] = aItems };
			if (nEnd < vFiles.Count)
				j["nextPageToken"] = "page-" + nEnd;
			return Response.Json(200, j);
		}

		/// <summary>uploadType=multipart: a JSON metadata part (title, modifiedDate) and the content
		/// part. fExisting is the file a PUT by id updates; a POST with a title that exists
		/// replaces that file.</summary>
		Response Upload(Request r, FileInfo fExisting)
		{
			if (r.Q("uploadType") != "multipart")
				return Error(400, "Only uploadType=multipart is served by the stand-in");
			List<byte[]> vParts = Multipart(r.Body, Boundary(r.Header("Content-Type")));
			JsonNode aMeta = vParts != null && vParts.Count >= 2 ? Http.ParseJson(Encoding.UTF8.GetString(vParts[0])) : null;
			if (aMeta == null)
				return Error(400, "Malformed multipart body");
			string sTitle = Http.Str(aMeta, "title") ?? (fExisting != null ? fExisting.Name : null);
			if (!FileStore.ValidName(sTitle))
				return Error(400, "Invalid Value: title");
			// A POST whose title already exists overwrites that file in this stub, while Drive
			// adds a second file with the same title.
			FileInfo f = m_aStore.Put(sTitle, vParts[1], Http.ParseTime(Http.Str(aMeta, "modifiedDate")));
			// Because ids follow titles, a PUT that renames gives the content a new id here, while
			// Drive keeps a file's id across renames.
			if (fExisting != null && fExisting.Name != sTitle)
				m_aStore.Delete(fExisting.Name);
			return Response.Json(200, Item(f));
		}

		static string Boundary(string sContentType)
		{
			foreach (string s in (sContentType ?? "").Split(';'))
			{
				string t = s.Trim();
				if (t.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
					return t.Substring(9).Trim('"');
			}
			return null;
		}

		/// <summary>The bodies of the parts (headers cut off), or null.</summary>
		static List<byte[]> Multipart(byte[] vBody, string sBoundary)
		{
			if (sBoundary == null)
				return null;
			byte[] vDelim = Encoding.ASCII.GetBytes("--" + sBoundary);
			List<byte[]> vParts = new List<byte[]>();
			int nAt = IndexOf(vBody, vDelim, 0);
			while (nAt >= 0)
			{
				int nStart = nAt + vDelim.Length;
				if (nStart + 1 < vBody.Length && vBody[nStart] == '-' && vBody[nStart + 1] == '-')
					return vParts;
				int nNext = IndexOf(vBody, vDelim, nStart);
				if (nNext < 0)
					return null;
				int nHeadEnd = IndexOf(vBody, Encoding.ASCII.GetBytes("\r\n\r\n"), nStart);
				if (nHeadEnd < 0 || nHeadEnd > nNext)
					return null;
				int nEnd = nNext;
				if (nEnd >= 2 && vBody[nEnd - 2] == '\r' && vBody[nEnd - 1] == '\n')
					nEnd -= 2;
				vParts.Add(vBody.AsSpan(nHeadEnd + 4, Math.Max(0, nEnd - nHeadEnd - 4)).ToArray());
				nAt = nNext;
			}
			return null;
		}

		static int IndexOf(byte[] v, byte[] vFind, int nFrom)
		{
			int n = v.AsSpan(nFrom).IndexOf(vFind);
			return n < 0 ? -1 : n + nFrom;
		}
	}
}
