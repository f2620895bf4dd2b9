/*
 * Adapts a keychain to the wallet model's folder, record and object classes.
 * KeychainWalletFolders.Read builds a root folder with OID 0 and one table folder per known
 * schema, giving each folder the OID of its entry type plus 10. The folder classes turn that OID
 * back into an entry type and ask the shared KeychainEx for the matching entries. Each
 * GenericEntry is wrapped in an object whose OID is a CRC32 of the entry GUID, and whose
 * properties and indexer read and write the entry directly. KeychainWallet.OpenWallet calls
 * LoadFolders before the wallet is returned, and LoadCategories adds link folders for the
 * keychain's categories.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Quatetec.SubFileSystem;
using Quatetec.SubWallet.Model;
using Quatetec.SubWallet;
using Quatetec.Util;
using Quatetec.Csv;
using Quatetec.BotWallet;
using static Quatetec.Encryption.Keychain;

namespace Quatetec
{
    /// <summary>
    /// Folder view that lists keychain entries as KeychainWalletObject items, built anew on each
    /// call instead of being stored.
    /// </summary>
    public class KeychainWalletFolder : WalletFolder
    {
        KeychainEx m_aKeychain;


        public KeychainWalletFolder(Wallet aWallet, CsvRecord aFolderRecord)
            : base(aWallet, aFolderRecord)
        {
            // The wallet has to be a KeychainWallet: with any other type the cast yields null and
            // reading Keychain throws.
            m_aKeychain = (aWallet as KeychainWallet).Keychain;
        }

        public override WalletObject[] GetAllObjects(bool fSort)
        {
            // OID 0 is the root folder, and an OID whose value minus 10 is not a defined entry
            // type has no entries, so both cases return an empty array; for example, OID 12 maps
            // to the entry type with value 2.
            if (this.OID == 0)
                return new WalletObject[] { };
            if (!KeychainWalletFolders.IsOidValidEntryType(this.OID))
                return new WalletObject[] {};

            GenericEntry.EntryType type = KeychainWalletFolders.GetEntryTypeByOid(this.OID);
            List<GenericEntry> list = m_aKeychain.GetEntriesByType(type);

            WalletObject[] objectList = new WalletObject[list.Count];
            int nIndex = 0;
            foreach (GenericEntry e in list)
            {
                // A new wrapper is built on every call, but its OID is a hash of the entry GUID,
                // so the same entry keeps the same OID across calls.
                WalletObject aObject = new KeychainWalletObject(this, (Wallet as KeychainWallet), e);
                objectList[nIndex] = aObject;
                nIndex++;
            }

            return objectList;
        }

        protected override bool LoadTable()
        {
            // Reads the table from the wallet stream named by the table GUID; a null or empty
            // GUID, or a stream the wallet cannot open, returns false, and finally closes the
            // stream even if parsing throws.
            if ((m_sTableGUID != null) && (m_sTableGUID != ""))
            {
                System.IO.Stream stream = this.m_aWallet.OpenRead(m_sTableGUID);

                if (stream == null)
                    return false;

                try
                {
                    this.LoadTable(stream, false);
                }
                finally
                {
                    stream.Close();
                }
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Editable record folder: LoadTable puts the keychain entries into Objects, and saving,
    /// creating and deleting write straight through to the keychain.
    /// </summary>
    public class KeychainWalletRecordFolder : WalletRecordFolder
    {
        KeychainEx m_aKeychain;

        public KeychainWalletRecordFolder(Wallet aWallet, CsvRecord aFolderRecord) : base(aWallet, aFolderRecord)
        {
            m_aKeychain = (aWallet as KeychainWallet).Keychain;
        }

        protected override bool LoadTable()
        {
            if (this.OID == 0)
                return false;
            // Same OID rule as KeychainWalletFolders.IsOidValidEntryType, written inline.
            if (!Enum.IsDefined(typeof(GenericEntry.EntryType), this.OID-10))
                return false;

            GenericEntry.EntryType type = (GenericEntry.EntryType)(this.OID-10);
            List<GenericEntry> list = m_aKeychain.GetEntriesByType(type);

            foreach (GenericEntry e in list)
            {
                WalletObject aObject = new KeychainWalletRecordObject(this, e);
                Objects.InternalInsertObject(aObject);
            }

            return true;
        }

        public override void SaveTable()
        {
            // Nothing is saved without a table GUID. Only dirty entries are written, each through
            // KeychainWalletRecordObject.Save, which also notifies the wallet manager. The cast
            // assumes every object in Objects is a KeychainWalletRecordObject.
            if ((m_sTableGUID != null) && (m_sTableGUID != ""))
            {
                foreach(object aObject in this.Objects)
				{
					var aRecordObject = aObject as KeychainWalletRecordObject;
					if (aRecordObject.Dirty)
						aRecordObject.Save();
                }
            }
        }

        protected override WalletObject OnCreateObject()
        {
            // The new entry takes its type from this folder's OID and is attached to the keychain
            // at once, before any field is set.
            GenericEntry e = new GenericEntry(KeychainWalletFolders.GetEntryTypeByOid(m_nOID));
            m_aKeychain.AttachEntry(e);

            WalletObject aObject = new KeychainWalletRecordObject(this, e);

            return aObject;
        }

        /// <summary>
        /// Deletion order is: remove the keychain entry, tell the manager that the keychain file
        /// changed, then remove the object from the folder's collection. A missing object or
        /// keychain is reported to remote logging, and nothing is deleted.
        /// </summary>
        public override void DeleteObject(int nOID)
        {
            WalletObjects wallObjects = this.Objects;
            if(wallObjects != null)
			{
                KeychainWalletRecordObject aKeychainObject = wallObjects.GetObject(nOID) as KeychainWalletRecordObject;

                if (aKeychainObject == null)
				{
                    // GetObject is checked again in the log data, so that a missing object can be
                    // told apart from an object of another type.
                    AppBase.AppBase.Singleton.Logging.SendToRemote("KeychainWalletRecordFolder.DeleteObject", "object is null", 
                            new Dictionary<string, string> {
								{"keychain", m_aKeychain == null ? "null" : "valid" },
								{"objectbase", wallObjects.GetObject(nOID) == null ? "null" : "valid" },
                                { "OID", nOID.ToString() }
                }, true);
                    return;
				}

                if (m_aKeychain == null)
				{
                    AppBase.AppBase.Singleton.Logging.SendToRemote("KeychainWalletRecordFolder.DeleteObject", "keychain is null",
                            new Dictionary<string, string> {
						{"objectbase", wallObjects.GetObject(nOID) == null ? "null" : "valid" },
                                { "OID", nOID.ToString() }
                    },true);
                    return;
				}

				m_aKeychain.DeleteEntry(aKeychainObject.KeychainEntry);
				MainBase.WalletManager.OnKeychainEntrySaved(m_aKeychain.FullPath);
                wallObjects.DeleteObject(nOID);


			}
        }

    }

    /// <summary>
    /// Record backed by one GenericEntry: Name and Notes map to Title and Note, and every other
    /// field is reached by column name through the indexer.
    /// </summary>
    public class KeychainWalletRecordObject : WalletRecordObject
    {
        GenericEntry m_entry;
        String m_sIconName = "record.png";

        public KeychainWalletRecordObject(KeychainWalletRecordFolder aFolder, GenericEntry entry) : base(aFolder)
        {
            m_entry = entry;
            // The OID is the CRC32 of the entry GUID, so it stays the same for the entry however
            // often it is wrapped.
            m_nOID = gfoidl.HashFunktionen.CRC32.GetHash(m_entry.GetGuid());
        }

        public override string IconName
        {
            get
            {
                Dictionary<GenericEntry.EntryType, String> iconDictionary = new Dictionary<GenericEntry.EntryType, string>()
                {
                    { GenericEntry.EntryType.Password, "record.png"},
                    { GenericEntry.EntryType.BankAccount, "record__bankaccount.png"},
                    { GenericEntry.EntryType.CreditCard, "record__creditcard.png"},
					{ GenericEntry.EntryType.PersonalIdentity, "record__personal_identity.png"},
					{ GenericEntry.EntryType.PrivateFavorite, "record__private_favorite.png"}
				};

                // The icon follows the entry type, with "record.png" for any type missing from the
                // table.
                if (!iconDictionary.ContainsKey(m_entry.Type))
                    return "record.png";
                return iconDictionary[m_entry.Type];
            }
            set
            {
                m_sIconName = value;
            }
        } 

        public override string Name
        {
            get
            {
                return m_entry.Title;
            }
            set
            {
                m_entry.Title = value;
            }
        }
        public override string Notes
        {
            get
            {
                return m_entry.Note;
            }
            set
            {
                m_entry.Note = value;
            }
        }
        public override WalletObjectType ObjectType
        {
            get { return WalletObjectType.Record; }
        }

        public override int OID
        {
            get { return m_nOID; }
        }
        public override int UpdateStamp
        {
            get { return (int)m_entry.LastModified; }
        }
        public override string URL
        {
            get
            {
                // The URL comes from the "url" data column through WalletObject.PrepareUrl; an
                // entry without that key passes an empty string.
                return WalletObject.PrepareUrl(this["url"]);
            }
        }

        public GenericEntry KeychainEntry
        {
            get
            {
                return m_entry;
            }
        }

        /// <summary>
        /// Builds preview rows from the folder schema. Fields without a column name are skipped,
        /// date fields are shortened, and only visible fields become items. The entry is opened for
        /// the read and closed afterwards.
        /// </summary>
        public override WalletPreviewItem[] GetPreviewItems()
        {
            WalletSchema s = this.Folder.GetSchema();
            if (s == null)
                return null;

            ArrayList values = new ArrayList(s.Fields.Count);
            m_entry.Open(false);
            foreach (WalletSchemaField f in s.Fields)
            {
                if ((f.ColName == null) || (f.ColName == ""))
                    continue;

                string sValue = this[f.ColName];

                // parse DateTime value and convert it to short date string

                if (f.Type == WalletFieldType.Date)
                {
                    try
                    {
                        DateTime dateValue;
                        // Only the first 10 characters are parsed as yyyy-MM-dd, so a value with a
                        // time part keeps just its date. A value shorter than 10 characters makes
                        // Substring throw; the catch swallows this and the raw value stays.
                        if (DateTime.TryParseExact(sValue.Substring(0, 10), "yyyy-MM-dd", null,
                            System.Globalization.DateTimeStyles.AssumeLocal, out dateValue))
                            sValue = dateValue.ToShortDateString();
                    }
                    catch (Exception)  // ignore any exception (or just leave sValue as is)
                    {
                    }
                }

                if (f.Visible)
                {
                    WalletPreviewItem item = new WalletPreviewItem();
                    item.Label = f.Caption;
                    item.Value = sValue;
                    item.Type = f.Type;
                    item.Id = f.ColName;
                    values.Add(item);
                }
            }
            m_entry.Close();


            return (WalletPreviewItem[])values.ToArray(typeof(WalletPreviewItem));
        }

        public override string this[string sColName]
        {
            get
            {
                // A key that is not present gives an empty string without calling GetData.
                if (!m_entry.DataContainsKey(sColName))
                    return "";
                return m_entry.GetData(sColName, "");
            }
            set
            {
                this.m_entry.SetData(sColName, value);
            }
        }

		public void Save()
		{
			// The wallet manager is notified only when the entry's Save reports success.
			if (m_entry.Save(false))
				MainBase.WalletManager.OnKeychainEntrySaved(m_entry.FilePath);
		}

		public bool Dirty
		{
			get { return m_entry.Dirty; }
		}

        internal override bool OnMatchSearchPattern(string sSearchPattern)
        {
            // A record matches when any visible schema field with non-empty text matches the
            // pattern; without a schema nothing matches.
            WalletSchema s = this.Folder.GetSchema();
            if (s == null)
                return false;

            foreach (WalletSchemaField f in s.Fields)
            {
                if (!f.Visible)
                    continue;
                string sText = m_entry.GetData(f.ColName, "");
                if (sText == "")
                    continue;
                if (WalletModel.MatchSearchPattern(sText, sSearchPattern))
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Object wrapper that KeychainWalletFolder.GetAllObjects builds for each entry; its icon is a
    /// stored value, and its indexer setter calls _Update.
    /// </summary>
    public class KeychainWalletObject : WalletObject
    {
        GenericEntry m_entry;
        String m_sIconName = "record.png";

        public KeychainWalletObject(WalletFolder aFolder, KeychainWallet wallet, GenericEntry entry)
        {
            m_entry = entry;
            // Same GUID-based CRC32 OID as KeychainWalletRecordObject, so both wrappers of one
            // entry report the same OID.
            m_nOID = gfoidl.HashFunktionen.CRC32.GetHash(m_entry.GetGuid());
            m_aFolder = aFolder;
            m_nObjectType = WalletObjectType.Record;
        }

        public override string IconName
        {
            get
            {
                return m_sIconName;
            }
            set
            {
                m_sIconName = value;
            }
        }

        public override string Name
        {
            get
            {
                return m_entry.Title;
            }
            set
			{
				m_entry.Title = value;
			}
        }
        public override string Notes
        {
            get
            {
                return m_entry.Note;
            }
            set
            {
                m_entry.Note = value;
            }
        }
        public override WalletObjectType ObjectType
        {
            get { return WalletObjectType.Record; }
        }

        public override int OID
        {
            get { return m_nOID; }
        }
        public override int UpdateStamp
        {
            get { return (int)m_entry.LastModified; }
        }

        /// <summary>
        /// Unlike the record object's preview, every named field is listed whatever its visibility,
        /// except the columns UsernameId, PasswordId, Autofill and AutofillEnabled; dates are
        /// parsed assuming universal time.
        /// </summary>
        public override WalletPreviewItem[] GetPreviewItems()
        {
            WalletSchema s = this.Folder.GetSchema();
            if (s == null)
                return null;

            ArrayList values = new ArrayList(s.Fields.Count);
            m_entry.Open(false);
            m_entry.Open(false);
            foreach (WalletSchemaField f in s.Fields)
            {
                if ((f.ColName == null) || (f.ColName == ""))
                    continue;

                string sValue = this[f.ColName];

                // parse DateTime value and convert it to short date string

                if (f.Type == WalletFieldType.Date)
                {
                    try
                    {
                        DateTime dateValue;
                        if (DateTime.TryParseExact(sValue.Substring(0, 10), "yyyy-MM-dd", null,
                            System.Globalization.DateTimeStyles.AssumeUniversal, out dateValue))
                            sValue = dateValue.ToShortDateString();
                    }
                    catch (Exception)  // ignore any exception (or just leave sValue as is)
                    {
                    }
                }

                // this methods is used for displaying stuff in record preview...
                // filter out things that are not relevant/don't interest the user as first priority
                if ((f.ColName != "UsernameId") && (f.ColName != "PasswordId") && (f.ColName != "Autofill") && (f.ColName != "AutofillEnabled"))
                {
                    WalletPreviewItem item = new WalletPreviewItem();
                    item.Label = f.Caption;
                    item.Value = sValue;
                    item.Type = f.Type;
                    item.Id = f.ColName;
                    values.Add(item);
                }
            }
            m_entry.Close();

            return (WalletPreviewItem[])values.ToArray(typeof(WalletPreviewItem));
        }

        public override string this[string sColName]
        {
            get
            {
                if (!m_entry.DataContainsKey(sColName))
                    return "";
                return m_entry.GetData(sColName, "");
            }
            set
            {
                this.m_entry.SetData(sColName, value);
                // The setter also calls _Update, which the record object's indexer does not do.
                this._Update();
            }
        }
    }

    public class KeychainWalletFolders : WalletFolders
    {
        /// <summary>
        /// Folder OIDs for entry types are the enum value plus 10; for example, value 3 gives OID
        /// 13. GetEntryTypeByOid does not validate, so callers check IsOidValidEntryType first.
        /// </summary>
        public static int GetOidByEntryType(GenericEntry.EntryType type)
        {
            return (int)type + 10;
        }

        public static bool IsOidValidEntryType(int oid)
        {
            return Enum.IsDefined(typeof(GenericEntry.EntryType), oid - 10);
        }

        public static GenericEntry.EntryType GetEntryTypeByOid(int oid)
        {
            return (GenericEntry.EntryType)(oid - 10);
        }

        public KeychainWalletFolders(WalletModel aModel, Wallet aWallet) : base(aModel, aWallet)
        {
        }

        /// <summary>
        /// Rebuilds the folder list from scratch: one root folder, then one table folder for each
        /// model schema whose raw name is in the known list; any other schema gets no folder.
        /// </summary>
        internal void Read(Quatetec.Encryption.Keychain aKeychain)
        {
            m_vaFolders.Clear();

            // Columns as filled here are OID, parent OID, name, icon, object type, schema GUID and
            // table GUID. The same record is reused for every folder, so each CreateFolder call
            // sees the values of that iteration only.
            CsvRecord rec = new CsvRecord(7);
            rec[0] = "0";
            rec[1] = "-1";
            rec[2] = aKeychain.Name;
            rec[3] = "Wallet.ico";
            rec[4] = ((int)WalletObjectType.Folder).ToString();
            rec[5] = "";
            rec[6] = "";

            WalletFolder aFolder = WalletFolderFactory.CreateFolder(m_aWallet, rec);

            _InsertFolder(aFolder);

            // sub folders for each type

            // this is an dictionary wich contains only the schemas for known types. So none of the the custom types are in there.
            Dictionary<string, GenericEntry.EntryType> knownSchemaList = new Dictionary<string, GenericEntry.EntryType>() { 
                { "password", GenericEntry.EntryType.Password }, 
                { "bankaccount", GenericEntry.EntryType.BankAccount }, 
                { "creditcard", GenericEntry.EntryType.CreditCard }, 
                { "private_favorite", GenericEntry.EntryType.PrivateFavorite },
                { "personal_identity", GenericEntry.EntryType.PersonalIdentity } 
            };

            foreach (WalletSchema schema in m_aWallet.Model.Schemas)
            { 
				if (knownSchemaList.ContainsKey(schema.RawName))
				{
					GenericEntry.EntryType entryType = knownSchemaList[schema.RawName];
					rec[0] = KeychainWalletFolders.GetOidByEntryType(entryType).ToString();
					// Type folders hang under the root, whose OID is 0.
					rec[1] = 0.ToString();
					// Folder names are localized text keyed by "SchemaFoldername__" plus the
					// schema's raw name.
					rec[2] = TxtImpl.Get("SchemaFoldername__" + schema.RawName, null);
					rec[3] = schema.TableIconName;
					rec[4] = ((int)WalletObjectType.Table).ToString();
					rec[5] = schema.SchemaGUID;
					rec[6] = "00000000-0000-0000-0000-000000000000";
					aFolder = WalletFolderFactory.CreateFolder(m_aWallet, rec);
					_InsertFolder(aFolder);
				}
            }
        }
    }

    /// <summary>
    /// Wallet backed by a KeychainEx instead of a sub file; the constructor is private, so
    /// instances come from OpenWallet.
    /// </summary>
    public class KeychainWallet : Wallet
    {
        KeychainEx m_aKeychain;

        public KeychainEx Keychain
        {
            get
            {
                return m_aKeychain;
            }
        }


        KeychainWallet(SubWallet.Model.WalletModel aModel,  KeychainEx aKeychain)
        {
            m_aModel = aModel;
            m_aKeychain = aKeychain;
            m_vaIcons = new Hashtable();
            m_vaSchemas = new Hashtable();
            // The folders collection starts empty; LoadFolders fills it.
            m_aFolders = new KeychainWalletFolders(aModel, this);

        }

        public void LoadFolders()
        {
            (m_aFolders as KeychainWalletFolders).Read(m_aKeychain);
            // The root is looked up by OID 0, the OID that Read gives it.
            m_aRootFolder = m_aFolders.GetFolder(0);
        }

        public static Wallet OpenWallet(WalletModel aModel, KeychainEx aKeychain)
        {
            KeychainWallet aWallet = new KeychainWallet(aModel,
                                                                aKeychain);
            aWallet.LoadFolders();
			return aWallet;
		}

		internal void LoadCategories()
		{
			var categories = m_aKeychain.GetCategories();
			// Category link folders are removed and rebuilt each time. OIDs start at 21 and follow
			// category order, so the second category gets 22; the parent OID is 3.
			Folders.RemoveAllCategoryFolders();
			int i = 1;
			foreach (var category in categories)
			{
				var folderInfo = new WalletFolderInfo();
				folderInfo.Name = category;
				folderInfo.IconName = "Categories.ico";
				folderInfo.ObjectType = WalletObjectType.Table;
				folderInfo.OID = 20 + i;
				folderInfo.ParentOID = 3;
				var folder = new WalletLinkFolder(this, folderInfo);
				Folders._InsertFolder(folder);
				i++;
			}
		}
    }
}
