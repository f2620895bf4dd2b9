// Part of the cloud stand-in (see StandIn.cs): stands in for Dropbox as CloudDropbox2 uses it:
// the sign-in page www.dropbox.com/oauth2/authorize (PKCE), the token endpoint
// api.dropboxapi.com/oauth2/token, files/list_folder (+ /continue), files/delete_v2, and
// content.dropboxapi.com files/upload and files/download. The app folder is <data>/dropbox/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn
{
	sealed class Dropbox
	{
		const string SERVICE = "dropbox";
		readonly OAuth m_aAuth;
		readonly FileStore m_aStore;

		public Dropbox(OAuth aAuth, string sDir)
		{
			m_aAuth = aAuth;
			m_aStore = new FileStore(sDir);
			Directory.CreateDirectory(sDir);
		}

		public void Register(Dictionary<string, Func<Request, Response>> aHosts)
		{
			aHosts["www.dropbox.com"] = r => r.Path == "/oauth2/authorize" ? m_aAuth.Authorize(r, SERVICE) : Response.Text(404, "not found");
			aHosts["api.dropboxapi.com"] = Api;
			aHosts["content.dropboxapi.com"] = Content;
		}

		static Response Error(int nStatus, string sSummary, JsonObject aError)
		{
			return Response.Json(nStatus, new JsonObject { ["error_summary"] = sSummary, ["error"] = aError });
		}

		static Response NotFound(string sKind)
		{
			return Error(409, sKind + "/not_found/", new JsonObject { [".tag"] = sKind, [sKind] = new JsonObject { [".tag"] = "not_found" } });
		}

		Response Unauthorized(Request r)
		{
			string sWhy = m_aAuth.CheckBearer(r, SERVICE);
			if (sWhy == null)
				return null;
			string sTag = sWhy + "_access_token";
			return Error(401, sTag + "/", new JsonObject { [".tag"] = sTag });
		}

		/// <summary>The file name of a Dropbox path "/name" or "id:..."; null for anything else.</summary>
		static string NameOf(string sPath)
		{
			if (sPath == null)
				return null;
			string sName = sPath.StartsWith("id:") ? FileStore.NameOf(sPath.Substring(3)) : sPath.StartsWith("/") ? sPath.Substring(1) : null;
			return FileStore.ValidName(sName) ? sName : null;
		}

		static JsonObject Meta(FileSystemInfo f)
		{
			JsonObject j = new JsonObject
			{
				[".tag"] = f is FileInfo ? "file" : "folder",
				["name"] = f.Name,
				["path_lower"] = "/" + f.Name.ToLowerInvariant(),
				["path_display"] = "/" + f.Name,
				["id"] = "id:" + FileStore.Id(f.Name),
			};
			FileInfo aFile = f as FileInfo;
			if (aFile != null)
			{
				j["client_modified"] = Http.Iso(aFile.LastWriteTimeUtc, false);
				j["server_modified"] = Http.Iso(aFile.LastWriteTimeUtc, false);
				j["rev"] = aFile.LastWriteTimeUtc.Ticks.ToString("x");
				j["size"] = aFile.Length;
				j["is_downloadable"] = true;
			}
			return j;
		}

		Response Api(Request r)
		{
			if (r.Path == "/oauth2/token")
				return m_aAuth.Token(r, SERVICE);
			Response aDenied = Unauthorized(r);
			if (aDenied != null)
				return aDenied;
			JsonNode aArg = Http.ParseJson(r.BodyText);
			if (aArg == null)
				return Response.Text(400, "Error in call to API function \"" + r.Path + "\": request body: could not decode input as JSON");
			switch (r.Path)
			{
				case "/2/files/list_folder":
					string sPath = Http.Str(aArg, "path");
					// Only the root folder can be listed in this stub, and the limit and recursive
					// arguments are not read, while Dropbox lists any existing folder and honours
					// both.
					if (sPath != "" && sPath != "/")
						return NotFound("path");
					return Page(0);
				case "/2/files/list_folder/continue":
					string sCursor = Http.Str(aArg, "cursor");
					int nOffset;
					if (sCursor == null || !sCursor.StartsWith("cursor-") || !int.TryParse(sCursor.Substring(7), out nOffset))
						return Error(409, "reset/", new JsonObject { [".tag"] = "reset" });
					return Page(nOffset);
				case "/2/files/delete_v2":
					FileInfo f = m_aStore.Get(NameOf(Http.Str(aArg, "path")));
					if (f == null)
						return NotFound("path_lookup");
					JsonObject aMeta = Meta(f);
					m_aStore.Delete(f.Name);
					return Response.Json(200, new JsonObject { ["metadata"] = aMeta });
			}
			return Response.Text(404, "Unknown API function: " + r.Path);
		}

		/// <summary>PageSize entries from nOffset on; the cursor holds the next offset.</summary>
		Response Page(int nOffset)
		{
			FileSystemInfo[] v = m_aStore.List() ?? new FileSystemInfo[0];
			JsonArray aEntries = new JsonArray();
			int nEnd = Math.Min(v.Length, nOffset + StandIn.PageSize);
			for (int i = nOffset; i < nEnd; i++)
				aEntries.Add(Meta(v[i]));
			return Response.Json(200, new JsonObject
			{
				["entries"] = aEntries,
				["cursor"] = "cursor-" + Math.Max(nEnd, nOffset),
				["has_more"] = nEnd < v.Length,
			});
		}

		Response Content(Request r)
		{
			Response aDenied = Unauthorized(r);
			if (aDenied != null)
				return aDenied;
			JsonNode aArg = Http.ParseJson(r.Header("Dropbox-API-Arg") ?? r.Q("arg") ?? "");
			if (aArg == null)
				return Response.Text(400, "Error in call to API function \"" + r.Path + "\": Dropbox-API-Arg: could not decode input as JSON");
			string sName = NameOf(Http.Str(aArg, "path"));
			switch (r.Path)
			{
				case "/2/files/upload":
					if (sName == null)
						return Error(409, "path/malformed_path/", new JsonObject { [".tag"] = "path", ["reason"] = new JsonObject { [".tag"] = "malformed_path" } });
					// The mode argument is not read in this stub, while Dropbox's default mode,
					// add, does not overwrite a file already at the path.
					return Response.Json(200, Meta(m_aStore.Put(sName, r.Body, Http.ParseTime(Http.Str(aArg, "client_modified")))));
				case "/2/files/download":
					FileInfo f = m_aStore.Get(sName);
					if (f == null)
						return NotFound("path");
					return Response.Bytes(200, File.ReadAllBytes(f.FullName)).With("Dropbox-API-Result", Http.ToJson(Meta(f), true));
			}
			return Response.Text(404, "Unknown API function: " + r.Path);
		}
	}
}
