using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web;
using Quatetec;
using Quatetec.Util;
using Quatetec.SubFileSystem;
using Quatetec.SubWallet.Model;
using System.Collections.Generic;
using EntryType = Quatetec.Encryption.Keychain.GenericEntry.EntryType;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Dropbox through the cloud stand-in: the client's own jobs (sign-in, tokens, files) and
    /// the wallet manager's sync through it.
    /// </summary>
    [Collection("App")]
    public class DropboxTests
    {
        /// <summary>Lets the UI thread run and polls until bDone, failing after a timeout.</summary>
        internal static void WaitFor(Func<bool> bDone, string sWhat, int nSeconds = 30)
        {
            Stopwatch aWatch = Stopwatch.StartNew();
            while (true)
            {
                Android.Host.WaitUntilIdle();
                if (bDone())
                    return;
                if (aWatch.Elapsed.TotalSeconds > nSeconds)
                    Assert.Fail("Timed out waiting for " + sWhat);
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs fAction on the UI thread, as the app's screens call the manager, and waits for it.</summary>
        static T Ui<T>(Func<T> fAction)
        {
            T aResult = default(T);
            Main.StartActivity.RunOnUiThread(() => aResult = fAction());
            Android.Host.WaitUntilIdle();
            return aResult;
        }

        static void Ui(Action fAction)
        {
            Ui(() => { fAction(); return 0; });
        }

        /// <summary>Signs a new Dropbox client in as a UI would: DoAuth, the sign-in page, the code.</summary>
        internal static CloudDropbox2 SignIn()
        {
            Assert.NotNull(CloudHost.StandIn);
            CloudDropbox2 aCloud = (CloudDropbox2)CloudFactory.Create("Dropbox2");
            AsyncCompletedEventArgs aAuthorized = null;
            aCloud.Authorized += (s, e) => aAuthorized = e;
            aCloud.DoAuth();
            string sUrl = aCloud.BuildAuthorizationUrl();
            using (HttpClient aHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                HttpResponseMessage aResponse = aHttp.GetAsync(sUrl).Result;
                Assert.Equal(302, (int)aResponse.StatusCode);
                string sCode = HttpUtility.ParseQueryString(aResponse.Headers.Location.Query)["code"];
                Assert.True(aCloud.RequestToken(sCode));
            }
            WaitFor(() => aAuthorized != null, "Authorized");
            Assert.Null(aAuthorized.Error);
            Assert.Equal(CloudState.Authorized, aCloud.State);
            return aCloud;
        }

        /// <summary>Every access and refresh token the stand-in has issued.</summary>
        static string[] IssuedTokens()
        {
            string sJson = File.ReadAllText(Path.Combine(CloudHost.StandIn.DataDir, ".standin-tokens.json"));
            var aDoc = System.Text.Json.JsonDocument.Parse(sJson).RootElement;
            return aDoc.GetProperty("Access").EnumerateObject().Concat(aDoc.GetProperty("Refresh").EnumerateObject()).Select(p => p.Name).ToArray();
        }

        [Fact]
        public void ClientSignsInKeepsTokensAndMovesFiles()
        {
            WalletManager aManager = TestStart.Start();
            string sCloudFolder = CloudHost.Folder("dropbox");
            string sLocal = Path.Combine(Path.GetTempPath(), "dropbox-client-" + Guid.NewGuid().ToString("N") + ".txt");
            string sName = Path.GetFileName(sLocal);
            try
            {
                // A short lifetime by the client's clock, so the next operation after the stand-in
                // refuses the token must refresh it first.
                CloudStandIn.StandIn.ExpiresIn = 1;
                CloudDropbox2 aFirst = SignIn();
                CloudStandIn.StandIn.ExpiresIn = 3600;
                aFirst.Dispose();

                string sPrefs = string.Concat(Directory.GetFiles(Path.Combine(Android.Host.DocumentsFolder, "shared_prefs")).Select(File.ReadAllText));
                Assert.Contains("Dropbox2_TokenSecret", sPrefs);
                Assert.All(IssuedTokens(), t => Assert.DoesNotContain(t, sPrefs));

                CloudDropbox2 aCloud = (CloudDropbox2)CloudFactory.Create("Dropbox2");
                Assert.Equal(CloudState.Authorized, aCloud.State);
                CloudPushFileAsyncCompletedEventArgs aPushed = null;
                CloudFindAllFilesAsyncCompletedEventArgs aFound = null;
                CloudPullFileAsyncCompletedEventArgs aPulled = null;
                CloudDeleteFileAsyncCompletedEventArgs aDeleted = null;
                aCloud.PushFileCompleted += (s, e) => aPushed = e;
                aCloud.FindAllFilesCompleted += (s, e) => aFound = e;
                aCloud.PullFileCompleted += (s, e) => aPulled = e;
                aCloud.DeleteFileCompleted += (s, e) => aDeleted = e;

                Thread.Sleep(1100);
                CloudStandIn.StandIn.ExpireAccessTokens();
                File.WriteAllText(sLocal, "pushed content");
                DateTime tModified = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                aCloud.PushFile(sLocal, sName, tModified);
                WaitFor(() => aPushed != null, "PushFileCompleted");
                Assert.Null(aPushed.Error);
                Assert.Equal(sName, aPushed.CloudFile.FileName);
                Assert.Equal("pushed content", File.ReadAllText(Path.Combine(sCloudFolder, sName)));
                Assert.Equal(tModified, File.GetLastWriteTimeUtc(Path.Combine(sCloudFolder, sName)));

                aCloud.FindAllFiles();
                WaitFor(() => aFound != null, "FindAllFilesCompleted");
                Assert.Null(aFound.Error);
                CloudFile aListed = aFound.Files.Single(f => f.FileName == sName);
                Assert.Equal(tModified, aListed.Modified);
                Assert.Equal("pushed content".Length, aListed.FileSize);

                File.Delete(sLocal);
                aCloud.PullFile(sName, sLocal);
                WaitFor(() => aPulled != null, "PullFileCompleted");
                Assert.Null(aPulled.Error);
                Assert.Equal("pushed content", File.ReadAllText(sLocal));

                aCloud.DeleteFile(sName);
                WaitFor(() => aDeleted != null, "DeleteFileCompleted");
                Assert.Null(aDeleted.Error);
                Assert.False(File.Exists(Path.Combine(sCloudFolder, sName)));

                Ui(() => aManager.ConnectCloud(aCloud));
                Ui(() => aManager.ConnectCloud(null));
                Assert.Equal(CloudState.Null, ((CloudDropbox2)CloudFactory.Create("Dropbox2")).State);
            }
            finally
            {
                CloudStandIn.StandIn.ExpiresIn = 3600;
                Ui(() => aManager.ConnectCloud(null));
                File.Delete(sLocal);
            }
        }

        const string PW = "dropbox horse";

        /// <summary>Signs in, connects the manager to the client and lists the cloud.</summary>
        static CloudDropbox2 Connect(WalletManager aManager)
        {
            CloudDropbox2 aCloud = SignIn();
            Ui(() => aManager.ConnectCloud(aCloud));
            Assert.True(aManager.CloudAuthorized);
            FindAll(aManager);
            return aCloud;
        }

        /// <summary>Starts a manager operation and waits for its AsyncCompleted of type T.</summary>
        static T Complete<T>(WalletManager aManager, Func<bool> fStart) where T : AsyncCompletedEventArgs
        {
            T aArgs = null;
            EventHandler<AsyncCompletedEventArgs> fHandler = (s, e) => { if (e is T) aArgs = (T)e; };
            aManager.AsyncCompleted += fHandler;
            try
            {
                Assert.True(Ui(fStart));
                WaitFor(() => aArgs != null, typeof(T).Name);
            }
            finally
            {
                aManager.AsyncCompleted -= fHandler;
            }
            Assert.Null(aArgs.Error);
            return aArgs;
        }

        static void FindAll(WalletManager aManager)
        {
            Complete<CloudFindAllFilesAsyncCompletedEventArgs>(aManager, aManager.CloudStartFindAllFiles);
        }

        /// <summary>Runs the merge queue until KeychainEntriesMerged.</summary>
        static void Merge(WalletManager aManager)
        {
            bool bMerged = false;
            EventHandler fHandler = (s, e) => bMerged = true;
            aManager.KeychainEntriesMerged += fHandler;
            try
            {
                if (Ui(aManager.CloudStartMergeKeychainEntries))
                    WaitFor(() => bMerged, "KeychainEntriesMerged");
            }
            finally
            {
                aManager.KeychainEntriesMerged -= fHandler;
            }
            Assert.False(aManager.NeedsCloudSync);
        }

        /// <summary>Signs out and removes the keychain's files locally and in the cloud.</summary>
        static void CleanUp(WalletManager aManager, string sName)
        {
            Ui(() => aManager.ConnectCloud(null));
            foreach (string sFolder in new[] { Android.Host.DocumentsFolder, CloudHost.Folder("dropbox") })
                foreach (string sFile in Directory.GetFiles(sFolder, sName + "*"))
                    File.Delete(sFile);
            Ui(() => aManager.RefreshWalletList());
        }

        static string[] ModelTitles(EntryType eType)
        {
            return Main.MainState.CurrentWallet.GetFolder(KeychainWalletFolders.GetOidByEntryType(eType))
                .GetAllObjects(true).Select(o => o.Name).OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// Puts a keychain with these entries (title, user) in the cloud, saved ten minutes ago by
        /// another device; returns the entries' guids.
        /// </summary>
        static string[] PutInCloud(string sName, params string[] vTitles)
        {
            string[] vGuids = TestStart.WriteKeychain(CloudHost.Folder("dropbox"), sName, PW,
                vTitles.Select(t => (t, EntryType.Password, new Dictionary<string, string> { { "user", t.ToLower() } })).ToArray());
            foreach (string sFile in Directory.GetFiles(CloudHost.Folder("dropbox"), sName + "*"))
                File.SetLastWriteTimeUtc(sFile, DateTime.UtcNow.AddMinutes(-10));
            return vGuids;
        }

        /// <summary>
        /// The phone's way to a keychain that is in the cloud: listed, header pulled, opened with
        /// its password and merged.
        /// </summary>
        static KeychainInfo OpenFromCloud(WalletManager aManager, string sName, WalletSyncState eExpected = WalletSyncState.RemoteOnly)
        {
            FindAll(aManager);
            KeychainInfo aInfo = (KeychainInfo)aManager.FindWallet(sName + ".spm");
            Assert.Equal(eExpected, aInfo.SyncState);
            Complete<CloudPullFileAsyncCompletedEventArgs>(aManager, () => aManager.SyncKeychainHeader(aInfo));
            Assert.Equal(WalletSyncState.InSync, aInfo.SyncState);
            SubFileResult eOpened = Ui(() => aInfo.StartOpen(PW, true));
            Assert.Equal(aManager.NeedsCloudSync ? SubFileResult.UnknownError : SubFileResult.Success, eOpened);
            Merge(aManager);
            return aInfo;
        }

        static string Local(string sFileName)
        {
            return Path.Combine(Android.Host.DocumentsFolder, sFileName);
        }

        static string Cloud(string sFileName)
        {
            return Path.Combine(CloudHost.Folder("dropbox"), sFileName);
        }

        /// <summary>Creates and saves entries in the open keychain's model, as the phone's UI does.</summary>
        static string[] CreateOnPhone(params string[] vTitles)
        {
            return Ui(() =>
            {
            WalletFolder aFolder = Main.MainState.CurrentWallet.GetFolder(KeychainWalletFolders.GetOidByEntryType(EntryType.Password));
            return vTitles.Select(t =>
            {
                KeychainWalletRecordObject aObject = (KeychainWalletRecordObject)aFolder.CreateObject();
                aObject.Name = t;
                aObject.Save();
                return aObject.KeychainEntry.FilePath;
            }).ToArray();
            });
        }

        [Fact]
        public void CloudKeychainIsListedPulledAndMerged()
        {
            const string sName = "DbPull";
            string[] vGuids = PutInCloud(sName, "Mail", "Shop");
            WalletManager aManager = TestStart.Start();
            try
            {
                Connect(aManager);
                KeychainInfo aInfo = OpenFromCloud(aManager, sName);
                foreach (string sGuid in vGuids)
                    Assert.Equal(File.ReadAllBytes(Cloud(sName + "_" + sGuid + ".spe")), File.ReadAllBytes(Local(sName + "_" + sGuid + ".spe")));

                Ui(aInfo.OpenModel);
                Assert.Equal(new[] { "Mail", "Shop" }, ModelTitles(EntryType.Password));
            }
            finally
            {
                CleanUp(aManager, sName);
            }
        }

        [Fact]
        public void PhoneEntryIsPushedAndEntryDeletedInCloudIsDeletedOnPhone()
        {
            const string sName = "DbEdit";
            string[] vGuids = PutInCloud(sName, "Mail", "Shop");
            WalletManager aManager = TestStart.Start();
            try
            {
                Connect(aManager);
                KeychainInfo aInfo = OpenFromCloud(aManager, sName);
                Ui(aInfo.OpenModel);
                string sNew = CreateOnPhone("Phone")[0];
                Ui(() => aManager.MergeKeychainFiles(aInfo));
                Merge(aManager);
                Assert.Equal(File.ReadAllBytes(sNew), File.ReadAllBytes(Cloud(Path.GetFileName(sNew))));

                // Another device deletes "Shop" from the cloud copy.
                var aOther = new Quatetec.Encryption.Keychain();
                aOther.Create();
                aOther.FullPath = Cloud(sName + ".spm");
                aOther.SetPassword(PW);
                Assert.Equal(0, aOther.Open());
                aOther.DeleteEntry(aOther.Entries[vGuids[1]]);

                aInfo = OpenFromCloud(aManager, sName, WalletSyncState.LocalOutdated);
                Assert.False(File.Exists(Local(sName + "_" + vGuids[1] + ".spe")));
                Assert.True(File.Exists(sNew));
                Ui(aInfo.OpenModel);
                Assert.Equal(new[] { "Mail", "Phone" }, ModelTitles(EntryType.Password));
            }
            finally
            {
                CleanUp(aManager, sName);
            }
        }
    }
}
