using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Quatetec;
using Quatetec.Encryption;
using Quatetec.Helper;
using Quatetec.SubFileSystem;
using Quatetec.Util;
using Xunit;
using EntryType = Quatetec.Encryption.Keychain.GenericEntry.EntryType;

namespace Security.Tests
{
    /// <summary>
    /// The cloud clients against the stand-in (CloudHost): sign-in, the four file operations, and a
    /// keychain synced through the wallet manager.
    /// </summary>
    [Collection("App")]
    public class CloudServiceTests
    {
        /// <summary>
        /// This is the upper bound for every wait in this class: a missing event or condition fails
        /// the test after 30 seconds instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>Starts an operation and waits for the one event it reports through.</summary>
        private static T Wait<T>(Action<EventHandler<T>> fnAdd, Action<EventHandler<T>> fnRemove, Action fnStart) where T : EventArgs
        {
            T aArgs = null;
            var aDone = new ManualResetEventSlim();
            EventHandler<T> fnHandler = (s, e) => { aArgs = e; aDone.Set(); };
            // The handler goes on before the operation starts, so an event raised at once, even
            // inside fnStart, is not missed.
            fnAdd(fnHandler);
            try
            {
                fnStart();
                Assert.True(aDone.Wait(Timeout), typeof(T).Name + " did not come");
            }
            finally
            {
                // Removing the handler in finally keeps it from catching a later operation's event
                // when the same client is used again.
                fnRemove(fnHandler);
            }
            Assert.NotNull(aArgs);
            return aArgs;
        }

        private static void WaitFor(Func<bool> fnCondition)
        {
            DateTime tEnd = DateTime.UtcNow + Timeout;
            // The condition is checked every 20 ms, and the assert fails the test once 30 seconds
            // pass without it holding.
            while (!fnCondition())
            {
                Assert.True(DateTime.UtcNow < tEnd, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>DoAuth, the sign-in page's redirect, RequestToken with its code, then Authorized.</summary>
        internal static void SignIn(OAuth2CloudService aCloud)
        {
            var aAuthorized = new ManualResetEventSlim();
            AsyncCompletedEventArgs aResult = null;
            // This is subscribed before DoAuth so a completion raised from RequestToken is caught;
            // the handler stays on the client afterwards.
            aCloud.Authorized += (s, e) => { aResult = e; aAuthorized.Set(); };
            aCloud.DoAuth();

            // Redirects are not followed, so the sign-in page's 302 stays visible and its
            // Location, the redirect URL carrying the code in its query, can be read.
            var aHandler = new HttpClientHandler { AllowAutoRedirect = false };
            using (var aHttp = new HttpClient(aHandler))
            using (HttpResponseMessage aResponse = aHttp.GetAsync(aCloud.BuildAuthorizationUrl()).Result)
            {
                Assert.Equal(HttpStatusCode.Found, aResponse.StatusCode);
                string sLocation = aResponse.Headers.Location.OriginalString;
                Assert.StartsWith(aCloud.RedirectUrl, sLocation);
                string sCode = WebHelper.ParseQueryStringDictionary(sLocation.Substring(sLocation.IndexOf('?') + 1))["code"];
                // RequestToken must return true, but the Authorized event may come later, hence
                // the wait below.
                Assert.True(aCloud.RequestToken(sCode));
            }
            Assert.True(aAuthorized.Wait(Timeout), "not signed in");
            Assert.Null(aResult.Error);
            Assert.Equal(CloudState.Authorized, aCloud.State);
        }

        private static CloudFindAllFilesAsyncCompletedEventArgs FindAll(ICloudService aCloud)
        {
            // Runs one listing and waits for FindAllFilesCompleted; the caller checks Error and
            // Files on what comes back.
            return Wait<CloudFindAllFilesAsyncCompletedEventArgs>(h => aCloud.FindAllFilesCompleted += h, h => aCloud.FindAllFilesCompleted -= h, aCloud.FindAllFiles);
        }

        [Theory]
        [InlineData("Google", "google")]
        [InlineData("Microsoft", "onedrive")]
        [InlineData("Magenta", "magenta")]
        public void SignedInClientPushesListsPullsAndDeletes(string sService, string sFolder)
        {
            // Touching TestHost.App makes sure the app singleton exists before the factory reads
            // its manifest.
            Assert.NotNull(TestHost.App);
            string sCloud = CloudHost.Folder(sFolder);
            string sLocalDir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sLocalDir);
            var aCloud = (OAuth2CloudService)CloudFactory.Create(sService);
            try
            {
                SignIn(aCloud);

                if (sService == "Magenta")
                {
                    // The first listing of an empty account creates the app folder (MKCOL after the
                    // listing's event). The next request waits until that request is done, since
                    // the client holds one request at a time.
                    Assert.False(Directory.Exists(sCloud));
                    FindAll(aCloud);
                    // Reflection reads the client's private request field; the wait needs the
                    // folder to exist and that field to be null.
                    FieldInfo aRequest = typeof(CloudMagenta).GetField("m_aHttpRequest", BindingFlags.NonPublic | BindingFlags.Instance);
                    WaitFor(() => Directory.Exists(sCloud) && aRequest.GetValue(aCloud) == null);
                }

                // Local and cloud names are the same, as the wallet manager uses them.
                string sName = "Cloud" + sService + "_file.spe";
                string sLocal = Path.Combine(sLocalDir, sName);
                // The content is a fresh Guid's 16 bytes followed by 1000 zero bytes, 1016 bytes
                // in all, different in every run so that a stale copy cannot pass the comparisons.
                byte[] vContent = Guid.NewGuid().ToByteArray().Concat(new byte[1000]).ToArray();
                File.WriteAllBytes(sLocal, vContent);
                // A fixed UTC time lets the listing be checked for the exact value the client
                // sent.
                DateTime tModified = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

                var aPushed = Wait<CloudPushFileAsyncCompletedEventArgs>(h => aCloud.PushFileCompleted += h, h => aCloud.PushFileCompleted -= h,
                    () => aCloud.PushFile(sLocal, sName, tModified));
                Assert.Null(aPushed.Error);
                Assert.Equal(sName, aPushed.CloudFile.FileName);
                string sInCloud = Path.Combine(sCloud, sName);
                Assert.Equal(vContent, File.ReadAllBytes(sInCloud));

                var aListed = FindAll(aCloud);
                Assert.Null(aListed.Error);
                // Assert.Single fails if no listed file has this name and also if two do.
                CloudFile aFile = Assert.Single(aListed.Files, f => f.FileName == sName);
                Assert.Equal(vContent.Length, aFile.FileSize);
                // Google and OneDrive keep the time the client sent, MagentaCLOUD the upload time.
                Assert.InRange(aFile.Modified, File.GetLastWriteTimeUtc(sInCloud).AddSeconds(-1), File.GetLastWriteTimeUtc(sInCloud).AddSeconds(1));
                if (sService != "Magenta")
                    Assert.Equal(tModified, aFile.Modified);

                // The pull goes into a subfolder under the same name, so the source file is not
                // overwritten and the comparison proves a download.
                string sPulled = Path.Combine(sLocalDir, "pulled", sName);
                Directory.CreateDirectory(Path.GetDirectoryName(sPulled));
                var aPulled = Wait<CloudPullFileAsyncCompletedEventArgs>(h => aCloud.PullFileCompleted += h, h => aCloud.PullFileCompleted -= h,
                    () => aCloud.PullFile(sName, sPulled));
                Assert.Null(aPulled.Error);
                Assert.Equal(sName, aPulled.FileName);
                Assert.Equal(vContent, File.ReadAllBytes(sPulled));

                var aDeleted = Wait<CloudDeleteFileAsyncCompletedEventArgs>(h => aCloud.DeleteFileCompleted += h, h => aCloud.DeleteFileCompleted -= h,
                    () => aCloud.DeleteFile(sName));
                Assert.Null(aDeleted.Error);
                Assert.False(File.Exists(sInCloud));
                // None of the four operations may have dropped the client out of the signed-in
                // state.
                Assert.Equal(CloudState.Authorized, aCloud.State);
            }
            finally
            {
                // Stored credentials are removed so they do not carry over to clients created
                // later in the run.
                aCloud.DeleteCredentials();
                aCloud.Dispose();
                Directory.Delete(sLocalDir, true);
            }
        }

        private static CloudPullFileAsyncCompletedEventArgs Pull(ICloudService aCloud, string sName, string sLocal)
        {
            return Wait<CloudPullFileAsyncCompletedEventArgs>(h => aCloud.PullFileCompleted += h, h => aCloud.PullFileCompleted -= h, () => aCloud.PullFile(sName, sLocal));
        }

        [Fact]
        public void MagentaSignsInAgainAndPullsWithStoredAccountGaps()
        {
            Assert.NotNull(TestHost.App);
            string sCloud = CloudHost.Folder("magenta");
            string sLocalDir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sLocalDir);
            Directory.CreateDirectory(sCloud);
            string sName = "CloudMagenta_gaps.spe";
            byte[] vContent = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(Path.Combine(sCloud, sName), vContent);
            string sPulled = Path.Combine(sLocalDir, sName);
            // Every client made in this test goes into vClouds, so finally deletes each one's
            // credentials and disposes it.
            var vClouds = new List<OAuth2CloudService> { (OAuth2CloudService)CloudFactory.Create("Magenta") };
            OAuth2CloudService aCloud = vClouds[0];
            try
            {
                // Signing in again after the credentials were deleted fetches the account data anew.
                SignIn(aCloud);
                aCloud.DeleteCredentials();
                SignIn(aCloud);

                // A name with '#' stays whole in the cloud, for the push and the delete.
                File.WriteAllBytes(sPulled, vContent);
                string sHashName = "CloudMagenta #1.spe";
                var aPushed = Wait<CloudPushFileAsyncCompletedEventArgs>(h => aCloud.PushFileCompleted += h, h => aCloud.PushFileCompleted -= h,
                    () => aCloud.PushFile(sPulled, sHashName, DateTime.UtcNow));
                Assert.Null(aPushed.Error);
                Assert.Equal(vContent, File.ReadAllBytes(Path.Combine(sCloud, sHashName)));
                var aDeleted = Wait<CloudDeleteFileAsyncCompletedEventArgs>(h => aCloud.DeleteFileCompleted += h, h => aCloud.DeleteFileCompleted -= h,
                    () => aCloud.DeleteFile(sHashName));
                Assert.Null(aDeleted.Error);
                Assert.False(File.Exists(Path.Combine(sCloud, sHashName)));

                // A pull that fails reports its error, and the local file stays as it was.
                var aPulled = Pull(aCloud, "CloudMagenta_missing.spe", sPulled);
                Assert.IsType<WebException>(aPulled.Error);
                Assert.Equal(vContent, File.ReadAllBytes(sPulled));

                // Stored account data with an empty account id: the pull fetches the id first, then goes on.
                var aCrypt = (Quatetec.Crypto.CrySimpleCrypt)typeof(OAuth2CloudService).GetField("m_aCrypt", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aCloud);
                string sEMail = (string)typeof(CloudMagenta).GetField("m_sEMail", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aCloud);
                // The client's private crypt object and e-mail are read by reflection so the
                // setting can be written in the client's own encrypted form: '&' followed by the
                // e-mail.
                aCloud.m_aSettings.SetValue("Magenta_AccessAuth", aCrypt.Encrypt("&" + sEMail));
                vClouds.Add((OAuth2CloudService)CloudFactory.Create("Magenta"));
                // The earlier local copy is deleted, so a pulled file with the right bytes proves
                // this client downloaded it.
                File.Delete(sPulled);
                aPulled = Pull(vClouds[1], sName, sPulled);
                Assert.Null(aPulled.Error);
                Assert.Equal(vContent, File.ReadAllBytes(sPulled));

                // The same, but the service no longer takes the access token: the pull reports that error.
                aCloud.m_aSettings.SetValue("Magenta_AccessAuth", aCrypt.Encrypt("&" + sEMail));
                vClouds.Add((OAuth2CloudService)CloudFactory.Create("Magenta"));
                CloudStandIn.StandIn.ExpireAccessTokens();
                aPulled = Pull(vClouds[2], sName, sPulled);
                Assert.NotNull(aPulled.Error);
                // Even a failed pull names the file it was for.
                Assert.Equal(sName, aPulled.FileName);
            }
            finally
            {
                foreach (OAuth2CloudService aEach in vClouds)
                {
                    aEach.DeleteCredentials();
                    aEach.Dispose();
                }
                Directory.Delete(sLocalDir, true);
                // The whole magenta folder is removed, which leaves no app folder for later tests.
                Directory.Delete(sCloud, true);
            }
        }

        [Fact]
        public void MagentaListingWithoutAppFolderLeavesListenersNextOperationItsRequest()
        {
            Assert.NotNull(TestHost.App);
            string sCloud = CloudHost.Folder("magenta");
            // The listing must find no app folder, so any folder left by another test is removed
            // first.
            if (Directory.Exists(sCloud))
                Directory.Delete(sCloud, true);
            // A large file: the push is still under way when the listing goes on to create the folder.
            string sLocal = Path.Combine(Path.GetTempPath(), "CloudMagenta_next_" + Guid.NewGuid().ToString("N") + ".spe");
            // 16 << 20 is 16,777,216 bytes, 16 MiB of zeros.
            File.WriteAllBytes(sLocal, new byte[16 << 20]);
            var aCloud = (OAuth2CloudService)CloudFactory.Create("Magenta");
            // The listener is kept in a variable so that finally can unsubscribe the same
            // delegate.
            EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> fnNext = (s, e) => aCloud.PushFile(sLocal, Path.GetFileName(sLocal), DateTime.UtcNow);
            try
            {
                SignIn(aCloud);
                // The listing answers 404 (the folder is then created), and its listener pushes a file at once:
                // the push gets the service's own answer (stored, or 409 while the folder is still missing).
                aCloud.FindAllFilesCompleted += fnNext;
                // The wait listens for the push's event but starts the listing; only fnNext starts
                // the push.
                var aPushed = Wait<CloudPushFileAsyncCompletedEventArgs>(h => aCloud.PushFileCompleted += h, h => aCloud.PushFileCompleted -= h, aCloud.FindAllFiles);
                // Either outcome named above is accepted; any other error type fails, and its text
                // appears in the failure message.
                Assert.True(aPushed.Error == null || aPushed.Error is WebException, aPushed.Error?.ToString());
                // Whatever the push got, the folder creation must still go through.
                WaitFor(() => Directory.Exists(sCloud));
            }
            finally
            {
                aCloud.FindAllFilesCompleted -= fnNext;
                aCloud.DeleteCredentials();
                aCloud.Dispose();
                File.Delete(sLocal);
                if (Directory.Exists(sCloud))
                    Directory.Delete(sCloud, true);
            }
        }

        /// <summary>Runs a wallet manager call on the UI thread, as the app makes it.</summary>
        private static T OnUi<T>(Func<T> fnCall)
        {
            T aResult = default;
            // The result is read after Android.Host.WaitUntilIdle returns, so the test relies on
            // the posted call having run by then; otherwise default is returned.
            Main.StartActivity.RunOnUiThread(() => aResult = fnCall());
            Android.Host.WaitUntilIdle();
            return aResult;
        }

        /// <summary>Starts a wallet manager step and waits until the manager has handled its completion.</summary>
        private static void WaitManager(WalletManager aManager, Func<bool> fnStart)
        {
            // The start call must return true on the UI thread, and the wait then covers the
            // manager's AsyncCompleted event.
            Wait<AsyncCompletedEventArgs>(h => aManager.AsyncCompleted += h, h => aManager.AsyncCompleted -= h, () => Assert.True(OnUi(fnStart)));
            // Waiting for idle again lets work that the manager posts while handling that
            // completion finish before the test reads its state.
            Android.Host.WaitUntilIdle();
        }

        /// <summary>Drains the merge queues one transfer at a time until KeychainEntriesMerged.</summary>
        private static void Merge(WalletManager aManager)
        {
            var aMerged = new ManualResetEventSlim();
            EventHandler fnMerged = (s, e) => aMerged.Set();
            // This is subscribed before the merge starts, so an early KeychainEntriesMerged is
            // caught.
            aManager.KeychainEntriesMerged += fnMerged;
            try
            {
                Assert.True(OnUi(aManager.CloudStartMergeKeychainEntries));
                Assert.True(aMerged.Wait(Timeout), "not merged");
            }
            finally
            {
                aManager.KeychainEntriesMerged -= fnMerged;
            }
            Android.Host.WaitUntilIdle();
            // After a full merge, the manager must report nothing left to sync.
            Assert.False(aManager.NeedsCloudSync);
        }

        [Fact]
        public void KeychainFromGoogleIsPulledAndEntryCreatedOnPhonePushed()
        {
            const string sName = "GoogleSynced", sPassword = "cloud horse";
            string sCloud = CloudHost.Folder("google");
            WalletManager aManager = TestStart.Start();
            string sDocuments = Android.Host.DocumentsFolder;
            var aGoogle = (OAuth2CloudService)CloudFactory.Create("Google");
            try
            {
                // The keychain written below has 2 named entries and 28 notes, 30 entry files in
                // all, so at 25 per page the listing needs a second page of 5. The check on
                // vGuids[1] takes WriteKeychain's Guids to be in entry order.
                SignIn(aGoogle);
                // More entry files than the stand-in's PageSize (25): Google's own default page is 100.
                string[] vGuids = TestStart.WriteKeychain(sCloud, sName, sPassword, new[] {
                    ("Mail", EntryType.Password, new Dictionary<string, string> { { "user", "alice" } }),
                    ("Bank", EntryType.BankAccount, new Dictionary<string, string> { { "user", "bob" } }) }
                    .Concat(Enumerable.Range(0, 28).Select(i => ("Note " + i, EntryType.Password, new Dictionary<string, string>()))).ToArray());
                // ConnectCloud returns nothing, so the lambda gives true only to fit OnUi.
                OnUi(() => { aManager.ConnectCloud(aGoogle); return true; });
                WaitManager(aManager, aManager.CloudStartFindAllFiles);

                var aInfo = (KeychainInfo)aManager.FindWalletByName(sName, true);
                // Found in the cloud listing only, the keychain has no local copy yet.
                Assert.Equal(WalletSyncState.RemoteOnly, aInfo.SyncState);
                WaitManager(aManager, () => aManager.SyncKeychainHeader(aInfo));
                // Syncing the header copies the .spm file byte for byte to the keychain's local
                // path.
                Assert.Equal(File.ReadAllBytes(Path.Combine(sCloud, sName + ".spm")), File.ReadAllBytes(aInfo.FilePath));

                // Opening online merges: the entries are queued for pulling.
                Assert.Equal(SubFileResult.UnknownError, OnUi(() => aInfo.StartOpen(sPassword, true)));
                // The test expects UnknownError from the online open above; this merge then pulls
                // the queued entries.
                Merge(aManager);
                foreach (string sGuid in vGuids)
                {
                    string sEntry = sName + "_" + sGuid + ".spe";
                    // Each of the 30 entry files must now be in the documents folder with the
                    // cloud's bytes.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(sCloud, sEntry)), File.ReadAllBytes(Path.Combine(sDocuments, sEntry)));
                }
                aInfo.Keychain.Open(false, false);
                // The Bank entry's user value shows that the pulled files open with the keychain
                // password.
                Assert.Equal("bob", aInfo.Keychain.Entries[vGuids[1]].GetData("user"));

                // An entry saved on the phone, as a record object saves it, goes up on the next merge.
                var aEntry = new Keychain.GenericEntry(EntryType.Password);
                aEntry.Title = "Phone";
                aEntry.SetData("user", "carol");
                aInfo.Keychain.AttachEntry(aEntry);
                Assert.True(aEntry.Save(false));
                // Both calls run in one UI step: the manager learns that the entry file was saved,
                // and then the keychain's files are queued for merging.
                OnUi(() => { aManager.OnKeychainEntrySaved(aEntry.FilePath); aManager.MergeKeychainFiles(aInfo); return true; });
                Merge(aManager);
                // The pushed file keeps the entry file's name in the cloud folder.
                Assert.Equal(File.ReadAllBytes(aEntry.FilePath), File.ReadAllBytes(Path.Combine(sCloud, Path.GetFileName(aEntry.FilePath))));
            }
            finally
            {
                OnUi(() => { aManager.ConnectCloud(null); return true; });
                aGoogle.Dispose();
                // Every file whose name starts with the keychain name, header and entries alike,
                // is removed on both sides.
                foreach (string sDir in new[] { sDocuments, sCloud })
                    foreach (string sFile in Directory.GetFiles(sDir, sName + "*"))
                        File.Delete(sFile);
                // Drops the removed files' records from the modified-times file, then lists again.
                OnUi(() => { aManager.ModifiedTimes.Save(true); aManager.RefreshWalletList(); return true; });
            }
        }

        [Fact]
        public void GoogleFindsFileBeyondFirstListingPage()
        {
            Assert.NotNull(TestHost.App);
            // 100 files fill Google's default listing page; the file sorts after them.
            string sCloud = CloudHost.Folder("google");
            // Page000 to Page099 are 100 one-byte fillers, and 'Z' sorts after every digit, so
            // PageZ.spe comes 101st by name, past a first page of 100.
            string[] vFillers = Enumerable.Range(0, 100).Select(i => Path.Combine(sCloud, "Page" + i.ToString("000") + ".spe")).ToArray();
            foreach (string sFiller in vFillers)
                File.WriteAllBytes(sFiller, new byte[1]);
            const string sName = "PageZ.spe";
            byte[] vContent = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(Path.Combine(sCloud, sName), vContent);
            string sPulled = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N") + ".spe");
            var aCloud = (OAuth2CloudService)CloudFactory.Create("Google");
            try
            {
                // The pull has to locate PageZ.spe by its name, which lies past the first page.
                SignIn(aCloud);
                var aPulled = Wait<CloudPullFileAsyncCompletedEventArgs>(h => aCloud.PullFileCompleted += h, h => aCloud.PullFileCompleted -= h,
                    () => aCloud.PullFile(sName, sPulled));
                Assert.Null(aPulled.Error);
                Assert.Equal(vContent, File.ReadAllBytes(sPulled));

                var aDeleted = Wait<CloudDeleteFileAsyncCompletedEventArgs>(h => aCloud.DeleteFileCompleted += h, h => aCloud.DeleteFileCompleted -= h,
                    () => aCloud.DeleteFile(sName));
                Assert.Null(aDeleted.Error);
                Assert.False(File.Exists(Path.Combine(sCloud, sName)));
            }
            finally
            {
                aCloud.DeleteCredentials();
                aCloud.Dispose();
                // File.Delete does nothing for a file that is not there, so the already deleted
                // PageZ.spe does not make the cleanup throw.
                foreach (string sFile in vFillers.Append(Path.Combine(sCloud, sName)).Append(sPulled))
                    File.Delete(sFile);
            }
        }
    }
}
