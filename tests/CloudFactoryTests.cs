/*
 * Checks that CloudFactory builds each named OAuth client with the expected authorize endpoint,
 * client id, scope and redirect, and that it gives null for a name it does not know. Each theory
 * case calls DoAuth and then only parses the authorize URL it builds, after touching the app
 * singleton whose manifest the factory reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quatetec.Util;
using Xunit;

namespace Security.Tests
{
    [Collection("App")]
    public class CloudFactoryTests
    {
        // The authorize URL's query, unescaped, by parameter name (first one wins).
        private static Dictionary<string, string> Query(string sUrl)
        {
            var vQuery = new Dictionary<string, string>();
            // With no '?' in the URL, IndexOf gives -1, so the whole string is read as the query.
            foreach (string sPair in sUrl.Substring(sUrl.IndexOf('?') + 1).Split('&'))
            {
                // Splitting only at the first '=' keeps values that contain '=' whole; a pair with
                // no '=' would throw on v[1].
                string[] v = sPair.Split('=', 2);
                vQuery.TryAdd(v[0], Uri.UnescapeDataString(v[1]));
            }
            return vQuery;
        }

        [Theory]
        [InlineData("Dropbox2", "https://www.dropbox.com/oauth2/authorize", "YOUR_DROPBOX_CLIENT_ID", "", "quatetec.mobileprivacy://CloudActivity")]
        [InlineData("Google", "https://accounts.google.com/o/oauth2/auth", "YOUR_GOOGLE_CLIENT_ID", "https://www.googleapis.com/auth/drive.appfolder", "quatetec.mobileprivacy:/CloudActivity")]
        [InlineData("Microsoft", "https://login.live.com/oauth20_authorize.srf", "YOUR_MICROSOFT_CLIENT_ID", "wl.signin wl.offline_access onedrive.appfolder", "https://www.vendor.example/scripts/products/")]
        [InlineData("Magenta", "https://accounts.login.idm.telekom.com/oauth2/auth", "YOUR_MAGENTA_CLIENT_ID", "openid magentacloud offline_access profile email", "smptelekom://TelekomActivity")]
        public void CreateGivesClientWhoseAuthorizeUrlCarriesItsParameters(string sName, string sAuthorize, string sClientId, string sScope, string sRedirect)
        {
            _ = TestHost.App;   // the factory reads the manifest of the app singleton
            using (var aCloud = (OAuth2CloudService)CloudFactory.Create(sName))
            {
                Assert.Equal(sName, aCloud.Name);
                aCloud.DoAuth();
                string sUrl = aCloud.BuildAuthorizationUrl();

                Assert.StartsWith(sAuthorize + "?", sUrl);
                var vQuery = Query(sUrl);
                Assert.Equal(sClientId, vQuery["client_id"]);
                Assert.Equal(sScope, vQuery["scope"]);
                // Only this prefix of the redirect is fixed here; anything after it is not
                // checked.
                Assert.StartsWith(sRedirect, vQuery["redirect_uri"]);
                if (sName == "Dropbox2")
                {
                    Assert.Equal("S256", vQuery["code_challenge_method"]);
                    // An S256 challenge is the SHA-256 of the verifier, which is 32 bytes; in
                    // base64url without padding that is 43 characters.
                    Assert.Matches("^[A-Za-z0-9_-]{43}$", vQuery["code_challenge"]);
                }
            }
        }

        [Fact]
        public void CreateGivesNullForUnknownService()
        {
            _ = TestHost.App;
            // An unknown name gives no client rather than an exception.
            Assert.Null(CloudFactory.Create("Box"));
        }
    }
}
