/*
 * Manages a keychain kept as encrypted files in one directory: a header file "Name.spm", an info
 * cache "Name_info.cache" and one entry file "Name_<guid>.spe" per entry. Each file is an
 * EncryptedContainer holding a title, type, timestamps and two string dictionaries as UTF-8 JSON.
 * The calls must come in order: Create builds the header and info cache, Name must be set before
 * Path, and Path must be set before SetPassword, which derives the key from the header's salt and
 * rounds. Open then loads the header and the info cache, and creates one GenericEntry per matching
 * entry file, each keyed by the header's entry password. Deleted entry GUIDs are kept as a
 * comma-separated "deleted_entries" value in the header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Text;

namespace Quatetec.Encryption
{
    public class Keychain
    {
        /// <summary>
        /// Newtonsoft serializes these public fields under their own names, so renaming a field
        /// changes the JSON keys in every stored file.
        /// </summary>
        public class GenericEntryJsonData
        {
            public string Title;
            public GenericEntry.EntryType Type;
            public Int64 CreatedAt;
            public Int64 LastModified;
            public Dictionary<string, String> Data;
            public Dictionary<string, String> UserData;
        }
        public class GenericEntry
        {
            /// <summary>
            /// Newtonsoft writes enums as numbers by default, so inserting or reordering members
            /// changes how existing files are read.
            /// </summary>
            public enum EntryType
            {
                Undefined,
                Header,
                InfoCache,
                Dummy,
                Custom,
                Password,
                BankAccount,
                CreditCard,
                PersonalIdentity,
                PrivateFavorite,
                Note,
            }
            /// <summary>
            /// The key handed to the container. For entries this is the header's entry password,
            /// and for the header it is the derived password.
            /// </summary>
            protected byte[] m_password = null;
            /// <summary>
            /// Stays null until SetKeychain assigns it. After that, SetKeychain never changes it.
            /// </summary>
            private string m_guid = null;
            protected string m_sTitle = null;
            protected EntryType m_type;
            public System.Int64 CreatedAt;
            public System.Int64 LastModified;

            protected Dictionary<string, string> m_data = null;
            protected Dictionary<string, string> m_userdata = null;
            protected EncryptedContainer m_ec = null;
            protected Keychain m_keychain = null;


            /// <summary>
            /// Set by _UpdateDirty when Title or an m_data value changes, and cleared by Open, Save
            /// and Close. Changes made only to m_userdata, CreatedAt or Rounds do not set it.
            /// </summary>
            protected bool m_bDirty = false;

            /// <summary>
            /// A missing key returns sDefault instead of throwing.
            /// </summary>
            public string GetData(string sKey, string sDefault = "")
            {
                if (!m_data.ContainsKey(sKey))
                    return sDefault;
                return m_data[sKey];
            }

            public void SetData(string sKey, String sValue)
            {
                // A new key is compared against null, so adding "note" with "" marks the entry
                // dirty. Storing a value equal to the current one leaves it clean.
                _UpdateDirty((m_data.ContainsKey(sKey) ? m_data[sKey]:null), sValue);
                m_data[sKey] = sValue;
            }

            public bool DataContainsKey(string sKey)
            {
                return m_data.ContainsKey(sKey);
            }

            /// <summary>
            /// String != compares by value, so an equal but separately built string does not mark
            /// the entry dirty.
            /// </summary>
            protected void _UpdateDirty(String sOldValue, String sNewValue)
            {
                if (sOldValue != sNewValue)
                    m_bDirty = true;
            }

            /// <summary>
            /// The container is created before its Rounds is set. Both dictionaries start empty, so
            /// GetData and SetData work before any Open.
            /// </summary>
            public GenericEntry(EntryType type = EntryType.Undefined)
            {
                m_type = type;
                m_ec = new EncryptedContainer();
                m_ec.Create();
                m_ec.Rounds = EncryptionLayer.ROUNDS_ENTRY;

                m_data = new Dictionary<string, String>();
                m_userdata = new Dictionary<string, String>();

                // Seconds since the Unix epoch, with the fraction cut off by the Int32 cast. For
                // example, 120.7 seconds after the epoch gives 120.
                CreatedAt = (Int32)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                LastModified = CreatedAt;
            }

            public byte[] Salt
            {
                get { return m_ec.Salt; }
            }

            public int Rounds
            {
                get { return m_ec.Rounds; }
                set { m_ec.Rounds = value; }
            }

            public virtual string Title
            {
                get { return m_sTitle; }
                // Only a changed title marks the entry dirty.
                set { _UpdateDirty(m_sTitle, value); m_sTitle = value; }
            }

            /// <summary>
            /// Kept in m_data under "note", so it is persisted and dirty-tracked like any other
            /// data key.
            /// </summary>
            public string Note
            {
                get { return GetData("note", ""); }
                set { SetData("note", value); }
            }
            public EntryType Type
            {
                get { return m_type; }
            }

            public bool Dirty
            {
                get { return m_bDirty; }
            }

            public string FilePath
            {
                get { return m_ec.Path; }
            }

            public override string ToString()
            {
                if (m_guid != "")
                    return Title + " {" + m_guid + "}";
                else
                    return Title;
            }

            public void Prefetch()
            {
                m_ec.Prefetch();
            }

            public void SetPassword(byte[] password)
            {
                // Kept so _SetEncryptionData can apply it again before each write.
                m_password = password;
                m_ec.SetPassword(password, false);
            }
            public bool CheckPassword()
            {
                return m_ec.CheckPassword();
            }

            /// <summary>
            /// Throws if the keychain has no Name. A guid argument is used only when the entry has
            /// none yet. With Path "/data/", Name "kc" and guid "abc", the file is
            /// "/data/kc_abc.spe".
            /// </summary>
            public void SetKeychain(Keychain keychain, string guid = "")
            {
                if (keychain.Name == null)
                    throw new ArgumentException("Please set Keychain.Name first", "Name");
                m_keychain = keychain;
                if (m_guid == null)
                {
                    if (guid.Length > 0)
                        m_guid = guid;
                    else
                        m_guid = Guid.NewGuid().ToString();
                }
                m_ec.Path = keychain.Path + keychain.Name + "_" + m_guid + ".spe";
            }

            public string GetGuid()
            {
                return m_guid;
            }

            public bool Is2FA()
            {
                return m_ec.GetPasswordType() == 2;
            }

            /// <summary>
            /// A nonzero code from the container is returned unchanged, and nothing is loaded. With
            /// bMetaOnly, the title and type are still taken, but only the four listed keys are
            /// copied into the existing m_data, and m_userdata is left alone.
            /// </summary>
            public Int32 Open(bool bMetaOnly = false)
            {
                Int32 nRet = m_ec.Open();
                if (nRet != 0)
                    return nRet;

                byte[] bytes = m_ec.GetData();
                string json = System.Text.Encoding.UTF8.GetString(bytes);

                GenericEntryJsonData data = JsonConvert.DeserializeObject<GenericEntryJsonData>(json);
                m_sTitle = data.Title;
                if (!(this is Keychain.HeaderEntry))  // do not overwrite HeaderEntries, as the type here must be HeaderEntry and the one in the Json is only a copy
                    m_type = data.Type;

                if (!bMetaOnly)
                {
                    m_data = data.Data;
                    m_userdata = data.UserData;
                }
                else
                {
                    string[] asMetaKeys = new string[] { "url", "autofill", "autofillenabled", "deleted_entries" };
                    foreach (string s in asMetaKeys)
                    {
                        if (data.Data.ContainsKey(s))
                            m_data[s] = data.Data[s];
                    }
                }
                // The in-memory state now matches the file, so it is not dirty.
                m_bDirty = false;
                return nRet;
            }

            /// <summary>
            /// Refreshes LastModified, writes the current fields as JSON and hands the bytes to the
            /// container. Save and Close both call this before writing.
            /// </summary>
            protected void _SetEncryptionData()
            {
                LastModified = (Int32)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                GenericEntryJsonData data = new GenericEntryJsonData
                {
                    Title = this.Title,
                    CreatedAt = this.CreatedAt,
                    LastModified = this.LastModified,
                    Type = this.Type,
                    Data = this.m_data,
                    UserData = this.m_userdata
                };

                string json = JsonConvert.SerializeObject(data);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);

                // Applies m_password again so the data is written under the entry's current key.
                m_ec.SetPassword(m_password, false);
                m_ec.SetData(bytes, bytes.Length);
            }

            /// <summary>
            /// For password type 1, unless ignorelegacy is set, zero bytes at index 16 and beyond
            /// are counted. Exactly 16 zeros means only the first 16 salt bytes are used: a 32-byte
            /// salt whose last 16 bytes are zero derives from bytes 0 to 15. A salt of 16 bytes or
            /// fewer counts no zeros and is used whole.
            /// </summary>
            public byte[] _DerivePassword(byte[] password, byte[] salt, int rounds, bool ignorelegacy = false)
            {
                var cp = new CPassword();

                if (m_ec.GetPasswordType() == 1 && !ignorelegacy)
                {
                    int nZeroCounter = 0;
                    for (int i = 16; i < salt.Length; i++)
                        if (salt[i] == 0)
                            nZeroCounter++;
                    if (nZeroCounter == 16)
                    {
                        cp.salt = new byte[16];
                        Array.Copy(salt, cp.salt, 16);
                    }
                    else
                        cp.salt = salt; // to remain compatible to older SDKs, ciphercontext 0.2 and 0.2.1 write different nonces in the encrypted container file, so after decryption in SDK 1.2.2 (cipher context moved to 0.3) you will be left with random noise and IV check would fail
                }
                else
                    cp.salt = salt;

                cp.rounds = rounds;
                cp.Assign(password);
                return cp.GetDerivedPassword();
            }


            /// <summary>
            /// Returns false without writing when nothing changed and bForce is false. Open passes
            /// true so that a changed Rounds is written even though Rounds does not set the dirty
            /// flag.
            /// </summary>
            public bool Save(bool bForce=false)
            {
                if (!m_bDirty && !bForce)
                    return false;

                _SetEncryptionData();
                m_ec.Save();

                m_bDirty = false;
                return true;
            }

            /// <summary>
            /// An unchanged entry only has its container cleared and is not written. A changed one
            /// is serialized first and then closed through the container.
            /// </summary>
            public void Close()
            {
                if (!m_bDirty)
                {
                    m_ec.Clear();
                    return;
                }

                _SetEncryptionData();
                m_ec.Close();
                m_bDirty = false;
            }
        }

        /// <summary>
        /// The type is set to Header after the base constructor runs. Open keeps it, so the type
        /// stored in the JSON is ignored.
        /// </summary>
        public class HeaderEntry : GenericEntry
        {
            public HeaderEntry() : base(GenericEntry.EntryType.Undefined)
            {
                m_type = EntryType.Header;
            }

            /// <summary>
            /// Unlike the base setter, this one does not mark the entry dirty, so renaming through
            /// Keychain.Name alone does not cause a write.
            /// </summary>
            public override string Title
            {
                get { return m_sTitle; }
                set { m_sTitle = value; }
            }


            /// <summary>
            /// Declared with new, so this runs only through a HeaderEntry reference. The header
            /// gets no GUID and no m_keychain, and its title follows the keychain name.
            /// </summary>
            new public void SetKeychain(Keychain keychain, string guid = "")
            {
                if (keychain.Name == null)
                    throw new ArgumentException("Please set Keychain.Name first", "Name");
                m_sTitle = keychain.Name;
                m_ec.Path = keychain.Path + keychain.Name + ".spm";
            }

            /// <summary>
            /// A stored hex "entrypassword" takes precedence. Otherwise the header's own derived
            /// password serves as the key for the entries and the info cache.
            /// </summary>
            public byte[] GetPassword()
            {
                if (m_data.ContainsKey("entrypassword"))
                    return StringToByteArray(m_data["entrypassword"]);
                else
                    return m_password;
            }

            /// <summary>
            /// Two hex digits make one byte, so "0aFF" gives {0x0A, 0xFF}. An odd length makes the
            /// last Substring throw, and a non-hex digit makes Convert.ToByte throw.
            /// </summary>
            public static byte[] StringToByteArray(String hex)
            {
                int NumberChars = hex.Length;
                byte[] bytes = new byte[NumberChars / 2];
                for (int i = 0; i < NumberChars; i += 2)
                    bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                return bytes;
            }
        }

        public class InfoCacheEntry : GenericEntry
        {
            public InfoCacheEntry() : base(GenericEntry.EntryType.InfoCache)
            {
            }

            public override string Title
            {
                get { return m_sTitle; }
                set { m_sTitle = value; }
            }

            /// <summary>
            /// Also hides the base method. The path is "Name_info.cache", which does not end in
            /// ".spe", so the entry file scan in Open never picks it up.
            /// </summary>
            new public void SetKeychain(Keychain keychain, string guid = "")
            {
                if (keychain.Name == null)
                    throw new ArgumentException("Please set Keychain.Name first", "Name");
                m_keychain = keychain;

                Title = keychain.Name + " InfoCache";
                m_ec.Path = keychain.Path + keychain.Name + "_info.cache";
            }
        }

        private HeaderEntry m_header;
        private InfoCacheEntry m_infocache;
        private string m_name;
        private string m_path;
        /// <summary>
        /// Entries keyed by their GUID string.
        /// </summary>
        private Dictionary<string, GenericEntry> m_entries;
        /// <summary>
        /// Null until Open reads it from the header or the setter assigns it. Close sets it back to
        /// null, so the next Open reads it from the header again.
        /// </summary>
        private List<string> m_listDeletedEntries;

        private static string s_language = "en";

        /// <summary>
        /// Writes straight through to m_header and m_infocache, so Create must be called first.
        /// Their Title overrides keep this from marking them dirty.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; m_header.Title = value; m_infocache.Title = value + " InfoCache"; }
        }
        /// <summary>
        /// A missing separator is appended, so "/data" becomes "/data/". Both SetKeychain calls
        /// throw if Name is still null.
        /// </summary>
        public string Path
        {
            get { return m_path; }
            set
            {
                m_path = value;
                if (!m_path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    m_path += System.IO.Path.DirectorySeparatorChar.ToString();
                m_header.SetKeychain(this);
                m_infocache.SetKeychain(this);
            }
        }
        /// <summary>
        /// The getter gives the header's file path. Setting "/data/kc.spm" gives Name "kc" and Path
        /// "/data/", and it also sets the header and info cache paths.
        /// </summary>
        public string FullPath
        {
            get { return m_header.FilePath; }
            set
            {
                Name = System.IO.Path.GetFileNameWithoutExtension(value);
                Path = System.IO.Path.GetDirectoryName(value);
            }
        }

        public void Prefetch()
        {
            m_header.Prefetch();
        }
        public bool Is2FA()
        {
            return m_header.Is2FA();
        }
        public List<string> DeletedEntries
        {
            get { return m_listDeletedEntries; }
            set { m_listDeletedEntries = value; }
        }

        /// <summary>
        /// Only the entry dictionary is made here. The header and info cache need Create.
        /// </summary>
        public Keychain()
        {
            m_entries = new Dictionary<string, GenericEntry>();
        }
        ~Keychain()
        {
        }
        public void Create()
        {
            m_header = new HeaderEntry();
            m_infocache = new InfoCacheEntry();
        }

        public bool CheckPassword()
        {
            return m_header.CheckPassword();
        }

        /// <summary>
        /// The file name must be the name, "_", a 36-character GUID, "." and "spe". For Name "kc"
        /// that is 43 characters, with the last underscore at index 2. Neither the extension nor
        /// the GUID's characters are checked.
        /// </summary>
        public bool IsKeychainEntryfile(string sEntryFileName)
        {
            sEntryFileName = System.IO.Path.GetFileName(sEntryFileName);

            int nGuidLength = 36; // the GUID std length is 36 characters      

            if (sEntryFileName.Length != Name.Length + nGuidLength + "spe".Length + 2) // 2 is for _ and .
                return false;

            int nSeperator = sEntryFileName.LastIndexOf('_');
            return Name.Length == nSeperator;
        }


        /// <summary>
        /// The header must open, or its error code is returned at once. The info cache and entry
        /// opens do not change the return value. On a full open, any container whose Rounds is at
        /// least EncryptionLayer.ROUNDS is lowered to ROUNDS_ENTRY and saved with force.
        /// </summary>
        public Int32 Open(bool bMetaOnly = false, bool bHeaderOnly = false)
        {
            Int32 nRet = m_header.Open();
            if (nRet != 0)
                return nRet;

            // assure we have a deleted_entries member
            if (m_listDeletedEntries == null)
            {
                // An empty stored value yields an empty list rather than a list holding one ""
                // GUID.
                if (m_header.DataContainsKey("deleted_entries") && m_header.GetData("deleted_entries") != "")
                {
                    var oDeletedEntriesArray = m_header.GetData("deleted_entries").Split(',');
                    m_listDeletedEntries = new List<string>(oDeletedEntriesArray); 
                }
                else
                    m_listDeletedEntries = new List<string>();
            }

            if (bHeaderOnly)  // for reading keychains that have not been opened
                return nRet;

            if (m_infocache.Open(bMetaOnly) == 0 && !bMetaOnly && m_infocache.Rounds >= EncryptionLayer.ROUNDS)
            {
                m_infocache.Rounds = EncryptionLayer.ROUNDS_ENTRY;
                m_infocache.Save(true);
            }

            // The pattern "kc*.spe" also matches files of other keychains such as
            // "kc2_<guid>.spe". At 44 characters, that name fails the length check in
            // IsKeychainEntryfile.
            IEnumerable<string> asKeychainEntryFiles = System.IO.Directory.EnumerateFiles(Path, Name + "*.spe");
            foreach (var sActualFileName in asKeychainEntryFiles)
            {
                if (IsKeychainEntryfile(sActualFileName))
                {
                    {
                        // The GUID is the text between the last "_" and the last ".". In
                        // "/data/kc_abc.spe" that is "abc".
                        string sGuid = sActualFileName.Substring((sActualFileName.LastIndexOf('_') + 1), (sActualFileName.LastIndexOf('.') - (sActualFileName.LastIndexOf('_') + 1)));

                        if (m_listDeletedEntries.Contains(sGuid))
                        {
                            // Files whose GUID is listed as deleted are removed from disk instead
                            // of loaded.
                            System.IO.File.Delete(sActualFileName);
                        }
                        else
                        {
                            // Any exception starts the attempt again with a new GenericEntry.
                            // After three failures, the file is skipped and no entry is added for
                            // it.
                            var nTries = 0;

                            do
                            {
                                try
                                {
                                    GenericEntry entry = new GenericEntry();
                                    entry.SetKeychain(this, sGuid);
                                    // Entry files are keyed by the header's entry password, not by
                                    // the keychain password.
                                    entry.SetPassword(m_header.GetPassword());
                                    if (entry.Open(bMetaOnly) == 0)
                                    {
                                        if (!bMetaOnly && entry.Rounds >= EncryptionLayer.ROUNDS)
                                        {
                                            entry.Rounds = EncryptionLayer.ROUNDS_ENTRY;
                                            entry.Save(true);
                                        }
                                    }

                                    m_entries[sGuid] = entry;
                                    break;
                                }
                                catch (Exception)
                                {
                                    nTries++;
                                }
                            } while (nTries < 3);
                        }
                    }
                }
            }

            return nRet;
        }

        /// <summary>
        /// The header and info cache write only if dirty. The entries dictionary is emptied, and no
        /// entry is saved here.
        /// </summary>
        public void Close()
        {
            m_header.Close();
            m_infocache.Close();
            m_listDeletedEntries = null;

            m_entries.Clear();
        }

        public void SetPassword(string spassword)
        {
            // The string is converted to UTF-8 bytes before derivation, so the same text always
            // gives the same bytes.
            byte[] password = System.Text.Encoding.UTF8.GetBytes(spassword);
            SetPassword(password);
        }

        public void SetPassword(byte[] password)
        {
            // Path must be set first, since the header needs its file path before Prefetch and
            // reading the salt.
            if (Path == null)
                throw new ArgumentException("Please set Keychain.Path first", "Path");
            m_header.Prefetch();
            byte[] derived_password = m_header._DerivePassword(password, m_header.Salt, m_header.Rounds);
            m_header.SetPassword(derived_password);

            // If the legacy-salt key fails, the key is derived again from the full salt. The info
            // cache gets whichever key was applied last. No error is raised either way, so callers
            // check CheckPassword.
            if (!m_header.CheckPassword())
            {
                derived_password = m_header._DerivePassword(password, m_header.Salt, m_header.Rounds, true); // legacy header?
                m_header.SetPassword(derived_password);
            }            
            m_infocache.SetPassword(derived_password);
        }

        /// <summary>
        /// Gives the entry a GUID if it has none, sets its file path and key, and replaces any
        /// entry with the same GUID. Nothing is written to disk here.
        /// </summary>
        public void AttachEntry(GenericEntry entry)
        {
            entry.SetKeychain(this);
            entry.SetPassword(m_header.GetPassword());

            m_entries[entry.GetGuid()] = entry;
        }

        /// <summary>
        /// The GUID must be listed before the header is saved, so a later Open deletes a leftover
        /// file instead of loading it. m_listDeletedEntries must already exist, which Open ensures.
        /// The header's Save writes only if the joined list changed.
        /// </summary>
        public void DeleteEntry(GenericEntry entry)
        {
            if (m_entries.ContainsKey(entry.GetGuid()))
                m_entries.Remove(entry.GetGuid());
            System.IO.File.Delete(Path + Name + "_" + entry.GetGuid()  + ".spe");
            m_listDeletedEntries.Add(entry.GetGuid());

            if (m_header != null)
            {
                string sdata = string.Join(",", m_listDeletedEntries.ToArray());
                m_header.SetData("deleted_entries", sdata);
                m_header.Save();
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made to it change the keychain. The
        /// Entries property returns the same object.
        /// </summary>
        public Dictionary<string, GenericEntry> GetEntries()
        {
            return m_entries;
        }

        public Dictionary<string, GenericEntry> Entries
        {
            get { return m_entries; }
        }
    }
}
