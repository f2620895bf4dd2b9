/*
 * Drives keychain work end to end. Each test writes a password-protected keychain into the app's
 * documents folder through TestStart, starts the app, opens the keychain with StartOpen and
 * OpenModel, then browses or changes it through Main.MainState, the wallet folders and KeychainEx.
 * It then checks the files on disk and what a restart reads back. The tests share the app through
 * the "App" collection, and each uses a fresh random keychain name. Dispose fails a test if text
 * appended to the app's error log since the constructor contains "Exception". A second class
 * changes the TZ variable and runs in its own non-parallel collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Quatetec;
using Quatetec.BotWallet;
using Quatetec.SubFileSystem;
using Quatetec.SubWallet.Model;
using Quatetec.Util;
using Xunit;
using EntryType = Quatetec.Encryption.Keychain.GenericEntry.EntryType;
using GenericEntry = Quatetec.Encryption.Keychain.GenericEntry;

namespace Security.Tests
{
    /// <summary>
    /// The keychain jobs as a UI runs them: the app starts on the documents folder holding a
    /// keychain another device wrote, the keychain is opened with its password and then browsed
    /// and changed through the model, MainState and KeychainEx.
    /// </summary>
    [Collection("App")]
    public class KeychainJobsTests : IDisposable
    {
        /// <summary>
        /// The one password every keychain in these tests is written and opened with.
        /// </summary>
        internal const string PW = "open sesame";

        /// <summary>
        /// Length of the error log when the test began, so Dispose reads only what this test
        /// appended.
        /// </summary>
        private readonly long m_nLogStart;

        public KeychainJobsTests()
        {
            // A log that does not exist yet counts as length 0, so the whole file is read later.
            m_nLogStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        // No job may leave a swallowed exception in the app's log.
        public void Dispose()
        {
            string sLog = "";
            if (File.Exists(LogFile))
            {
                // FileShare.ReadWrite lets this read open the log even while another handle holds
                // it open for writing.
                using (var aStream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    aStream.Seek(m_nLogStart, SeekOrigin.Begin);
                    sLog = new StreamReader(aStream).ReadToEnd();
                }
            }
            Assert.DoesNotContain("Exception", sLog);
        }

        private static string LogFile { get { return Path.Combine(TestHost.App.AppDataPath, "SecurityError.txt"); } }

        internal static string Docs { get { return TestHost.App.MyDocumentsPath; } }

        // Keychain names hold no '_' (entry files are <name>_<guid>.spe).
        internal static string NewName()
        {
            // Twelve hex digits from an "N"-format GUID, which has no hyphens, so names are unique
            // across tests and never contain the '_' separator.
            return "kc" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Builds one entry spec from a title, a type and alternating key/value strings; for
        /// example "username","alice" gives {username: alice}. A repeated key keeps its last value,
        /// and an odd number of strings throws on the missing value.
        /// </summary>
        internal static (string, EntryType, Dictionary<string, string>) E(string sTitle, EntryType eType, params string[] vKeyValues)
        {
            var vData = new Dictionary<string, string>();
            for (int i = 0; i < vKeyValues.Length; i += 2)
                vData[vKeyValues[i]] = vKeyValues[i + 1];
            return (sTitle, eType, vData);
        }

        /// <summary>Writes the keychain, starts the app and opens it as the UI does.</summary>
        internal static KeychainInfo Open(string sName, params (string, EntryType, Dictionary<string, string>)[] vEntries)
        {
            // The entry data goes to disk first, and only then is the app started, so the app
            // finds the keychain as a file written elsewhere.
            TestStart.WriteKeychain(Docs, sName, PW, vEntries);
            return OpenExisting(sName);
        }

        internal static KeychainInfo OpenExisting(string sName)
        {
            // Each call starts the app afresh through TestStart.Start, so state left by an earlier
            // open is not reused.
            KeychainInfo aInfo = (KeychainInfo)TestStart.Start().FindWalletByName(sName, true);
            Assert.Equal(SubFileResult.Success, aInfo.StartOpen(PW, false));
            aInfo.OpenModel();
            return aInfo;
        }

        /// <summary>Closes the keychain, restarts the app and opens the keychain again.</summary>
        private static void Reopen(KeychainInfo aInfo)
        {
            // Close(false) comes first so the restart reads only what was saved to disk. The
            // returned info is dropped, and callers read the reopened keychain through
            // Main.MainState.
            aInfo.Close(false);
            OpenExisting(aInfo.WalletName);
        }

        internal static WalletFolder Folder(string sName)
        {
            // Single fails the test if no subfolder, or more than one, has the name.
            return Main.MainState.CurrentWallet.RootFolder.GetAllSubFolders(false).Single(f => f.Name == sName);
        }

        private static string[] Names(IEnumerable<IWalletObject> vObjects)
        {
            return vObjects.Select(o => o.Name).ToArray();
        }

        private static WalletObject Find(WalletFolder aFolder, string sName)
        {
            return aFolder.GetAllObjects(true).Single(o => o.Name == sName);
        }

        private static string[] History()
        {
            // Sorted by name so comparisons ignore visit order.
            return Names(Main.MainState.CurrentWallet.HistoryFolder.GetAllObjects(true)).OrderBy(s => s).ToArray();
        }

        private static string[] Titles(List<GenericEntry> vEntries)
        {
            return vEntries.Select(e => e.Title).ToArray();
        }

        [Fact]
        public void OpenRefusesWrongPasswordThenShowsOneFolderPerEntryType()
        {
            string sName = NewName();
            TestStart.WriteKeychain(Docs, sName, PW, E("Mail", EntryType.Password, "username", "alice"));
            KeychainInfo aInfo = (KeychainInfo)TestStart.Start().FindWalletByName(sName, true);

            // A wrong password is refused with NoAccess_WrongKey and loads no entries, and the
            // same KeychainInfo can still be opened with the right password afterwards.
            Assert.Equal(SubFileResult.NoAccess_WrongKey, aInfo.StartOpen("wrong", false));
            Assert.Empty(aInfo.Keychain.Entries);
            Assert.Equal(SubFileResult.Success, aInfo.StartOpen(PW, false));
            aInfo.OpenModel();

            MainState aState = Main.MainState;
            // After opening, the current folder is the root. The root is named after the keychain
            // and holds one folder per entry type in this fixed order.
            Assert.Same(aState.CurrentWallet.RootFolder, aState.CurrentFolder);
            Assert.Equal(sName, aState.CurrentFolder.Name);
            Assert.Equal(new[] { "Passwords", "Bank accounts", "Credit cards", "Personal IDs", "Private favorites" },
                Names(aState.CurrentFolder.GetAllSubFolders(false)));
            Assert.Equal(new[] { "Mail" }, Names(Folder("Passwords").GetAllObjects(true)));
        }

        [Fact]
        public void BrowseListsEntriesWithPreviewsAndWalksSiblings()
        {
            Open(NewName(),
                E("Mail", EntryType.Password, "username", "alice", "url", "mail.example"),
                E("Bank", EntryType.Password, "username", "bob"),
                E("Shop", EntryType.Password, "username", "carol"),
                E("Visa", EntryType.CreditCard, "expirydate", "2030-04-05T00:00:00"));
            MainState aState = Main.MainState;
            WalletFolder aRoot = aState.CurrentFolder;
            // The root lists the Search, History and Categories folders before the type folders.
            Assert.Equal(new[] { "Search", "History", "Categories", "Passwords" }, Names(aRoot.GetAllContent(true)).Take(4));

            WalletFolder aPasswords = Folder("Passwords");
            Assert.True(aState.Navigate(aPasswords));
            // Entries are listed sorted by title, so vObjects is Bank, Mail, Shop and vObjects[1]
            // is Mail.
            Assert.Equal(new[] { "Bank", "Mail", "Shop" }, Names(aPasswords.GetAllContent(false)));
            WalletObject[] vObjects = aPasswords.GetAllObjects(true);
            WalletPreviewItem[] vPreview = vObjects[1].GetPreviewItems();
            Assert.Equal(new[] { "User name", "Password", "Web address", "Note", "Category" }, vPreview.Select(p => p.Label));
            // Fields an entry lacks still get a preview row, shown as an empty string.
            Assert.Equal(new[] { "alice", "", "mail.example", "", "" }, vPreview.Select(p => p.Value));
            WalletPreviewItem aExpiry = Folder("Credit cards").GetAllObjects(true)[0].GetPreviewItems().Single(p => p.Label == "Expiry date");
            // The stored midnight expiry date is shown as a local short date with no time part.
            Assert.Equal(new DateTime(2030, 4, 5).ToShortDateString(), aExpiry.Value);

            // Starting at Bank, the first entry, two steps forward reach Shop, the last, and one
            // step back returns to Mail, which has neighbours on both sides.
            aState.SelectObject(vObjects[0]);
            Assert.False(aState.HasPrevObject);
            aState.SelectNextObject();
            aState.SelectNextObject();
            Assert.Equal("Shop", aState.CurrentObject.Name);
            Assert.False(aState.HasNextObject);
            aState.SelectPrevObject();
            Assert.Equal("Mail", aState.CurrentObject.Name);
            Assert.True(aState.HasPrevObject && aState.HasNextObject);

            Assert.True(aState.NavigateUp());
            Assert.Same(aRoot, aState.CurrentFolder);
            // NavigateUp from the root reports false.
            Assert.False(aState.NavigateUp());
        }

        [Fact]
        public void HistoryKeepsTheTwentyMostRecentlyVisitedAcrossReopen()
        {
            KeychainInfo aInfo = Open(NewName(),
                Enumerable.Range(0, 21).Select(i => E("Entry " + i.ToString("00"), EntryType.Password)).ToArray());
            MainState aState = Main.MainState;
            aState.Navigate(Folder("Passwords"));
            WalletObject[] vObjects = aState.CurrentFolder.GetAllObjects(true);

            aState.SelectObject(vObjects[1]);
            // Entry 01 and Entry 00 are visited a second before the rest, so Entry 01 becomes the
            // oldest visit once Entry 00 is visited again.
            aState.SelectObject(vObjects[0]);
            Thread.Sleep(1100); // visit stamps count seconds
            for (int i = 2; i < 20; i++)
                aState.SelectObject(vObjects[i]);
            // After this visit the history holds Entry 00 and Entry 01 to Entry 19, which is 20
            // distinct entries.
            aState.SelectObject(vObjects[0]); // visited again: still one entry, now a recent one
            Assert.Equal(20, History().Length);
            // The 21st distinct entry pushes out the oldest visit, which is Entry 01, leaving
            // every title except it.
            aState.SelectObject(vObjects[20]);

            string[] vExpected = Names(vObjects).Where(s => s != "Entry 01").ToArray();
            Assert.Equal(vExpected, History());
            Reopen(aInfo);
            // The same history comes back after a restart, so it is stored outside the keychain
            // file.
            Assert.Equal(vExpected, History());
        }

        [Fact]
        public void HistoryReadInAgainGetsNewOidsBesideTheLoadedOnes()
        {
            KeychainInfo aInfo = Open(NewName(), E("Mail", EntryType.Password), E("Bank", EntryType.Password));
            MainState aState = Main.MainState;
            aState.Navigate(Folder("Passwords"));
            foreach (WalletObject aObject in aState.CurrentFolder.GetAllObjects(true))
                aState.SelectObject(aObject);
            Reopen(aInfo);

            WalletLinkFolder aHistory = Main.MainState.CurrentWallet.HistoryFolder;
            // The history is saved beside the app data as <keychain name>.history.
            using (Stream aStream = File.OpenRead(Path.Combine(TestHost.App.AppDataPath, aInfo.WalletName + ".history")))
                aHistory.LoadTable(aStream, true);
            // Two loaded objects plus the same two read in again give 4 distinct OIDs, so rows
            // read in again do not reuse the OIDs already in the folder.
            Assert.Equal(4, aHistory.GetAllObjects(false).Select(o => o.OID).Distinct().Count());
        }

        [Fact]
        public void CategoriesFolderHoldsOneFolderPerCategoryWithItsEntries()
        {
            Open(NewName(),
                E("Mail", EntryType.Password, "category", "Work"),
                E("Bank", EntryType.Password, "category", "Home"),
                E("Visa", EntryType.CreditCard, "category", "Home"),
                E("Misc", EntryType.Password));
            MainState aState = Main.MainState;
            aState.Navigate((WalletFolder)aState.CurrentFolder.GetAllContent(true).Single(o => o.Name == "Categories"));

            // Category folders come sorted by name, and Misc, which has no category, is in none of
            // them.
            WalletFolder[] vCategories = aState.CurrentFolder.GetAllContent(false).Cast<WalletFolder>().ToArray();
            Assert.Equal(new[] { "Home", "Work" }, Names(vCategories));
            Assert.Equal(new[] { "Bank", "Visa" }, Names(vCategories[0].GetAllObjects(true)));
            Assert.Equal(new[] { "Mail" }, Names(vCategories[1].GetAllObjects(true)));
        }

        [Fact]
        public void SearchFindsEntriesByTitleAndFieldValue()
        {
            Open(NewName(),
                E("Mail", EntryType.Password, "username", "alice"),
                E("Bank", EntryType.BankAccount, "iban", "DE89 3704"),
                E("Shop", EntryType.Password, "note", "Alice's shop"));
            Wallet aWallet = Main.MainState.CurrentWallet;

            // Search ignores case and matches both titles ("bank" finds Bank) and field values
            // ("3704" is part of the IBAN).
            Assert.Equal(new[] { "Bank" }, Names(aWallet.Search("bank").GetAllObjects(true)));
            Assert.Equal(new[] { "Bank" }, Names(aWallet.Search("3704").GetAllObjects(true)));
            // "ALICE" finds Mail through its username and Shop through its note.
            Assert.Equal(new[] { "Mail", "Shop" }, Names(aWallet.Search("ALICE").GetAllObjects(true)));
            // An empty query returns the SearchFolder itself, and that folder holds no results.
            Assert.Same(aWallet.SearchFolder, aWallet.Search(""));
            Assert.Empty(aWallet.SearchFolder.GetAllObjects(true));
        }

        [Fact]
        public void CreateWritesANewEntryFileThatIsThereAfterReopen()
        {
            KeychainInfo aInfo = Open(NewName(), E("Mail", EntryType.Password, "username", "alice"));
            MainState aState = Main.MainState;
            aState.Navigate(Folder("Passwords"));
            aState.CurrentFolder.GetAllContent(false); // the UI lists the folder it shows

            // NewObject gives an entry for the current folder, here Passwords. It is saved to its
            // own file only when AddObject is called.
            WalletObject aNew = aState.NewObject();
            aNew.Name = "Shop";
            aNew["username"] = "carol";
            aState.AddObject(aNew);

            string sFile = ((KeychainWalletRecordObject)aNew).KeychainEntry.FilePath;
            Assert.True(File.Exists(sFile));
            // The file's modified time is recorded both in the running WalletManager and in a
            // freshly created FileModifiedTimes.
            Assert.NotEqual(DateTime.MinValue, Main.WalletManager.ModifiedTimes[sFile]);
            Assert.NotEqual(DateTime.MinValue, new FileModifiedTimes()[sFile]);
            Reopen(aInfo);
            Assert.Equal(new[] { "Mail", "Shop" }, Names(Folder("Passwords").GetAllObjects(true)));
            Assert.Equal("carol", Find(Folder("Passwords"), "Shop")["username"]);

            // a folder not listed before: the new entry is in it once
            Main.MainState.Navigate(Folder("Bank accounts"));
            aNew = Main.MainState.NewObject();
            aNew.Name = "Savings";
            Main.MainState.AddObject(aNew);
            // Adding to a folder whose content was never listed before shows the new entry exactly
            // once.
            Assert.Equal(new[] { "Savings" }, Names(Folder("Bank accounts").GetAllObjects(true)));
        }

        [Fact]
        public void EditSavesTheChangedEntryOnly()
        {
            string sName = NewName();
            // WriteKeychain returns the entry GUIDs in the order given, and each entry file is
            // named <keychain>_<guid>.spe.
            string[] vGuids = TestStart.WriteKeychain(Docs, sName, PW,
                E("Mail", EntryType.Password, "username", "alice"), E("Bank", EntryType.Password, "username", "bob"));
            KeychainInfo aInfo = OpenExisting(sName);
            string sMailFile = Path.Combine(Docs, sName + "_" + vGuids[0] + ".spe");
            byte[] vMail = File.ReadAllBytes(sMailFile);

            WalletFolder aPasswords = Folder("Passwords");
            Find(aPasswords, "Bank")["username"] = "bobby";
            // Saving the folder writes only changed entries, so the untouched Mail file keeps its
            // exact bytes.
            aPasswords.SaveTable();

            Assert.Equal(vMail, File.ReadAllBytes(sMailFile)); // every save writes a new IV
            Reopen(aInfo);
            Assert.Equal("bobby", Find(Folder("Passwords"), "Bank")["username"]);
            Assert.Equal("alice", Find(Folder("Passwords"), "Mail")["username"]);
        }

        [Fact]
        public void DeleteRemovesTheEntryFileAndRecordsItInTheHeader()
        {
            string sName = NewName();
            string[] vGuids = TestStart.WriteKeychain(Docs, sName, PW,
                E("Mail", EntryType.Password), E("Bank", EntryType.Password));
            KeychainInfo aInfo = OpenExisting(sName);
            WalletFolder aPasswords = Folder("Passwords");

            // An OID that matches no entry deletes nothing and records nothing in DeletedEntries.
            aPasswords.DeleteObject(12345); // no such entry: nothing goes
            Assert.Empty(aInfo.Keychain.DeletedEntries);
            aPasswords.DeleteObject(Find(aPasswords, "Mail").OID);

            Assert.False(File.Exists(Path.Combine(Docs, sName + "_" + vGuids[0] + ".spe")));
            Assert.Equal(new[] { "Bank" }, Names(aPasswords.GetAllObjects(true)));
            Reopen(aInfo);
            // After a restart the header lists the deleted entry's GUID, and the entry stays gone.
            Assert.Equal(new[] { vGuids[0] }, Main.KeychainInfo.Keychain.DeletedEntries);
            Assert.Equal(new[] { "Bank" }, Names(Folder("Passwords").GetAllObjects(true)));
        }

        [Fact]
        public void FilterSelectsByTypeCategoryAndPatternSortedByTitle()
        {
            KeychainEx aKeychain = Open(NewName(),
                E("Mailbox", EntryType.Password, "url", "post.example", "category", "Home"),
                E("Mail", EntryType.Password, "username", "alice", "category", "Work"),
                E("Bank", EntryType.BankAccount, "note", "Main account", "category", "Work"),
                E("Visa", EntryType.CreditCard, "category", "Home")).Keychain;

            // Filtering by type drops Bank and Visa, and fSort orders the rest by title.
            Assert.Equal(new[] { "Mail", "Mailbox" }, Titles(aKeychain.GetEntriesFiltered(EntryType.Password, fSort: true)));
            Assert.Equal(new[] { "Bank", "Mail" }, Titles(aKeychain.GetEntriesFiltered(sCategory: "Work", fSort: true)));
            // up to three characters: the start of a title only
            Assert.Equal(new[] { "Mail", "Mailbox" }, Titles(aKeychain.GetEntriesFiltered(sFilter: "mai", fSort: true)));
            // "box" is only three characters and does not begin any title, so nothing matches even
            // though it is inside "Mailbox".
            Assert.Empty(aKeychain.GetEntriesFiltered(sFilter: "box"));
            // longer: inside title, category, username, url or note, ignoring case
            Assert.Equal(new[] { "Bank" }, Titles(aKeychain.GetEntriesFiltered(sFilter: "MAIN", fSort: true)));
            Assert.Equal(new[] { "Mailbox" }, Titles(aKeychain.GetEntriesFiltered(sFilter: "post.", fSort: true)));
            // Type, category and pattern narrow the result together. "alic" has four characters,
            // so it is searched inside fields and matches Mail's username.
            Assert.Equal(new[] { "Mail" }, Titles(aKeychain.GetEntriesFiltered(EntryType.Password, "Work", "alic", true)));
            // GetCategories is sorted here, so this check does not depend on the order in which
            // categories are returned.
            Assert.Equal(new[] { "Home", "Work" }, aKeychain.GetCategories().OrderBy(s => s));
        }

        [Fact]
        public void GetCategoriesListsEachCategoryOnceInFirstSeenOrder()
        {
            // The keychain is built in memory only: Create, a path ending in .spm, then attached
            // entries, with nothing opened through the app.
            var aKeychain = new KeychainEx();
            aKeychain.Create();
            aKeychain.FullPath = Path.Combine(Docs, NewName() + ".spm");
            foreach (string sCategory in new[] { "Work", "", "Home", "Work", "Bank" })
            {
                var aEntry = new GenericEntry(EntryType.Password);
                aEntry.SetData("category", sCategory);
                aKeychain.AttachEntry(aEntry);
            }

            // An empty category is left out and a repeated one appears once, at its first
            // position.
            Assert.Equal(new[] { "Work", "Home", "Bank" }, aKeychain.GetCategories());
        }

        [Fact]
        public void DefaultKeychainNameIsEmptyUntilSet()
        {
            // The config file is deleted before and after, so the test starts with no default name
            // and leaves none behind.
            string sConfig = Path.Combine(Docs, "LocalConfig.cfg");
            File.Delete(sConfig);
            try
            {
                // Each call uses a new KeychainHelper, so the name set through one instance is
                // read back by another through the config file.
                Assert.Equal("", new KeychainHelper().GetDefaultKeychainName());
                new KeychainHelper().SetDefaultKeychainName("Home");
                Assert.Equal("Home", new KeychainHelper().GetDefaultKeychainName());
            }
            finally
            {
                File.Delete(sConfig);
            }
        }

        [Fact]
        public void CloseDropsTheKeychainAndASecondOpenWorks()
        {
            KeychainInfo aInfo = Open(NewName(), E("Mail", EntryType.Password));
            Assert.True(Main.IsKeychainOpen());

            aInfo.Close(false);
            Assert.False(Main.IsKeychainOpen());
            // Closing empties the entry list of the same KeychainInfo, which can then be opened
            // again without restarting the app.
            Assert.Empty(aInfo.Keychain.Entries);

            Assert.Equal(SubFileResult.Success, aInfo.StartOpen(PW, false));
            aInfo.OpenModel();
            Assert.True(Main.IsKeychainOpen());
            Assert.Equal(new[] { "Mail" }, Names(Folder("Passwords").GetAllObjects(true)));
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running alongside the others while the
    /// process time zone is changed.
    /// </summary>
    [CollectionDefinition("Time zone", DisableParallelization = true)]
    public class TimeZoneCollection
    {
    }

    /// <summary>
    /// Switches the process's time zone, so it runs alone, after the parallel collections.
    /// </summary>
    [Collection("Time zone")]
    public class KeychainPreviewTimeZoneTests
    {
        [Fact]
        public void DateFieldPreviewKeepsItsCalendarDateWestOfUtc()
        {
            string sTZ = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            // ClearCachedData makes the local time zone be looked up again after TZ changes, here
            // and when it is restored.
            TimeZoneInfo.ClearCachedData();
            try
            {
                KeychainJobsTests.Open(KeychainJobsTests.NewName(),
                    KeychainJobsTests.E("Visa", EntryType.CreditCard, "expirydate", "2030-04-05T00:00:00"));
                WalletPreviewItem aExpiry = KeychainJobsTests.Folder("Credit cards").GetAllObjects(true)[0]
                    .GetPreviewItems().Single(p => p.Label == "Expiry date");

                // The stored midnight date 2030-04-05 must still show as 5 April in a zone behind
                // UTC, not shift to the day before.
                Assert.Equal(new DateTime(2030, 4, 5).ToShortDateString(), aExpiry.Value);
            }
            finally
            {
                // The earlier TZ value is put back even when the test fails. If TZ was unset
                // before, setting null removes the variable again.
                Environment.SetEnvironmentVariable("TZ", sTZ);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
