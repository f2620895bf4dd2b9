/*
 * Starts the app through TestStart and checks what the wallet list and model hold afterwards,
 * along with legacy wallet creation and the file name rules. The class is in the "App" collection
 * because it shares the TestHost.App singleton and the Main statics with other users, so xUnit
 * does not run it in parallel with them. The log checks read SecurityError.txt only beyond a
 * length recorded earlier, so only exceptions logged during the test count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Quatetec;
using Quatetec.Csv;
using Quatetec.SubFileSystem;
using Quatetec.SubWallet.Model;
using Quatetec.Util;
using Xunit;
using EntryType = Quatetec.Encryption.Keychain.GenericEntry.EntryType;

namespace Security.Tests
{
    [Collection("App")]
    public class StartTests
    {
        /// <summary>
        /// A fixed guid used to build entry and attachment file names.
        /// </summary>
        private const string GUID = "0f8fad5b-d9cb-469f-a165-70867728950e";

        private static string LogPath
        {
            get { return Path.Combine(TestHost.App.AppDataPath, "SecurityError.txt"); }
        }

        private static long LogLength()
        {
            // This is 0 when there is no log yet, so the later check then reads the whole file.
            return File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
        }

        private static void AssertNoExceptionLoggedSince(long nLength)
        {
            byte[] vb = File.Exists(LogPath) ? File.ReadAllBytes(LogPath) : new byte[0];
            // Only the bytes written after nLength are decoded and searched.
            Assert.DoesNotContain("Exception", Encoding.UTF8.GetString(vb, (int)nLength, vb.Length - (int)nLength));
        }

        [Fact]
        public void StartBuildsModelAndListsKeychainOfDocumentsFolder()
        {
            string sPath = Path.Combine(TestHost.App.AppDataPath, "StartHome.spm");
            // The keychain is written before Start, so the start's listing must pick it up.
            TestStart.WriteKeychain(TestHost.App.AppDataPath, "StartHome", "start pw",
                ("Mail", EntryType.Password, new Dictionary<string, string> { { "user", "alice" } }));
            // The log length is taken before Start, so exceptions during the start fail the test.
            long nLog = LogLength();

            WalletManager aManager = TestStart.Start();

            // Only keychain schemas are compared, by raw name in sorted order, and each of them
            // must have a non-null Name.
            WalletSchema[] vSchemas = Main.Model.Schemas.GetSchemas().Where(s => s.IsKeychainSchema).ToArray();
            Assert.Equal(new[] { "bankaccount", "creditcard", "password", "personal_identity", "private_favorite" },
                vSchemas.Select(s => s.RawName).OrderBy(s => s));
            Assert.DoesNotContain(null, vSchemas.Select(s => s.Name));

            // Exactly one KeychainInfo named StartHome must be listed; Single fails on zero or on
            // several.
            KeychainInfo aInfo = Assert.Single(aManager.OfType<KeychainInfo>(), k => k.WalletName == "StartHome");
            Assert.Equal(sPath, aInfo.FilePath);
            Assert.Equal(WalletSyncState.NoCloud, aInfo.SyncState);
            // The keychain's .spe entry files must not show up as wallets of their own.
            Assert.DoesNotContain(aManager, w => w.FileName.EndsWith(".spe"));
            AssertNoExceptionLoggedSince(nLog);
        }

        /// <summary>A legacy wallet container as WalletInfo.Create makes it, in a folder of its own.</summary>
        private static SubFile CreateLegacyContainer(string sName)
        {
            string sDir = Path.Combine(TestHost.App.AppDataPath, "Legacy");
            // All legacy containers go into the "Legacy" subfolder; CreateDirectory does nothing
            // if it already exists.
            Directory.CreateDirectory(sDir);
            SubFile aSubFile = new SubFile();
            Assert.Equal(SubFileResult.Success, aSubFile.Create(Path.Combine(sDir, sName + ".wlt"), 512, "pw", 0,
                MainBase.WALLETTYPEGUID, 0, SubFileCipher.AESwithHamacSHA256));
            return aSubFile;
        }

        [Fact]
        public void CreateWalletFolderTableReadsBackUnderACultureWithItsOwnMinusSign()
        {
            // Start is needed here only to set up Main.Model for CreateWallet.
            TestStart.Start();
            CultureInfo aCulture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("sv-SE"); // minus sign U+2212
            try
            {
                SubFile aSubFile = CreateLegacyContainer("Culture");
                Wallet aWallet = Wallet.CreateWallet(Main.Model, aSubFile, "Culture");
                aWallet.CreateDefaultContent();

                // _Folders is read raw as ASV CSV, one 7-field record per folder. ReadRecord
                // returns 0 at the end, and each row gets a new CsvRecord because it is handed on
                // to CreateFolder.
                CsvReader aReader = new CsvReader(new CsvFile { Asv = true },
                    new StreamReader(aSubFile.RootDir.GetEntry("_Folders").OpenRead(), Encoding.UTF8));
                var vParents = new List<int>();
                for (CsvRecord aRecord = new CsvRecord(7); aReader.ReadRecord(aRecord) != 0; aRecord = new CsvRecord(7))
                    vParents.Add(WalletFolderFactory.CreateFolder(aWallet, aRecord).ParentOID);
                // The root's parent -1 reads back as -1 even though it was written under that
                // culture, and every other default folder has parent 0.
                Assert.Equal(-1, vParents[0]);   // the root
                Assert.All(vParents.Skip(1), n => Assert.Equal(0, n));
                aSubFile.Close();
            }
            finally
            {
                CultureInfo.CurrentCulture = aCulture;
            }
        }

        [Fact]
        public void CreateWalletStoresItsSchemasWithTheirFieldLengthLimits()
        {
            // SITE is the schema's GUID and also the name under which the wallet stores the
            // schema.
            const string SITE = "6d1c2a8e-3b0f-4c55-9e1a-2f7b8c9d0e11";
            TestStart.Start();
            string sDir = Path.Combine(TestHost.App.AppDataPath, "UserSchemas");
            Directory.CreateDirectory(sDir);
            // Field limits as written: url has min 4 and max 80, pin has max 6 and no min, mail
            // has min 3 and no max.
            File.WriteAllText(Path.Combine(sDir, "Site.xml"), "<WalletSchema><GUID>" + SITE + "</GUID><Name>Site</Name><Fields>"
                + "<Field><ColName>url</ColName><Caption>Web</Caption><Type>URL</Type><MinLength>4</MinLength><MaxLength>80</MaxLength></Field>"
                + "<Field><ColName>pin</ColName><Caption>PIN</Caption><Type>Token</Type><MaxLength>6</MaxLength></Field>"
                + "<Field><ColName>mail</ColName><Caption>Mail</Caption><Type>EMail</Type><MinLength>3</MinLength></Field>"
                + "</Fields></WalletSchema>");
            // A model of its own, with sDir as the user schema folder so that Site.xml is loaded;
            // Main.Model is not used for this wallet.
            WalletModel aModel = new WalletModel(null, TestHost.App.AppDataPath, sDir, null);
            SubFile aSubFile = CreateLegacyContainer("Limits");
            Wallet aWallet = Wallet.CreateWallet(aModel, aSubFile, "Limits");

            aWallet.Folders.Create(aModel.Schemas.GetSchema(SITE).GetFolderInfo()); // stores the schema in the wallet
            WalletSchema aStored = new WalletSchema();
            aStored.ReadXml(new XmlTextReader(aSubFile.RootDir.GetEntry(SITE).OpenRead()));
            var vFields = aStored.Fields.Cast<WalletSchemaField>().ToArray();
            // As the assertions show, a missing MinLength reads back as 0 and a missing MaxLength
            // as 2048.
            Assert.Equal(new[] { 4, 0, 3 }, vFields.Select(f => f.MinLength));
            Assert.Equal(new[] { 80, 6, 2048 }, vFields.Select(f => f.MaxLength));
            aSubFile.Close();
        }

        [Fact]
        public void CreateWalletWritesEncryptedLegacyWallet()
        {
            const string PW = "legacy wallet pw";
            WalletManager aManager = TestStart.Start();
            long nLog = LogLength();

            WalletInfo aInfo = aManager.CreateWallet("Legacy.wlt", PW);

            Assert.True(aInfo.IsWallet);
            Assert.Equal("Legacy", aInfo.WalletName);
            Assert.Contains(aInfo, aManager);
            // The size right after creation is the baseline, and closing must make the file grow.
            long nEmpty = new FileInfo(aInfo.FilePath).Length;
            aInfo.Close(false);
            byte[] vbFile = File.ReadAllBytes(aInfo.FilePath);
            Assert.True(vbFile.Length > nEmpty);   // the default folders were written on close

            // The schemas' preset names, the text notes caption, the wallet name and the password
            // must each be absent from the file in both UTF-8 and UTF-16LE (Encoding.Unicode);
            // IndexOf returns -1 when not found.
            var vPlain = Main.Model.Schemas.GetSchemas().Select(s => s.PresetName).Where(s => !string.IsNullOrEmpty(s)).ToList();
            vPlain.AddRange(new[] { TxtImpl.Get("Wallet_TextNotes"), "Legacy", PW });
            foreach (string s in vPlain)
                foreach (Encoding e in new[] { Encoding.UTF8, Encoding.Unicode })
                    Assert.Equal(-1, vbFile.AsSpan().IndexOf(e.GetBytes(s)));
            AssertNoExceptionLoggedSince(nLog);
        }

        [Fact]
        public void FileNameRulesOfListAndSync()
        {
            WalletManager aManager = TestStart.Start();
            string sDir = TestHost.App.AppDataPath;
            // This KeychainInfo serves only as the owner for IsContainerFile; Home.spm does not
            // need to exist.
            KeychainInfo aHome = new KeychainInfo(aManager, Path.Combine(sDir, "Home.spm"));

            // entry files: "<keychain>_<guid>.spe"; keychain "My" does not claim "My_Home"'s files
            Assert.Equal(GUID, WalletManager.GetEntryGuidFromFilename("Home_" + GUID + ".spe", "Home"));
            Assert.Equal(GUID, WalletManager.GetEntryGuidFromFilename("My_Home_" + GUID + ".spe", "My_Home"));
            Assert.Equal("", WalletManager.GetEntryGuidFromFilename("My_Home_" + GUID + ".spe", "My"));
            Assert.Equal("", WalletManager.GetEntryGuidFromFilename("Home_" + GUID + ".bin", "Home"));
            // One extra character after the guid is enough to reject the name.
            Assert.Equal("", WalletManager.GetEntryGuidFromFilename("Home_" + GUID + "0.spe", "Home"));

            // attachments: "<keychain>_<guid>.bin"
            Assert.Equal(GUID, WalletManager.GetAttachmentGuidFromFilename("Home_" + GUID + ".bin", "Home"));
            Assert.Equal("", WalletManager.GetAttachmentGuidFromFilename("My_Home_" + GUID + ".bin", "My"));
            Assert.Equal("", WalletManager.GetAttachmentGuidFromFilename("Home_" + GUID + ".spe", "Home"));
            // "Homer" does not match "Home", because the name must be followed directly by an
            // underscore.
            Assert.Equal("", WalletManager.GetAttachmentGuidFromFilename("Homer_" + GUID + ".bin", "Home"));

            // containers: "<keychain>_<10-digit seconds>.entries"; a further '_' gives time 0
            Assert.Equal(1700000000L, KeychainContainerFile.GetTimestampFromFilename("Home_1700000000.entries", "Home"));
            Assert.Equal(0L, KeychainContainerFile.GetTimestampFromFilename("Home_x_1700000000.entries", "Home"));
            Assert.Null(KeychainContainerFile.GetTimestampFromFilename("Home_1700000000.spe", "Home"));
            Assert.Null(KeychainContainerFile.GetTimestampFromFilename("Homer_1700000000.entries", "Home"));
            // Nine digits are too few, and a non-digit gives null as well.
            Assert.Null(KeychainContainerFile.GetTimestampFromFilename("Home_170000000.entries", "Home"));
            Assert.Null(KeychainContainerFile.GetTimestampFromFilename("Home_17000000xy.entries", "Home"));
            // With a keychain given, the container's prefix must be that keychain's name; with
            // null, any name passes but the ".entries" extension is still required.
            Assert.True(KeychainContainerFile.IsContainerFile(Path.Combine(sDir, "Home_1700000000.entries"), aHome));
            Assert.False(KeychainContainerFile.IsContainerFile(Path.Combine(sDir, "Work_1700000000.entries"), aHome));
            Assert.True(KeychainContainerFile.IsContainerFile("Work_1700000000.entries", null));
            Assert.False(KeychainContainerFile.IsContainerFile("Home_1700000000.spe", null));

            // wallet names: .spm/.wlt/.esf are stripped whatever their case; only ".spm" is a keychain
            var vNames = new[] { "Home.spm", "Home.SPM", "Old.wlt", "Box.esf", "notes.txt" }
                .Select(s => new KeychainInfo(aManager, Path.Combine(sDir, s)))
                .Select(w => w.WalletName + (w.IsKeychain ? " keychain" : ""));
            Assert.Equal(new[] { "Home keychain", "Home", "Old", "Box", "notes.txt" }, vNames);

            // the list holds the documents folder's legacy wallets (.wlt) and .esf files beside the keychains
            string[] vListed = { "ListOld.wlt", "ListBox.esf" };
            // Empty files are enough to be listed. Each must come back as exactly WalletInfo, not
            // a subtype, and the files are removed and the list refreshed so later tests in the
            // collection do not see them.
            foreach (string s in vListed)
                File.WriteAllText(Path.Combine(sDir, s), "");
            aManager.RefreshWalletList();
            Assert.All(vListed, s => Assert.Equal(typeof(WalletInfo), aManager.FindWallet(s)?.GetType()));
            foreach (string s in vListed)
                File.Delete(Path.Combine(sDir, s));
            aManager.RefreshWalletList();
        }
    }
}
