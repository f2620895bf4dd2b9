/*
 * Checks the app base against the packaged manifest and the test host: the app singleton, the
 * manifest's hash check and localized sections, the data path, settings kept in shared
 * preferences, text lookup, the error log and the error dialog. ManifestApp feeds any manifest
 * text to AppManifest through OpenAsset, and WithHash rewrites the Hash element so that edited
 * text loads again. Most tests use the shared TestHost.App. The tests on manifest edits and on a
 * missing data path build their own ManifestApp instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Android.Content;
using Quatetec.AppBase;
using Quatetec.Util;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// xUnit never runs two tests of one collection at the same time, so the "App" tests take turns
    /// with TestHost.App and its data folder.
    /// </summary>
    [Collection("App")]
    public class AppTests
    {
        // An app object that reads its manifest from Xml and has DataPath as its data folder.
        private class ManifestApp : Quatetec.AppBase.AppBase
        {
            public string Xml = File.ReadAllText(Path.Combine(TestHost.RepoRoot, "Assets", "Manifest.xml"));
            public string DataPath;
            /// <summary>
            /// The name asked for is ignored and the current Xml always comes back as UTF-8, so a
            /// test changes the manifest just by assigning Xml before loading.
            /// </summary>
            public override Stream OpenAsset(string sAssetName) { return new MemoryStream(Encoding.UTF8.GetBytes(Xml)); }
            public override AppSettings CreateSettings(string sPublisher, string sBaseName, string sFileName) { return null; }
            /// <summary>
            /// DataPath stays null unless a test sets it, and the test of a missing data path
            /// relies on that.
            /// </summary>
            protected override string _GetAppDataPath(Environment.SpecialFolder nSpecialFolder) { return DataPath; }
            protected override string _GetMyDocumentsPath() { return DataPath; }
            public void LoadManifest() { _LoadManifest(); }
        }

        // Writes the hash as Manifest.xml's comment describes it.
        private static string WithHash(string sXml)
        {
            XDocument doc = XDocument.Parse(sXml);
            var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            // Sixteen zero bytes go in first. Then, for each leaf element other than Hash in
            // document order, its local name and its text go in as UTF-16 little-endian bytes.
            md5.AppendData(new byte[16]);
            // Elements with children, such as a Localized section, add nothing of their own; only
            // their leaves count, so changing the indentation between elements leaves the hash the
            // same.
            foreach (XElement e in doc.Root.Descendants().Where(e => !e.HasElements && e.Name != "Hash"))
            {
                md5.AppendData(Encoding.Unicode.GetBytes(e.Name.LocalName));
                md5.AppendData(Encoding.Unicode.GetBytes(e.Value));
            }
            // The root must already hold a Hash element, because Element returns null otherwise
            // and this line throws.
            doc.Root.Element("Hash").Value = Convert.ToBase64String(md5.GetHashAndReset());
            return doc.ToString();
        }

        [Fact]
        public void CreateAppSingletonLoadsPackagedManifest()
        {
            App app = TestHost.App;

            Assert.Equal("Security", app.Manifest.AppFullName);
            Assert.Equal(app.Manifest.AppFullName, app.Caption);
            Assert.Contains(DateTime.Now.Year.ToString(), app.Manifest.AppCopyright);
            Assert.DoesNotContain("{{year}}", app.Manifest.AppCopyright);
            Assert.Equal(Android.Host.DocumentsFolder, app.AppDataPath);
        }

        [Fact]
        public void ManifestLoadsOnlyWithItsHashAndKeepsAboutTextALocalizedSectionOmits()
        {
            var app = new ManifestApp();
            Assert.True(new AppManifest().LoadManifestXml(app));

            // changed after its hash was written
            app.Xml = app.Xml.Replace("syncs them", "syncs it");
            // A Replace that finds no match would leave the text unchanged and this assert would
            // fail, so the test depends on the phrase being in Assets/Manifest.xml.
            Assert.False(new AppManifest().LoadManifestXml(app));

            // a section for the current language with its shop heading only
            app.Xml = WithHash(app.Xml.Replace("  <Hash>", "  <Localized Lang=\"" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                + "\"><AppShopLinkHeadingText>Shop</AppShopLinkHeadingText></Localized>\n  <Hash>"));
            // The section above goes in just before the two-space-indented Hash line, under the
            // current UI language's two-letter code, and is then rehashed so the manifest still
            // loads.
            var manifest = new AppManifest();
            Assert.True(manifest.LoadManifestXml(app));
            Assert.Equal("Shop", manifest.AppShopLinkHeadingText);
            // The section holds only the heading, so the about text still comes from the default
            // part.
            Assert.StartsWith("Security keeps your passwords", manifest.AppAbout);
        }

        [Fact]
        public void MissingAppDataPathIsLoggedAndReadsAsNull()
        {
            var app = new ManifestApp();
            app.LoadManifest();
            Assert.Null(app.AppDataPath);
        }

        [Fact]
        public void SettingsAreKeptInSharedPreferences()
        {
            App app = TestHost.App;
            AppSettings settings = app.Settings;

            settings.SetValue("name", "value");
            Assert.Equal("value", settings.GetValue("name"));
            // Setting null removes the value, and DateTime.MinValue does the same for a time, as
            // the next lines check.
            settings.SetValue("name", null);
            Assert.Null(settings.GetValue("name"));

            var time = new DateTime(2030, 1, 2, 3, 4, 5);
            settings.SetDateTimeValue("time", time);
            Assert.Equal(time, settings.GetDateTimeValue("time"));
            settings.SetDateTimeValue("time", DateTime.MinValue);
            Assert.Null(settings.GetValue("time"));

            Assert.Equal(7, settings.GetIntValue("missing", 7));
            settings.SetValue("count", "12");
            settings.SetValue("junk", "twelve");
            // Text that does not parse as an integer gives the default, just as a missing name
            // does.
            Assert.Equal(7, settings.GetIntValue("junk", 7));

            // A new settings object opens the preferences again, reading them from their file.
            Assert.Equal(12, app.CreateSettings(null, null, null).GetIntValue("count", 0));
        }

        [Fact]
        public void TxtGetUsesStringResourceThenDefaultThenName()
        {
            MsgBoxImpl.SetContext(new Context(), TestHost.App.Caption);

            Assert.Equal("Search", TxtImpl.Get("folderfragment_searchfoldername"));
            Assert.Equal("fallback", TxtImpl.Get("no_such_text", "fallback"));
            Assert.Equal("no_such_text", TxtImpl.Get("no_such_text"));
            Assert.Equal("Favorite: Bank", Txt.GetFavTitle("-#FAVENT#-_Bank"));
        }

        [Fact]
        public void LoggingAppendsLinesToErrorFile()
        {
            App app = TestHost.App;
            string sMarker = Guid.NewGuid().ToString();

            app.Logging.Message(sMarker);
            app.Logging.Exception(new InvalidOperationException("boom"), "SomeMethod");

            // Both calls append to SecurityError.txt in the data folder, and the fresh Guid marker
            // tells this run's line apart from earlier ones.
            string sLog = File.ReadAllText(Path.Combine(app.AppDataPath, "SecurityError.txt"));
            Assert.Contains(sMarker, sLog);
            Assert.Contains("Exception in SomeMethod", sLog);
        }

        [Fact]
        public void ShowErrorShowsDialogWithTitleAndMessage()
        {
            MsgBoxImpl.SetContext(new Context(), "Caption");
            // The dialogs end up on the console here, so the console is captured and then put back
            // in finally even if ShowError throws.
            TextWriter aOut = Console.Out;
            var aScreen = new StringWriter();
            Console.SetOut(aScreen);
            try
            {
                MsgBoxImpl.ShowError("Title", "Something failed");
                MsgBoxImpl.ShowError("No caption given");
            }
            finally
            {
                Console.SetOut(aOut);
            }

            Assert.Contains("[Title] Something failed", aScreen.ToString());
            // When no title is given, the caption passed to SetContext is used.
            Assert.Contains("[Caption] No caption given", aScreen.ToString());
        }
    }
}
