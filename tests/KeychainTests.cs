/*
 * Tests write a keychain into a fresh temp folder and then reopen it through Keychain to check
 * what survives on disk. The cases cover entry data under the right password, nothing under a
 * wrong one, an entry file with one flipped byte, a deletion carried to another copy by the
 * header, and the rewrite of entry rounds. Write saves the header, with a key derived from PW and
 * the header's own salt and rounds, before it sets the keychain password and saves the entries.
 * Open and InfoCache each build a new Keychain on the same kc.spm path, so every check reads back
 * from the files. xUnit creates a new instance for each test, so each test gets its own m_dir,
 * which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Quatetec.Encryption;
using Xunit;
using EntryType = Quatetec.Encryption.Keychain.GenericEntry.EntryType;

namespace Security.Tests
{
    public class KeychainTests : IDisposable
    {
        private const string PW = "correct horse";
        /// <summary>
        /// The "N" format gives the Guid as 32 hex digits without hyphens, so each instance gets a
        /// folder name of its own.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "kc-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit runs the constructor once per test method, so each test starts with an empty
        /// folder.
        /// </summary>
        public KeychainTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            // The delete is recursive so that it also removes the "copy" subfolder made by the
            // deletion test.
            Directory.Delete(m_dir, true);
        }

        // Writes the header with a HeaderEntry, then the entries through a Keychain; returns their guids.
        private string[] Write(string dir, int nEntryRounds, params (string title, EntryType type, string user)[] entries)
        {
            Keychain kc = NewKeychain(dir);
            var header = new Keychain.HeaderEntry();
            header.SetKeychain(kc);
            // The header always takes EncryptionLayer.ROUNDS, while entries take nEntryRounds;
            // this lets the last test write entries with header rounds.
            header.Rounds = EncryptionLayer.ROUNDS;
            // The key is derived from the UTF-8 bytes of PW with the header's salt and rounds, the
            // same derivation InfoCache repeats later.
            header.SetPassword(header._DerivePassword(Encoding.UTF8.GetBytes(PW), header.Salt, header.Rounds));
            // The deleted list starts empty; the deletion test later expects it to hold exactly
            // one guid.
            header.SetData("deleted_entries", "");
            Assert.True(header.Save());

            kc.SetPassword(PW);
            // ToArray runs the Select at once, so the entries are saved in argument order and
            // guids[i] belongs to entries[i].
            return entries.Select(e =>
            {
                var entry = new Keychain.GenericEntry(e.type);
                entry.Title = e.title;
                entry.SetData("user", e.user);
                entry.Rounds = nEntryRounds;
                kc.AttachEntry(entry);
                Assert.True(entry.Save());
                return entry.GetGuid();
            }).ToArray();
        }

        private static Keychain NewKeychain(string dir)
        {
            var kc = new Keychain();
            kc.Create();
            // The tests expect entry files beside this path, named "kc_" + guid + ".spe".
            kc.FullPath = Path.Combine(dir, "kc.spm");
            return kc;
        }

        /// <summary>
        /// The helper asserts both the password check and a zero result from Open, so a failing
        /// open stops the test here; bMetaOnly is passed straight to Open.
        /// </summary>
        private static Keychain Open(string dir, bool bMetaOnly = false)
        {
            Keychain kc = NewKeychain(dir);
            kc.SetPassword(PW);
            Assert.True(kc.CheckPassword());
            Assert.Equal(0, kc.Open(bMetaOnly));
            return kc;
        }

        // The info cache of the keychain in dir, keyed like Keychain.SetPassword keys it.
        private static Keychain.InfoCacheEntry InfoCache(string dir)
        {
            // Prefetch reads the header from disk to get its salt and rounds; the returned cache
            // is neither opened nor saved, which is left to the caller.
            Keychain kc = NewKeychain(dir);
            var header = new Keychain.HeaderEntry();
            header.SetKeychain(kc);
            header.Prefetch();
            var cache = new Keychain.InfoCacheEntry();
            cache.SetKeychain(kc);
            cache.SetPassword(header._DerivePassword(Encoding.UTF8.GetBytes(PW), header.Salt, header.Rounds));
            return cache;
        }

        [Fact]
        public void WrittenKeychainOpensWithItsPasswordOnly()
        {
            string[] guids = Write(m_dir, EncryptionLayer.ROUNDS_ENTRY,
                ("Mail", EntryType.Password, "alice"), ("Bank", EntryType.BankAccount, "bob"));

            Keychain kc = Open(m_dir);
            Assert.Equal(2, kc.Entries.Count);
            Assert.Equal("Mail", kc.Entries[guids[0]].Title);
            Assert.Equal(EntryType.Password, kc.Entries[guids[0]].Type);
            Assert.Equal("alice", kc.Entries[guids[0]].GetData("user"));
            Assert.Equal("Bank", kc.Entries[guids[1]].Title);
            Assert.Equal(EntryType.BankAccount, kc.Entries[guids[1]].Type);
            Assert.Equal("bob", kc.Entries[guids[1]].GetData("user"));

            // A new Keychain with the wrong password must fail CheckPassword, return nonzero from
            // Open and list no entries at all.
            Keychain wrong = NewKeychain(m_dir);
            wrong.SetPassword("wrong horse");
            Assert.False(wrong.CheckPassword());
            Assert.NotEqual(0, wrong.Open());
            Assert.Empty(wrong.Entries);
        }

        [Fact]
        public void DamagedEntryFileLoadsNoData()
        {
            string guid = Write(m_dir, EncryptionLayer.ROUNDS_ENTRY, ("Mail", EntryType.Password, "alice"))[0];
            string file = Path.Combine(m_dir, "kc_" + guid + ".spe");
            byte[] bytes = File.ReadAllBytes(file);
            // IV byte 10 (header: magic 4, four Int32, salt 32, then IV): would turn {"Title":"Mail" into "Lail"
            bytes[4 + 16 + 32 + 10] ^= 1;
            File.WriteAllBytes(file, bytes);

            // Open still returns 0 and still lists the entry, so one damaged file does not fail
            // the keychain; only that entry comes back with a null Title and empty data.
            Keychain kc = Open(m_dir);
            Assert.Null(kc.Entries[guid].Title);
            Assert.Equal("", kc.Entries[guid].GetData("user"));
        }

        [Fact]
        public void DeletedEntryIsRecordedAndRemovedFromAnotherCopyOnOpen()
        {
            string[] guids = Write(m_dir, EncryptionLayer.ROUNDS_ENTRY,
                ("Mail", EntryType.Password, "alice"), ("Bank", EntryType.BankAccount, "bob"));
            // The copy is made before the deletion, so it holds both entry files and the old
            // header; Directory.GetFiles returns only files, so the copy folder itself is not
            // copied into itself.
            string copy = Path.Combine(m_dir, "copy");
            Directory.CreateDirectory(copy);
            foreach (string f in Directory.GetFiles(m_dir))
                File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));

            Keychain kc = Open(m_dir);
            // Deleting through the keychain removes the entry file from m_dir at once and records
            // the guid in the header.
            kc.DeleteEntry(kc.Entries[guids[0]]);
            Assert.False(File.Exists(Path.Combine(m_dir, "kc_" + guids[0] + ".spe")));

            // the copy gets the new header but still holds the deleted entry's file
            File.Copy(Path.Combine(m_dir, "kc.spm"), Path.Combine(copy, "kc.spm"), true);
            // Opening the copy with the new header lists the guid as deleted, removes its leftover
            // file and keeps only the second entry.
            Keychain kc2 = Open(copy);
            Assert.Equal(new[] { guids[0] }, kc2.DeletedEntries);
            Assert.False(File.Exists(Path.Combine(copy, "kc_" + guids[0] + ".spe")));
            Assert.Equal(new[] { guids[1] }, kc2.Entries.Keys);
        }

        [Fact]
        public void EntryAndInfoCacheWithHeaderRoundsAreResavedWithEntryRoundsOnFullOpenOnly()
        {
            // The entry is written with header rounds instead of ROUNDS_ENTRY, and the info cache
            // is then given header rounds as well.
            string guid = Write(m_dir, EncryptionLayer.ROUNDS, ("Mail", EntryType.Password, "alice"))[0];
            Keychain.InfoCacheEntry cache = InfoCache(m_dir);
            cache.Rounds = EncryptionLayer.ROUNDS;
            cache.SetData("count", "1");
            Assert.True(cache.Save());

            Open(m_dir, bMetaOnly: true);
            // Two meta-only opens in a row leave the entry at ROUNDS, so a meta-only open does not
            // resave.
            Assert.Equal(EncryptionLayer.ROUNDS, Open(m_dir, bMetaOnly: true).Entries[guid].Rounds);

            // The first full open resaves. The second reads the entry back with ROUNDS_ENTRY and
            // its data intact.
            Open(m_dir);
            Keychain kc = Open(m_dir);
            Assert.Equal(EncryptionLayer.ROUNDS_ENTRY, kc.Entries[guid].Rounds);
            Assert.Equal("alice", kc.Entries[guid].GetData("user"));
            cache = InfoCache(m_dir);
            // The cache reread from disk shows it was also resaved with ROUNDS_ENTRY and kept its
            // "count" value.
            Assert.Equal(0, cache.Open());
            Assert.Equal(EncryptionLayer.ROUNDS_ENTRY, cache.Rounds);
            Assert.Equal("1", cache.GetData("count"));
        }
    }
}
