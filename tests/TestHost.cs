using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Quatetec;
using Quatetec.Encryption;
using Quatetec.AppBase;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Plays the Android host for the tests: the repo's packaged assets and strings, a temp
    /// documents folder, and the app singleton created once on a stand-in context. Test classes
    /// that use it share static app state, so they belong to the "App" collection.
    /// </summary>
    public static class TestHost
    {
        private static readonly object g_aLock = new object();
        private static App g_aApp;

        public static string RepoRoot
        {
            get
            {
                string sDir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(sDir, "Security.csproj")))
                    sDir = Path.GetDirectoryName(sDir);
                return sDir;
            }
        }

        /// <summary>
        /// NTPServerRequest asks the app's outside time servers (a DNS query for each already
        /// leaves this machine); before any test runs they are pointed at localhost, where the
        /// cloud stand-in answers NTP, so no other address is contacted.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepTimeServersLocal()
        {
            typeof(Quatetec.Util.NTPServerRequest).GetField("m_vServers",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, new[] { "localhost" });
        }

        public static App App
        {
            get
            {
                lock (g_aLock)
                {
                    if (g_aApp == null)
                    {
                        string sRoot = RepoRoot;
                        Android.Host.AssetsFolder = Path.Combine(sRoot, "Assets");
                        Android.Host.StringsXml = Path.Combine(sRoot, "Resources", "values", "Strings.xml");
                        string sDocuments = Path.Combine(Path.GetTempPath(), "SecurityTests-" + Guid.NewGuid().ToString("N"));
                        Android.Host.DocumentsFolder = sDocuments;
                        AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(sDocuments, true); } catch { } };
                        g_aApp = App.CreateAppSingleton(new Android.Content.Context());
                    }
                    return g_aApp;
                }
            }
        }
    }

    /// <summary>The host's start: launches StartActivity and waits until the UI thread is idle.</summary>
    public static class TestStart
    {
        public static WalletManager Start()
        {
            App a = TestHost.App;
            Android.Host.Launch<StartActivity>();
            Android.Host.WaitUntilIdle();
            return Main.WalletManager;
        }

        /// <summary>
        /// Writes a keychain &lt;name&gt;.spm with its entries into sFolder through the keychain's own
        /// public API, as another device would have made it; returns the entries' guids.
        /// </summary>
        public static string[] WriteKeychain(string sFolder, string sName, string sPassword,
            params (string sTitle, Keychain.GenericEntry.EntryType eType, Dictionary<string, string> vData)[] vEntries)
        {
            Directory.CreateDirectory(sFolder);
            var kc = new Keychain();
            kc.Create();
            kc.FullPath = Path.Combine(sFolder, sName + ".spm");
            var header = new Keychain.HeaderEntry();
            header.SetKeychain(kc);
            header.Rounds = EncryptionLayer.ROUNDS;
            header.SetPassword(header._DerivePassword(Encoding.UTF8.GetBytes(sPassword), header.Salt, header.Rounds));
            header.SetData("deleted_entries", "");
            header.Save();

            kc.SetPassword(sPassword);
            var vGuids = new List<string>();
            foreach (var e in vEntries)
            {
                var entry = new Keychain.GenericEntry(e.eType);
                entry.Title = e.sTitle;
                foreach (var kv in e.vData)
                    entry.SetData(kv.Key, kv.Value);
                kc.AttachEntry(entry);
                entry.Save();
                vGuids.Add(entry.GetGuid());
            }
            return vGuids.ToArray();
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection
    {
    }
}
