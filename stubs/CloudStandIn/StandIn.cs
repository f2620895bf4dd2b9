// Stand-in for the outside services the app's cloud clients reach (src/Util/Cloud*.cs):
// the storage services Dropbox, Google Drive, OneDrive and MagentaCLOUD, their sign-in pages and
// token endpoints, and an NTP time server (NTPServerRequest). It is one local program: an HTTP
// proxy on 127.0.0.1 that answers "CONNECT host:443" with TLS for that host (certificate signed by
// its own CA, written as a PEM file) and serves the services behind it from a local data folder,
// one subfolder per service. It is written from what the client classes send and read, and it
// contacts no other address. Run the app with HTTPS_PROXY=http://127.0.0.1:<port> and
// SSL_CERT_FILE=<ca pem>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace CloudStandIn
{
	public sealed class StandIn : IDisposable
	{
		public const int DefaultPort = 18443;
		public const string DefaultDataDir = "/tmp/security-cloud-standin/data";
		public const string DefaultCaPem = "/tmp/security-cloud-standin/ca.pem";

		/// <summary>expires_in sent with every access token, in seconds. The stand-in itself accepts
		/// a token for LeewaySeconds longer, so a client that refreshes on its own clock is not
		/// refused in between.</summary>
		public static int ExpiresIn = 3600;
		public const int LeewaySeconds = 30;
		/// <summary>Entries per listing page (Dropbox, OneDrive).</summary>
		public static int PageSize = 25;
		/// <summary>False makes the NTP responder read requests and answer none, as a server that
		/// does not answer.</summary>
		public static bool NtpAnswers = true;

		static readonly List<StandIn> s_vRunning = new List<StandIn>();
		static readonly bool s_bLog = Environment.GetEnvironmentVariable("CLOUDSTANDIN_LOG") == "1";

		/// <summary>Makes every access token issued so far by every running stand-in invalid (401);
		/// refresh tokens stay valid.</summary>
		public static void ExpireAccessTokens()
		{
			lock (s_vRunning)
				foreach (StandIn s in s_vRunning)
					s.m_aAuth.ExpireAll();
		}

		public int Port { get; private set; }
		public string DataDir { get; private set; }
		public string CaPemPath { get; private set; }
		public string ProxyUrl { get { return "http://127.0.0.1:" + Port; } }

		readonly OAuth m_aAuth;
		readonly Dictionary<string, Func<Request, Response>> m_aHosts = new Dictionary<string, Func<Request, Response>>();
		readonly Dictionary<string, X509Certificate2> m_aCerts = new Dictionary<string, X509Certificate2>();
		readonly List<TcpClient> m_vClients = new List<TcpClient>();
		X509Certificate2 m_aCa;
		TcpListener m_aListener;
		Ntp m_aNtp;
		volatile bool m_bStopped;

		StandIn(int nPort, string sDataDir, string sCaPem)
		{
			Port = nPort;
			DataDir = Path.GetFullPath(sDataDir);
			CaPemPath = Path.GetFullPath(sCaPem);
			Directory.CreateDirectory(DataDir);
			m_aAuth = new OAuth(Path.Combine(DataDir, ".standin-tokens.json"));
			new Dropbox(m_aAuth, Path.Combine(DataDir, "dropbox")).Register(m_aHosts);
			new Google(m_aAuth, Path.Combine(DataDir, "google")).Register(m_aHosts);
			new OneDrive(m_aAuth, Path.Combine(DataDir, "onedrive")).Register(m_aHosts);
			new Magenta(m_aAuth, Path.Combine(DataDir, "magenta")).Register(m_aHosts);
			// The app's own web page for sign-in redirects: a browser following one lands here.
			m_aHosts["www.vendor.example"] = m_aHosts["vendor.example"] = r => Response.Text(200, "Signed in. You can return to the app.");
		}

		/// <summary>
		/// Starts the proxy on 127.0.0.1:nPort serving files from sDataDir (subfolders dropbox/, google/,
		/// onedrive/, magenta/) and writes its CA certificate to sCaPem (key beside it as .key.pem;
		/// both are reused on the next start). With bNtp it also answers NTP on 127.0.0.1:123 when
		/// that port can be had.
		/// </summary>
		public static StandIn Start(int nPort = DefaultPort, string sDataDir = DefaultDataDir, string sCaPem = DefaultCaPem, bool bNtp = true)
		{
			StandIn s = new StandIn(nPort, sDataDir, sCaPem);
			s.m_aCa = LoadOrCreateCa(s.CaPemPath);
			s.m_aListener = new TcpListener(IPAddress.Loopback, nPort);
			s.m_aListener.Start();
			if (bNtp)
			{
				try { s.m_aNtp = Ntp.Start(123); }
				catch (Exception ex) { Console.Error.WriteLine("CloudStandIn: no NTP on 127.0.0.1:123 (" + ex.Message + ")"); }
			}
			new Thread(s.AcceptLoop) { IsBackground = true, Name = "CloudStandIn" }.Start();
			lock (s_vRunning)
				s_vRunning.Add(s);
			return s;
		}

		public static int Main(string[] args)
		{
			if (args.Length > 0 && (args[0] == "-h" || args[0] == "--help"))
			{
				Console.WriteLine("CloudStandIn [port=" + DefaultPort + "] [data folder=" + DefaultDataDir + "] [CA pem=" + DefaultCaPem + "] [--no-ntp]");
				return 0;
			}
			List<string> vArgs = new List<string>(args);
			bool bNtp = !vArgs.Remove("--no-ntp");
			using (StandIn s = Start(vArgs.Count > 0 ? int.Parse(vArgs[0]) : DefaultPort,
				vArgs.Count > 1 ? vArgs[1] : DefaultDataDir, vArgs.Count > 2 ? vArgs[2] : DefaultCaPem, bNtp))
			{
				Console.WriteLine("CloudStandIn ready: HTTPS_PROXY=" + s.ProxyUrl + " SSL_CERT_FILE=" + s.CaPemPath + " data=" + s.DataDir + (s.m_aNtp != null ? " ntp=127.0.0.1:123" : ""));
				ManualResetEvent aQuit = new ManualResetEvent(false);
				Console.CancelKeyPress += (o, e) => { e.Cancel = true; aQuit.Set(); };
				AppDomain.CurrentDomain.ProcessExit += (o, e) => aQuit.Set();
				aQuit.WaitOne();
			}
			return 0;
		}

		public void Dispose()
		{
			if (m_bStopped)
				return;
			m_bStopped = true;
			lock (s_vRunning)
				s_vRunning.Remove(this);
			m_aListener.Stop();
			if (m_aNtp != null)
				m_aNtp.Dispose();
			lock (m_vClients)
				foreach (TcpClient c in m_vClients)
					c.Close();
		}

		void AcceptLoop()
		{
			while (!m_bStopped)
			{
				TcpClient c;
				try { c = m_aListener.AcceptTcpClient(); }
				catch (Exception) { return; }
				lock (m_vClients)
					m_vClients.Add(c);
				new Thread(() => Serve(c)) { IsBackground = true }.Start();
			}
		}

		void Serve(TcpClient c)
		{
			try
			{
				Stream aStream = c.GetStream();
				HttpConn aConn = new HttpConn(aStream);
				Request r = aConn.ReadRequest();
				if (r == null)
					return;
				if (r.Method == "CONNECT")
				{
					string sHost = r.Target.Split(':')[0].ToLowerInvariant();
					if (!m_aHosts.ContainsKey(sHost))
					{
						aConn.WriteRaw("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
						return;
					}
					aConn.WriteRaw("HTTP/1.1 200 Connection established\r\n\r\n");
					SslStream aSsl = new SslStream(aStream, false);
					aSsl.AuthenticateAsServer(CertFor(sHost), false, false);
					aConn = new HttpConn(aSsl);
					r = aConn.ReadRequest();
					for (; r != null; r = aConn.ReadRequest())
					{
						r.Scheme = "https";
						r.SetTarget(r.Target, sHost);
						if (!Answer(aConn, r))
							break;
					}
				}
				else
				{
					// Plain http through the proxy (absolute URI) or straight to this port.
					for (; r != null; r = aConn.ReadRequest())
					{
						r.Scheme = "http";
						r.SetTarget(r.Target, (r.Header("Host") ?? "").Split(':')[0].ToLowerInvariant());
						if (!Answer(aConn, r))
							break;
					}
				}
			}
			catch (Exception ex)
			{
				if (!m_bStopped && !(ex is IOException) && !(ex is SocketException) && !(ex is ObjectDisposedException))
					Console.Error.WriteLine("CloudStandIn: " + ex);
			}
			finally
			{
				lock (m_vClients)
					m_vClients.Remove(c);
				c.Close();
			}
		}

		bool Answer(HttpConn aConn, Request r)
		{
			Response aResp;
			Func<Request, Response> fHandler;
			try
			{
				aResp = m_aHosts.TryGetValue(r.Host, out fHandler) ? fHandler(r) : Response.Text(502, "Host not served by the stand-in: " + r.Host);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("CloudStandIn: " + r.Method + " " + r.Host + r.Target + ": " + ex);
				aResp = Response.Text(500, ex.Message);
			}
			if (s_bLog)
				Console.WriteLine(r.Method + " " + r.Scheme + "://" + r.Host + r.Target + " -> " + aResp.Status);
			bool bClose = string.Equals(r.Header("Connection"), "close", StringComparison.OrdinalIgnoreCase) || string.Equals(r.Header("Proxy-Connection"), "close", StringComparison.OrdinalIgnoreCase);
			aConn.Write(aResp, r.Method == "HEAD", bClose);
			return !bClose;
		}

		X509Certificate2 CertFor(string sHost)
		{
			lock (m_aCerts)
			{
				X509Certificate2 aCert;
				if (m_aCerts.TryGetValue(sHost, out aCert))
					return aCert;
				using (ECDsa aKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
				{
					CertificateRequest aReq = new CertificateRequest("CN=" + sHost, aKey, HashAlgorithmName.SHA256);
					SubjectAlternativeNameBuilder aSan = new SubjectAlternativeNameBuilder();
					aSan.AddDnsName(sHost);
					aReq.CertificateExtensions.Add(aSan.Build());
					aReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
					aReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
					aReq.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
					aReq.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(m_aCa, true, false));
					DateTimeOffset tNow = DateTimeOffset.UtcNow;
					byte[] vSerial = RandomNumberGenerator.GetBytes(16);
					vSerial[0] &= 0x7f;
					using (X509Certificate2 aPublic = aReq.Create(m_aCa, tNow.AddDays(-1), tNow.AddDays(365) < m_aCa.NotAfter ? tNow.AddDays(365) : m_aCa.NotAfter, vSerial))
					using (X509Certificate2 aWithKey = aPublic.CopyWithPrivateKey(aKey))
						aCert = X509CertificateLoader.LoadPkcs12(aWithKey.Export(X509ContentType.Pkcs12), null);
				}
				m_aCerts[sHost] = aCert;
				return aCert;
			}
		}

		static X509Certificate2 LoadOrCreateCa(string sCaPem)
		{
			string sKeyPem = Path.ChangeExtension(sCaPem, ".key.pem");
			if (File.Exists(sCaPem) && File.Exists(sKeyPem))
				return X509Certificate2.CreateFromPemFile(sCaPem, sKeyPem);
			Directory.CreateDirectory(Path.GetDirectoryName(sCaPem));
			using (ECDsa aKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
			{
				CertificateRequest aReq = new CertificateRequest("CN=Security cloud stand-in CA", aKey, HashAlgorithmName.SHA256);
				aReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
				aReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
				aReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(aReq.PublicKey, false));
				X509Certificate2 aCa = aReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
				File.WriteAllText(sKeyPem, aKey.ExportPkcs8PrivateKeyPem());
				if (!OperatingSystem.IsWindows())
					File.SetUnixFileMode(sKeyPem, UnixFileMode.UserRead | UnixFileMode.UserWrite);
				File.WriteAllText(sCaPem, aCa.ExportCertificatePem() + "\n");
				return aCa;
			}
		}
	}
}
