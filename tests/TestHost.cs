using System;
using System.IO;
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
                while (!Directory.Exists(Path.Combine(sDir, "001_Quatetec")))
                    sDir = Path.GetDirectoryName(sDir);
                return sDir;
            }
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
                        Android.Host.AssetsFolder = Path.Combine(sRoot, "001_Quatetec", "Assets");
                        Android.Host.StringsXml = Path.Combine(sRoot, "001_Quatetec", "Resources", "values", "Strings.xml");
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

    [CollectionDefinition("App")]
    public class AppCollection
    {
    }
}
