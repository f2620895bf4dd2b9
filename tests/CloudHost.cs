using System;
using System.IO;
using CloudStandIn;

namespace Security.Tests
{
    /// <summary>
    /// Starts the cloud stand-in once per test run, on the port and CA file that cloud.runsettings
    /// gives the test host, with a fresh data folder.
    /// </summary>
    public static class CloudHost
    {
        private static readonly object g_aLock = new object();
        private static StandIn g_aStandIn;

        public static StandIn StandIn
        {
            get
            {
                lock (g_aLock)
                {
                    if (g_aStandIn == null)
                    {
                        string sData = Path.Combine(Path.GetTempPath(), "SecurityCloud-" + Guid.NewGuid().ToString("N"));
                        // The port HTTPS_PROXY names (cloud.runsettings, or a copy given with --settings).
                        Uri aProxy;
                        int nPort = Uri.TryCreate(Environment.GetEnvironmentVariable("HTTPS_PROXY"), UriKind.Absolute, out aProxy) ? aProxy.Port : StandIn.DefaultPort;
                        g_aStandIn = StandIn.Start(nPort, sData, StandIn.DefaultCaPem);
                        AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(sData, true); } catch { } };
                    }
                    return g_aStandIn;
                }
            }
        }

        /// <summary>The stand-in's folder of one service (dropbox, google, onedrive, magenta).</summary>
        public static string Folder(string sService)
        {
            return Path.Combine(StandIn.DataDir, sService);
        }
    }
}
