/*
 * Exercises the Dropbox2 cloud client against CloudStandIn, whose files live in
 * CloudHost.Folder("dropbox"), first on its own (sign-in, token refresh, push, list, pull, delete)
 * and then through WalletManager's keychain sync. Manager calls run on the UI thread through Ui.
 * Results are awaited by polling, with WaitFor, a variable that an event handler sets, while the
 * UI thread is let to go idle between checks. Keychains are seeded in the cloud folder with
 * PutInCloud or PutContainerInCloud, opened on the phone with Connect followed by OpenFromCloud,
 * and compared byte for byte through the Local and Cloud paths. The keychain tests call CleanUp in
 * finally to sign out and delete their files from both folders.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
        /// <summary>
        /// Password for every keychain these tests write and open; OpenFromCloud and the second
        /// Keychain in the edit test must use the same one PutInCloud wrote with.
        /// </summary>
        const string PW = "dropbox horse";

        /// <summary>Lets the UI thread run and polls until bDone, failing after a timeout.</summary>
        static void WaitFor(Func<bool> bDone, string sWhat, int nSeconds = 30)
        {
            Stopwatch aWatch = Stopwatch.StartNew();
            while (true)
            {
                // Letting the UI thread go idle before each check gives queued work, including the
                // event handlers that set the polled value, a chance to run.
                Android.Host.WaitUntilIdle();
                if (bDone())
                    return;
                // Assert.Fail throws, so a timeout ends the loop with a failed test; by default
                // the limit is 30 seconds, checked every 20 ms.
                if (aWatch.Elapsed.TotalSeconds > nSeconds)
                    Assert.Fail("Timed out waiting for " + sWhat);
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs fAction on the UI thread, as the app's screens call the manager, and waits for it.</summary>
        static T Ui<T>(Func<T> fAction)
        {
            T aResult = default(T);
            // aResult is read only after WaitUntilIdle, which lets the lambda handed to
            // RunOnUiThread finish first.
            Main.StartActivity.RunOnUiThread(() => aResult = fAction());
            Android.Host.WaitUntilIdle();
            return aResult;
        }

        static void Ui(Action fAction)
        {
            // Wraps the Action as a Func returning 0 so both overloads share one run-and-wait
            // path.
            Ui(() => { fAction(); return 0; });
        }

        /// <summary>Signs a new Dropbox client in as a UI would: DoAuth, the sign-in page, the code.</summary>
        static CloudDropbox2 SignIn()
        {
            Assert.NotNull(CloudHost.StandIn);
            CloudDropbox2 aCloud = (CloudDropbox2)CloudFactory.Create("Dropbox2");
            CloudServiceTests.SignIn(aCloud);
            return aCloud;
        }

        /// <summary>Every access and refresh token the stand-in has issued.</summary>
        static string[] IssuedTokens()
        {
            // Tokens are read from the service's own data directory so the test can check that
            // none of these values was written into the app's preferences.
            string sJson = File.ReadAllText(Path.Combine(CloudHost.StandIn.DataDir, ".standin-tokens.json"));
            var aDoc = System.Text.Json.JsonDocument.Parse(sJson).RootElement;
            // Access and Refresh are JSON objects keyed by token, so the property names are the
            // tokens; both sets are joined into one array.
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
                // Tokens issued from here on, including the refreshed one, get a long lifetime, so
                // only the first access token runs out.
                CloudStandIn.StandIn.ExpiresIn = 3600;
                // The first client is disposed and a fresh one is created below, so what the
                // second client knows comes from saved settings.
                aFirst.Dispose();

                // All shared_prefs files are joined into one string: the key name must appear
                // somewhere in them, and no issued token may appear in any.
                string sPrefs = string.Concat(Directory.GetFiles(Path.Combine(Android.Host.DocumentsFolder, "shared_prefs")).Select(File.ReadAllText));
                Assert.Contains("Dropbox2_TokenSecret", sPrefs);
                Assert.All(IssuedTokens(), t => Assert.DoesNotContain(t, sPrefs));

                CloudDropbox2 aCloud = (CloudDropbox2)CloudFactory.Create("Dropbox2");
                // The new client is Authorized without signing in again, using what the first
                // client saved.
                Assert.Equal(CloudState.Authorized, aCloud.State);
                CloudPushFileAsyncCompletedEventArgs aPushed = null;
                CloudFindAllFilesAsyncCompletedEventArgs aFound = null;
                CloudPullFileAsyncCompletedEventArgs aPulled = null;
                CloudDeleteFileAsyncCompletedEventArgs aDeleted = null;
                aCloud.PushFileCompleted += (s, e) => aPushed = e;
                aCloud.FindAllFilesCompleted += (s, e) => aFound = e;
                aCloud.PullFileCompleted += (s, e) => aPulled = e;
                aCloud.DeleteFileCompleted += (s, e) => aDeleted = e;

                // Sleeping 1.1 s passes the 1-second lifetime, and ExpireAccessTokens makes the
                // service refuse the old token as well, so PushFile must refresh before it
                // uploads.
                Thread.Sleep(1100);
                CloudStandIn.StandIn.ExpireAccessTokens();
                File.WriteAllText(sLocal, "pushed content");
                // A fixed UTC time in whole seconds lets the cloud file's write time and the
                // listing's Modified be compared with Equal.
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
                // Single fails on zero or several matches, so the listing must hold exactly one
                // entry with this name.
                CloudFile aListed = aFound.Files.Single(f => f.FileName == sName);
                Assert.Equal(tModified, aListed.Modified);
                // The content is ASCII and written with File.WriteAllText's default UTF-8, so its
                // byte size equals its character count (14).
                Assert.Equal("pushed content".Length, aListed.FileSize);

                // The local copy is removed so the pull has to recreate it from the cloud.
                File.Delete(sLocal);
                aCloud.PullFile(sName, sLocal);
                WaitFor(() => aPulled != null, "PullFileCompleted");
                Assert.Null(aPulled.Error);
                Assert.Equal("pushed content", File.ReadAllText(sLocal));

                // A missing file's pull fails; a pull its handler starts at once goes through.
                File.Delete(sLocal);
                CloudPullFileAsyncCompletedEventArgs aMissing = null;
                EventHandler<CloudPullFileAsyncCompletedEventArgs> fRetry = null;
                // The handler unsubscribes itself first, so it reacts only to the failing pull and
                // starts the retry from inside the completion event.
                fRetry = (s, e) => { aCloud.PullFileCompleted -= fRetry; aMissing = e; aCloud.PullFile(sName, sLocal); };
                aCloud.PullFileCompleted += fRetry;
                aCloud.PullFile("missing-" + sName, sLocal);
                // The earlier handler also receives the failed pull, so aPulled equals aMissing
                // until the retried pull completes and replaces it; inequality marks the second
                // completion.
                WaitFor(() => aMissing != null && aPulled != aMissing, "PullFileCompleted of the second pull");
                Assert.NotNull(aMissing.Error);
                Assert.Null(aPulled.Error);
                Assert.Equal("pushed content", File.ReadAllText(sLocal));

                aCloud.DeleteFile(sName);
                WaitFor(() => aDeleted != null, "DeleteFileCompleted");
                Assert.Null(aDeleted.Error);
                Assert.False(File.Exists(Path.Combine(sCloudFolder, sName)));

                // Connecting the manager and then disconnecting with null signs out; afterwards
                // the token secret is gone from settings and a new client starts in
                // CloudState.Null.
                Ui(() => aManager.ConnectCloud(aCloud));
                Ui(() => aManager.ConnectCloud(null));
                Assert.Null(TestHost.App.Settings.GetValue("Dropbox2_TokenSecret"));
                Assert.Equal(CloudState.Null, ((CloudDropbox2)CloudFactory.Create("Dropbox2")).State);
            }
            finally
            {
                // Reset again here in case an assertion failed after the lifetime was set to 1 and
                // before it was reset above.
                CloudStandIn.StandIn.ExpiresIn = 3600;
                Ui(() => aManager.ConnectCloud(null));
                File.Delete(sLocal);
            }
        }

        [Fact]
        public void RefusedCodeEndsSignInAndAnotherCodeSignsIn()
        {
            Assert.NotNull(TestHost.App);
            Assert.NotNull(CloudHost.StandIn);
            CloudDropbox2 aCloud = (CloudDropbox2)CloudFactory.Create("Dropbox2");
            try
            {
                AsyncCompletedEventArgs aRefused = null;
                // ?? keeps only the first Authorized args, so the later successful sign-in on the
                // same client leaves aRefused unchanged.
                aCloud.Authorized += (s, e) => aRefused = aRefused ?? e;
                aCloud.DoAuth();
                aCloud.BuildAuthorizationUrl();
                // True from RequestToken is not the result: the refusal of the unknown code
                // arrives later as an Authorized event with Error set, and State returns to Null.
                Assert.True(aCloud.RequestToken("code-unknown"));
                WaitFor(() => aRefused != null, "Authorized");
                Assert.NotNull(aRefused.Error);
                Assert.Equal(CloudState.Null, aCloud.State);

                // The same client then signs in with a valid code, which shows the refusal left it
                // usable.
                CloudServiceTests.SignIn(aCloud);
            }
            finally
            {
                // DeleteCredentials removes what the successful sign-in saved before the client is
                // disposed.
                aCloud.DeleteCredentials();
                aCloud.Dispose();
            }
        }

        /// <summary>Signs in, connects the manager to the client and lists the cloud.</summary>
        static CloudDropbox2 Connect(WalletManager aManager)
        {
            CloudDropbox2 aCloud = SignIn();
            Ui(() => aManager.ConnectCloud(aCloud));
            // The listing gives the manager the cloud files that FindWallet looks up in later
            // steps.
            Assert.True(aManager.CloudAuthorized);
            FindAll(aManager);
            return aCloud;
        }

        /// <summary>Starts a manager operation and waits for its AsyncCompleted of type T.</summary>
        static T Complete<T>(WalletManager aManager, Func<bool> fStart) where T : AsyncCompletedEventArgs
        {
            T aArgs = null;
            // AsyncCompleted carries every operation's args; the type test keeps only the kind
            // this call waits for and ignores other completions.
            EventHandler<AsyncCompletedEventArgs> fHandler = (s, e) => { if (e is T) aArgs = (T)e; };
            aManager.AsyncCompleted += fHandler;
            try
            {
                // A false return means the manager did not start the operation; asserting here
                // avoids waiting out the timeout for an event that would never come.
                Assert.True(Ui(fStart));
                WaitFor(() => aArgs != null, typeof(T).Name);
            }
            finally
            {
                // Unsubscribing in finally keeps this handler from catching later operations'
                // args, even after a timeout.
                aManager.AsyncCompleted -= fHandler;
            }
            Assert.Null(aArgs.Error);
            return aArgs;
        }

        static void FindAll(WalletManager aManager)
        {
            Complete<CloudFindAllFilesAsyncCompletedEventArgs>(aManager, aManager.CloudStartFindAllFiles);
        }

        /// <summary>Runs the merge queue (or what fStart starts) until KeychainEntriesMerged.</summary>
        static void Merge(WalletManager aManager, Func<bool> fStart = null)
        {
            bool bMerged = false;
            EventHandler fHandler = (s, e) => bMerged = true;
            aManager.KeychainEntriesMerged += fHandler;
            try
            {
                // A false start means nothing was queued, so no KeychainEntriesMerged is awaited;
                // in either case NeedsCloudSync must be false afterwards.
                if (Ui(fStart ?? aManager.CloudStartMergeKeychainEntries))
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
            // Files are matched by the keychain-name prefix, which covers the .spm header,
            // _guid.spe entries, .entries containers and a .deleted marker.
            foreach (string sFolder in new[] { Android.Host.DocumentsFolder, CloudHost.Folder("dropbox") })
                foreach (string sFile in Directory.GetFiles(sFolder, sName + "*"))
                    File.Delete(sFile);
            // The refresh makes the manager's wallet list reflect the deleted files.
            Ui(() => aManager.RefreshWalletList());
        }

        static string[] ModelTitles(EntryType eType)
        {
            // Names are sorted so the assertions do not depend on the order the folder returns.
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
            // RemoteOnly is the default because the keychain is only in the cloud; the edit test
            // passes LocalOutdated after another device changed the cloud copy.
            Assert.Equal(eExpected, aInfo.SyncState);
            // Pulling only the header is enough for InSync; the entry files follow in the merge
            // below.
            Complete<CloudPullFileAsyncCompletedEventArgs>(aManager, () => aManager.SyncKeychainHeader(aInfo));
            Assert.Equal(WalletSyncState.InSync, aInfo.SyncState);
            SubFileResult eOpened = Ui(() => aInfo.StartOpen(PW, true));
            // StartOpen is expected to return UnknownError while a cloud sync is still pending and
            // Success otherwise; Merge then runs the queue in either case.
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
            WalletFolder aFolder = Main.MainState.CurrentWallet.GetFolder(KeychainWalletFolders.GetOidByEntryType(EntryType.Password));
            // Creation and Save run inside one Ui call on the UI thread, and each object's entry
            // FilePath is returned so callers can compare files.
            return Ui(() => vTitles.Select(t =>
            {
                KeychainWalletRecordObject aObject = (KeychainWalletRecordObject)aFolder.CreateObject();
                aObject.Name = t;
                aObject.Save();
                return aObject.KeychainEntry.FilePath;
            }).ToArray());
        }

        [Fact]
        public void CloudKeychainIsListedPulledAndMerged()
        {
            const string sName = "DbPull";
            string[] vGuids = PutInCloud(sName, "Mail", "Shop");
            WalletManager aManager = TestStart.Start();
            try
            {
                // Three files on two pages: the listing must continue.
                CloudStandIn.StandIn.PageSize = 2;
                Connect(aManager);
                KeychainInfo aInfo = OpenFromCloud(aManager, sName);
                foreach (string sGuid in vGuids)
                    Assert.Equal(File.ReadAllBytes(Cloud(sName + "_" + sGuid + ".spe")), File.ReadAllBytes(Local(sName + "_" + sGuid + ".spe")));

                Ui(aInfo.OpenModel);
                Assert.Equal(new[] { "Mail", "Shop" }, ModelTitles(EntryType.Password));
            }
            finally
            {
                CloudStandIn.StandIn.PageSize = 25;
                CleanUp(aManager, sName);
            }
        }

        [Fact]
        public void EntriesCreatedAndDeletedOnEitherSideAreMerged()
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
                // MergeKeychainFiles queues this keychain's sync and Merge runs it; afterwards the
                // phone's new entry file must equal its cloud copy byte for byte.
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

                // After that change the keychain is expected to be LocalOutdated, and reopening
                // must drop Shop's local entry file while keeping the phone-created one.
                aInfo = OpenFromCloud(aManager, sName, WalletSyncState.LocalOutdated);
                Assert.False(File.Exists(Local(sName + "_" + vGuids[1] + ".spe")));
                Assert.True(File.Exists(sNew));
                Ui(aInfo.OpenModel);
                Assert.Equal(new[] { "Mail", "Phone" }, ModelTitles(EntryType.Password));

                // Deleted on the phone: the entry file goes from the cloud, the header goes up.
                WalletFolder aFolder = Main.MainState.CurrentWallet.GetFolder(KeychainWalletFolders.GetOidByEntryType(EntryType.Password));
                // Mail is deleted through the model on the UI thread; after the merge its cloud
                // entry file must be gone and the cloud header must equal the local one.
                Ui(() => aFolder.DeleteObject(aFolder.GetAllObjects(true).Single(o => o.Name == "Mail").OID));
                Ui(() => aManager.MergeKeychainFiles(aInfo));
                Merge(aManager);
                Assert.False(File.Exists(Cloud(sName + "_" + vGuids[0] + ".spe")));
                Assert.Equal(File.ReadAllBytes(Local(sName + ".spm")), File.ReadAllBytes(Cloud(sName + ".spm")));
            }
            finally
            {
                CleanUp(aManager, sName);
            }
        }

        [Fact]
        public void EntryGoneFromCloudBeforeItsPullIsSkipped()
        {
            const string sName = "DbGap";
            string[] vGuids = PutInCloud(sName, "Mail", "Shop", "Bank");
            WalletManager aManager = TestStart.Start();
            try
            {
                Connect(aManager);
                KeychainInfo aInfo = (KeychainInfo)aManager.FindWallet(sName + ".spm");
                Complete<CloudPullFileAsyncCompletedEventArgs>(aManager, () => aManager.SyncKeychainHeader(aInfo));
                // Open reports UnknownError while the entries are still only in the cloud; one of
                // them is then deleted from the cloud before the merge can pull it.
                Assert.Equal(SubFileResult.UnknownError, Ui(() => aInfo.StartOpen(PW, true)));
                File.Delete(Cloud(sName + "_" + vGuids[1] + ".spe"));
                // The merge must skip the missing entry and still pull the first and third.
                Merge(aManager);
                Assert.True(File.Exists(Local(sName + "_" + vGuids[0] + ".spe")));
                Assert.False(File.Exists(Local(sName + "_" + vGuids[1] + ".spe")));
                Assert.True(File.Exists(Local(sName + "_" + vGuids[2] + ".spe")));
            }
            finally
            {
                CleanUp(aManager, sName);
            }
        }

        /// <summary>
        /// Bundles these cloud entry files into a container &lt;name&gt;_&lt;timestamp&gt;.entries as
        /// KeychainContainerFile writes one (4-byte header length, JSON header, the files) and
        /// removes the single files; returns the container's name.
        /// </summary>
        static string PutContainerInCloud(string sName, DateTime tCreated, params string[] vGuids)
        {
            string[] vFiles = vGuids.Select(g => Cloud(sName + "_" + g + ".spe")).ToArray();
            JsonValue[] vHeader = vFiles.Select(f =>
            {
                JsonValue aEntry = new JsonValue(JsonType.JSON_OBJECT);
                aEntry["filename"] = new JsonValue(JsonType.JSON_STRING, Path.GetFileName(f));
                aEntry["size"] = new JsonValue(JsonType.JSON_NUMBER, new FileInfo(f).Length);
                aEntry["modified"] = new JsonValue(File.GetLastWriteTimeUtc(f));
                return aEntry;
            }).ToArray();
            byte[] vHead = System.Text.Encoding.UTF8.GetBytes(new JsonValue(JsonType.JSON_ARRAY, vHeader).ToString());
            // The name carries tCreated as a TimeHelper timestamp string, matching the write time
            // set below.
            string sContainer = sName + "_" + TimeHelper.GetString(TimeHelper.GetTimestamp(tCreated, false), false) + ".entries";
            using (FileStream aOut = File.Create(Cloud(sContainer)))
            {
                // BitConverter writes the length in the machine's byte order, and the reading test
                // reads it back the same way with ToInt32.
                aOut.Write(BitConverter.GetBytes(vHead.Length));
                aOut.Write(vHead);
                foreach (string sFile in vFiles)
                    aOut.Write(File.ReadAllBytes(sFile));
            }
            // The write time is set after the stream is closed, so writing the content does not
            // overwrite it.
            File.SetLastWriteTimeUtc(Cloud(sContainer), tCreated);
            foreach (string sFile in vFiles)
                File.Delete(sFile);
            return sContainer;
        }

        [Fact]
        public void CloudContainerIsExtractedAndRebuiltOnceTenEntriesAreNewer()
        {
            const string sName = "DbBox";
            string[] vGuids = PutInCloud(sName, "Alpha", "Beta", "Gamma");
            // Alpha and Beta move into a container dated five minutes back, while Gamma stays a
            // single .spe file in the cloud.
            string sOld = PutContainerInCloud(sName, DateTime.UtcNow.AddMinutes(-5), vGuids[0], vGuids[1]);
            WalletManager aManager = TestStart.Start();
            try
            {
                Connect(aManager);
                KeychainInfo aInfo = OpenFromCloud(aManager, sName);
                // The pulled container stays in the documents folder after its entries are
                // extracted.
                Assert.True(File.Exists(Local(sOld)));
                Ui(aInfo.OpenModel);
                Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, ModelTitles(EntryType.Password));

                // Gamma and nine new entries are newer than the container.
                CreateOnPhone(Enumerable.Range(1, 9).Select(n => "New " + n).ToArray());
                Ui(() => aManager.MergeKeychainFiles(aInfo));
                Merge(aManager);
                string[] vCloud = Directory.GetFiles(CloudHost.Folder("dropbox"), sName + "*").Select(Path.GetFileName).ToArray();
                string sNew = vCloud.Single(f => f.EndsWith(".entries"));
                Assert.NotEqual(sOld, sNew);
                // Only the header and one new container may remain; ordering on the EndsWith test
                // puts the .spm first.
                Assert.Equal(new[] { sName + ".spm", sNew }, vCloud.OrderBy(f => f.EndsWith(".entries")).ToArray());
                byte[] vContainer = File.ReadAllBytes(Cloud(sNew));
                // The header length comes from the first 4 bytes and the JSON starts at offset 4;
                // 12 items are the 3 older entries plus the 9 new ones.
                string sHeader = System.Text.Encoding.UTF8.GetString(vContainer, 4, BitConverter.ToInt32(vContainer, 0));
                Assert.Equal(12, JsonValue.Parse(sHeader).ValueAsArray.Length);
            }
            finally
            {
                CleanUp(aManager, sName);
            }
        }

        [Fact]
        public void ContainerThatFailedToExtractIsClosedAndExtractedOnTheNextCall()
        {
            const string sName = "DbCut";
            string[] vGuids = PutInCloud(sName, "Alpha");
            DateTime tCreated = DateTime.UtcNow.AddMinutes(-5);
            string sContainer = PutContainerInCloud(sName, tCreated, vGuids[0]);
            WalletManager aManager = TestStart.Start();
            try
            {
                // The last argument is the container's timestamp, built from the same tCreated as
                // its name.
                var aFile = new KeychainContainerFile(new KeychainInfo(aManager, Local(sName + ".spm")), aManager.ModifiedTimes, null, TimeHelper.GetTimestamp(tCreated, false));
                // A download cut short: the container is not whole yet.
                File.WriteAllBytes(Local(sContainer), File.ReadAllBytes(Cloud(sContainer)).Take(3).ToArray());
                Assert.False(aFile.ExtractEntries());
                // Opening with FileShare.None succeeds only if no other handle holds the file, so
                // this checks that the failed extraction closed it.
                using (File.Open(Local(sContainer), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

                // With the whole container in place, the same object extracts it on the next call.
                File.Copy(Cloud(sContainer), Local(sContainer), true);
                Assert.True(aFile.ExtractEntries());
                Assert.True(File.Exists(Local(sName + "_" + vGuids[0] + ".spe")));
            }
            finally
            {
                CleanUp(aManager, sName);
            }
        }

        [Fact]
        public void ContainerIsNotWrittenWhileAnEntryCannotBeRead()
        {
            const string sName = "DbBusy";
            string[] vGuids = TestStart.WriteKeychain(Android.Host.DocumentsFolder, sName, PW,
                Enumerable.Range(1, 10).Select(n => ("Entry " + n, EntryType.Password, new Dictionary<string, string>())).ToArray());
            // The name is built the way PutContainerInCloud builds it, dated five minutes back.
            string sOld = sName + "_" + TimeHelper.GetString(TimeHelper.GetTimestamp(DateTime.UtcNow.AddMinutes(-5), false), false) + ".entries";
            // A minimal older container: the length 2 in 4 bytes, then the JSON "[]", an empty
            // entry list.
            File.WriteAllBytes(Local(sOld), new byte[] { 2, 0, 0, 0, (byte)'[', (byte)']' });
            WalletManager aManager = TestStart.Start();
            try
            {
                var aFile = new KeychainContainerFile(new KeychainInfo(aManager, Local(sName + ".spm")), aManager.ModifiedTimes);
                // One entry is being saved right now.
                using (File.Open(Local(sName + "_" + vGuids[4] + ".spe"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.False(aFile.CreateFile());
                // Only the old container remains, so no new or partial .entries file was written.
                Assert.Equal(new[] { sOld }, Directory.GetFiles(Android.Host.DocumentsFolder, sName + "_*.entries").Select(Path.GetFileName));
            }
            finally
            {
                CleanUp(aManager, sName);
            }
        }

        [Fact]
        public void DeletedWalletGoesFromCloud()
        {
            const string sName = "DbWlt";
            File.WriteAllText(Cloud(sName + ".wlt"), "legacy wallet");
            // The same .wlt content is placed both locally and in the cloud before the manager
            // starts.
            File.Copy(Cloud(sName + ".wlt"), Local(sName + ".wlt"));
            WalletManager aManager = TestStart.Start();
            try
            {
                Connect(aManager);
                WalletInfo aInfo = aManager.FindWallet(sName + ".wlt");
                Assert.True(aManager.CanDeleteWalletFromCloud(aInfo));
                // DeleteWallet returns nothing, so the lambda returns true for Complete, which
                // then waits for the cloud delete's completion.
                Complete<CloudDeleteFileAsyncCompletedEventArgs>(aManager, () => { aManager.DeleteWallet(aInfo, true); return true; });
                Assert.False(File.Exists(Local(sName + ".wlt")));
                Assert.False(File.Exists(Cloud(sName + ".wlt")));
            }
            finally
            {
                CleanUp(aManager, sName);
            }
        }

        [Fact]
        public void DeletedKeychainGoesFromCloudAndFromAnotherDevice()
        {
            const string sName = "DbGone";
            PutInCloud(sName, "Mail", "Shop");
            WalletManager aManager = TestStart.Start();
            string sCopy = Path.Combine(Path.GetTempPath(), "dropbox-device2-" + Guid.NewGuid().ToString("N"));
            try
            {
                Connect(aManager);
                KeychainInfo aInfo = OpenFromCloud(aManager, sName);
                Ui(() => aInfo.Close(false));
                // sCopy keeps the keychain's files as they were before deletion, to be put back
                // later as the other device's copy.
                Directory.CreateDirectory(sCopy);
                foreach (string sFile in Directory.GetFiles(Android.Host.DocumentsFolder, sName + "*"))
                    File.Copy(sFile, Path.Combine(sCopy, Path.GetFileName(sFile)));

                // Deleting with true leaves only a .deleted marker in both folders; Merge waits
                // until that sync has finished.
                Merge(aManager, () => { aManager.DeleteWallet(aInfo, true); return true; });
                Assert.Equal(new[] { sName + ".deleted" }, Directory.GetFiles(Android.Host.DocumentsFolder, sName + "*").Select(Path.GetFileName));
                Assert.Equal(new[] { sName + ".deleted" }, Directory.GetFiles(CloudHost.Folder("dropbox"), sName + "*").Select(Path.GetFileName));

                // Another device still holds the keychain (and no marker): the app starts there
                // with the cloud service from its settings and lists the cloud by itself.
                File.Delete(Local(sName + ".deleted"));
                foreach (string sFile in Directory.GetFiles(sCopy))
                    File.Copy(sFile, Local(Path.GetFileName(sFile)));
                aManager = TestStart.Start();
                Assert.True(aManager.CloudAuthorized);
                // Once the listing is in, the cloud's .deleted marker must make the manager drop
                // the restored keychain and its files, leaving only the marker locally.
                WaitFor(() => aManager.CloudHaveFileInfos, "the listing at start");
                Android.Host.WaitUntilIdle();
                Assert.Null(aManager.FindWallet(sName + ".spm"));
                Assert.Equal(new[] { sName + ".deleted" }, Directory.GetFiles(Android.Host.DocumentsFolder, sName + "*").Select(Path.GetFileName));
            }
            finally
            {
                // If the test got that far, aManager is the second manager here, and CleanUp
                // disconnects that one.
                CleanUp(aManager, sName);
                if (Directory.Exists(sCopy))
                    Directory.Delete(sCopy, true);
            }
        }
    }
}
