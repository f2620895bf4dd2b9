using System;
using System.IO;
using Android.Content;
using Quatetec.AppBase;
using Quatetec.Util;
using Xunit;

namespace Security.Tests
{
    [Collection("App")]
    public class AppTests
    {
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
        public void SettingsAreKeptInSharedPreferences()
        {
            App app = TestHost.App;
            AppSettings settings = app.Settings;

            settings.SetValue("name", "value");
            Assert.Equal("value", settings.GetValue("name"));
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

            string sLog = File.ReadAllText(Path.Combine(app.AppDataPath, "SecurityError.txt"));
            Assert.Contains(sMarker, sLog);
            Assert.Contains("Exception in SomeMethod", sLog);
        }

        [Fact]
        public void ShowErrorShowsDialogWithTitleAndMessage()
        {
            MsgBoxImpl.SetContext(new Context(), "Caption");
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
            Assert.Contains("[Caption] No caption given", aScreen.ToString());
        }
    }
}
