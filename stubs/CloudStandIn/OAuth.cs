// Part of the cloud stand-in (see StandIn.cs): stands in for the services' OAuth2 sign-in pages
// and token endpoints. A sign-in page approves at once (no user) and redirects to redirect_uri
// with a code and the state; the token endpoint exchanges a code (checking a PKCE S256
// code_challenge when one was given, and redirect_uri) or a refresh token for tokens. Any client
// id and secret are accepted. Issued tokens are kept in the data folder, so a restart keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn
{
	sealed class OAuth
	{
		sealed class Code
		{
			public string Service, RedirectUri, Challenge, Method, Scope;
			public DateTime Expires;
		}

		public sealed class Grant
		{
			public string Service { get; set; }
			public string Scope { get; set; }
			public DateTime Expires { get; set; }
		}

		public sealed class Saved
		{
			public Dictionary<string, Grant> Access { get; set; } = new Dictionary<string, Grant>();
			public Dictionary<string, Grant> Refresh { get; set; } = new Dictionary<string, Grant>();
			public string MagentaAppPassword { get; set; }
		}

		readonly Dictionary<string, Code> m_aCodes = new Dictionary<string, Code>();
		readonly Saved m_aSaved;
		readonly string m_sFile;

		public OAuth(string sFile)
		{
			m_sFile = sFile;
			try { m_aSaved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(sFile)); }
			catch (Exception) { }
			if (m_aSaved == null)
				m_aSaved = new Saved();
			if (m_aSaved.MagentaAppPassword == null)
			{
				m_aSaved.MagentaAppPassword = NewToken("app-");
				Save();
			}
		}

		public string MagentaAppPassword { get { return m_aSaved.MagentaAppPassword; } }

		static string NewToken(string sPrefix)
		{
			return sPrefix + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
		}

		void Save()
		{
			File.WriteAllText(m_sFile, JsonSerializer.Serialize(m_aSaved));
		}

		/// <summary>The sign-in page: 302 to redirect_uri with code and state (or an error).</summary>
		public Response Authorize(Request r, string sService)
		{
			string sRedirect = r.Q("redirect_uri"), sState = r.Q("state");
			if (string.IsNullOrEmpty(sRedirect))
				return Response.Text(400, "redirect_uri missing");
			string sQuery;
			if (r.Q("response_type") != "code")
				sQuery = "error=unsupported_response_type";
			else
			{
				string sCode = NewToken("code-");
				lock (this)
					m_aCodes[sCode] = new Code { Service = sService, RedirectUri = sRedirect, Challenge = r.Q("code_challenge"), Method = r.Q("code_challenge_method") ?? "plain", Scope = r.Q("scope"), Expires = DateTime.UtcNow.AddMinutes(10) };
				sQuery = "code=" + Http.Encode(sCode);
			}
			if (sState != null)
				sQuery += "&state=" + Http.Encode(sState);
			string sLocation = sRedirect + (sRedirect.Contains('?') ? "&" : "?") + sQuery;
			return Response.Text(302, "Signed in; continue at " + sLocation).With("Location", sLocation);
		}

		/// <summary>The token endpoint. sCodeScope, when given, is the scope answered to a code
		/// exchange instead of the one asked for.</summary>
		public Response Token(Request r, string sService, string sCodeScope = null)
		{
			if (r.Method != "POST")
				return Response.Text(405, "POST only");
			Dictionary<string, string> f = r.Form();
			string sGrant = f.Get("grant_type"), sScope, sRefresh;
			lock (this)
			{
				if (sGrant == "authorization_code")
				{
					Code c;
					string sCode = f.Get("code") ?? "";
					if (!m_aCodes.TryGetValue(sCode, out c))
						return Error("invalid_grant", "unknown code");
					m_aCodes.Remove(sCode);
					if (c.Service != sService || c.Expires < DateTime.UtcNow)
						return Error("invalid_grant", "unknown or expired code");
					if (f.Get("redirect_uri") != null && f.Get("redirect_uri") != c.RedirectUri)
						return Error("invalid_grant", "redirect_uri does not match");
					if (c.Challenge != null)
					{
						string sVerifier = f.Get("code_verifier") ?? "";
						string sExpect = c.Method == "S256" ? Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(sVerifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_') : sVerifier;
						if (sExpect != c.Challenge)
							return Error("invalid_grant", "code_verifier does not match the code_challenge");
					}
					sScope = sCodeScope ?? f.Get("scope") ?? c.Scope ?? "";
					sRefresh = NewToken("rt-");
					m_aSaved.Refresh[sRefresh] = new Grant { Service = sService, Scope = sScope };
				}
				else if (sGrant == "refresh_token")
				{
					Grant t;
					sRefresh = f.Get("refresh_token") ?? "";
					if (!m_aSaved.Refresh.TryGetValue(sRefresh, out t) || t.Service != sService)
						return Error("invalid_grant", "unknown refresh token");
					sScope = f.Get("scope") ?? t.Scope;
				}
				else
					return Error("unsupported_grant_type", "grant_type " + sGrant);

				string sAccess = NewToken("at-");
				DateTime tNow = DateTime.UtcNow;
				foreach (string sOld in m_aSaved.Access.Where(p => p.Value.Expires < tNow.AddDays(-1)).Select(p => p.Key).ToList())
					m_aSaved.Access.Remove(sOld);
				m_aSaved.Access[sAccess] = new Grant { Service = sService, Scope = sScope, Expires = tNow.AddSeconds(StandIn.ExpiresIn + StandIn.LeewaySeconds) };
				Save();
				return Response.Json(200, new JsonObject
				{
					["access_token"] = sAccess,
					["token_type"] = "bearer",
					["expires_in"] = StandIn.ExpiresIn,
					["refresh_token"] = sRefresh,
					["scope"] = sScope,
				});
			}
		}

		static Response Error(string sError, string sDescription)
		{
			return Response.Json(400, new JsonObject { ["error"] = sError, ["error_description"] = sDescription });
		}

		/// <summary>Null when the request carries a bearer token this stand-in issued for the
		/// service and that has not expired, else "invalid" or "expired".</summary>
		public string CheckBearer(Request r, string sService)
		{
			string sAuth = r.Header("Authorization") ?? "";
			int n = sAuth.IndexOf(' ');
			if (n < 0 || !sAuth.Substring(0, n).Equals("bearer", StringComparison.OrdinalIgnoreCase))
				return "invalid";
			Grant t;
			lock (this)
			{
				if (!m_aSaved.Access.TryGetValue(sAuth.Substring(n + 1).Trim(), out t) || t.Service != sService)
					return "invalid";
				return t.Expires > DateTime.UtcNow ? null : "expired";
			}
		}

		public void ExpireAll()
		{
			lock (this)
			{
				foreach (Grant t in m_aSaved.Access.Values)
					t.Expires = DateTime.UtcNow.AddSeconds(-1);
				Save();
			}
		}
	}
}
