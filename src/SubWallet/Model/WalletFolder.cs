/*
 * Base folder of a wallet tree and the shared logic for its subclasses. A folder's OID, parent
 * OID, name, icon, type, schema GUID and table GUID round-trip through a seven-column CsvRecord of
 * the folder list. Its objects are a lazily loaded WalletObjects collection, read from and written
 * to an encrypted wallet stream named by the table GUID. Subfolders are not held by the folder;
 * they are found in the wallet's WalletFolders by parent OID. Subclasses supply object creation,
 * default names and extra columns through the virtual On* hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Data;

using Quatetec;
using Quatetec.Util;
using Quatetec.Csv;
using Quatetec.SubFileSystem;
using Quatetec.Encryption;

using gfoidl.HashFunktionen;

namespace Quatetec.SubWallet.Model
{
    public class WalletFolder : IWalletObject
    {
    	//
        // construction
        //

        protected Wallet        m_aWallet;
        protected WalletFolders m_aFolders;
        protected int           m_nOID;
        protected int           m_nParentOID;
        protected string        m_sName;
        protected string        m_sIconName;
        protected WalletObjectType m_nObjectType;
        protected string        m_sSchemaGUID;
        /// <summary>
        /// Name of the wallet stream that holds this folder's object table. Null or empty means
        /// there is no stored table.
        /// </summary>
        protected string        m_sTableGUID;


        /// <summary>
        /// An info OID of -1, which is the WalletFolderInfo default, makes the model generate a
        /// fresh OID.
        /// </summary>
        internal WalletFolder (Wallet aWallet, WalletFolderInfo aFolderInfo)
        {
            this.m_aWallet = aWallet;
            this.m_aFolders = aWallet.Folders;
            this.m_sName = aFolderInfo.Name;
            this.m_sIconName = aFolderInfo.IconName;
            this.m_nObjectType = aFolderInfo.ObjectType;
            this.m_sSchemaGUID = aFolderInfo.SchemaGUID;
            this.m_nParentOID = aFolderInfo.ParentOID;
            if (aFolderInfo.OID == -1)
            {
                this.m_nOID = WalletModel.GenerateOID ();
            }
            else
            {
                this.m_nOID = aFolderInfo.OID;
            }
        }

        internal WalletFolder (Wallet aWallet, CsvRecord aFolderRecord)
        {
            this.m_aWallet = aWallet;
            this.m_aFolders = aWallet.Folders;
            // Columns 0 to 6 are OID, parent, name, icon, numeric type, schema GUID and table
            // GUID, in the same order FillRecord writes them.
            this.m_nOID = int.Parse (aFolderRecord[0]);
            this.m_nParentOID = int.Parse (aFolderRecord[1], CultureInfo.InvariantCulture);
            this.m_sName = aFolderRecord[2];
            this.m_sIconName = aFolderRecord[3];
            this.m_nObjectType = (WalletObjectType) int.Parse (aFolderRecord[4]);
            this.m_sSchemaGUID = aFolderRecord[5];
            this.m_sTableGUID = aFolderRecord[6];

            // The root (0) and history (1) always get parent -1 and their fixed types, whatever
            // the record says.
            if (m_nOID == 0)
            {
                m_nParentOID = -1;
                m_nObjectType = WalletObjectType.Folder;
            }

            if (m_nOID == 1)
            {
                m_nParentOID = -1;
                m_nObjectType = WalletObjectType.Links;
            }
        }


        //
        // properties
        //

        public Wallet Wallet
        {
            get { return m_aWallet; }
        }

        public int ParentOID
        {
            get { return m_nParentOID; }
        }


        //
        // access methods
        //

        public WalletFolder GetParent ()
        {
            // -1 marks the root or a special folder, which have no parent.
            if (m_nParentOID == -1)
                return null;

            // Children of the categories folder resolve their parent through Wallet.GetFolder,
            // which returns the categories field for OID 3.
            if (m_nParentOID == 3) // Verweise auf Kategorieordner
                return this.Wallet.GetFolder(3);
            
            return m_aFolders.GetFolder (m_nParentOID);
        }

        
        //
        // folder creation / access
        //

        public string SchemaGUID
        {
            // Returns string.Empty instead of null, so callers only need to test for empty.
            get 
            {
                if (m_sSchemaGUID != null)
                {
                    return m_sSchemaGUID;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        
        private WalletSchema   m_aSchema;

        /// <summary>
        /// Resolves the schema through the wallet the first time and keeps it. A folder without a
        /// schema GUID always returns null.
        /// </summary>
        public WalletSchema GetSchema ()
        {
            if (this.m_aSchema == null && this.m_sSchemaGUID != null && this.m_sSchemaGUID != "")
            {
                this.m_aSchema = this.m_aWallet.GetSchema (this.m_sSchemaGUID);
            }
            return this.m_aSchema;
        }


        private WalletObjects m_aObjects;

        public WalletObjects Objects
        {
            get
            {
                // Folders of type Folder hold only subfolders and never have an object collection.
                if (this.m_nObjectType == WalletObjectType.Folder)
                    return null;

                if (this.m_aObjects == null)
                {
                    // The collection is assigned before LoadTable runs, because LoadTable inserts
                    // through this property and would otherwise create and load it again.
                    this.m_aObjects = new WalletObjects (this);
                    this.LoadTable ();
                }

                return this.m_aObjects;
            }
        }

        public IWalletObject GetIObject (int nOID)
        {
            // Direct subfolders take precedence over objects with the same OID.
            IWalletObject aResult = GetSubFolder (nOID);
            if (aResult == null && Objects != null)
            {
                aResult = Objects.GetObject (nOID);
            }
            return aResult;
        }

        public WalletFolder GetSubFolder (int nOID)
        {
            // Looks the OID up across the whole wallet, then accepts it only if this folder is the
            // direct parent.
            WalletFolder aResult = m_aWallet.GetFolder (nOID);
            
            if (aResult != null && aResult.ParentOID == m_nOID)
                return aResult;

            return null;
        }

        public WalletFolder[] GetAllSubFolders (bool fSort)
        {
            WalletFolder[] aResult = m_aFolders.GetAllSubFolders (m_nOID);

            if (fSort)
            {
                Array.Sort (aResult, 0, aResult.Length, WalletObjectNameComparer.Comparer);
            }

            return aResult;
        }

        /// <summary>
        /// Orders link objects by TargetVisitStamp, newest first, with nulls first. For stamps 5
        /// and 9, Compare(5, 9) returns 4, so the 9 entry sorts ahead.
        /// </summary>
        private class VisitDateComparer : IComparer
        {
            int IComparer.Compare (Object x, Object y)
            {
                WalletLinkObject aLinkObjectX = x as WalletLinkObject;
                WalletLinkObject aLinkObjectY = y as WalletLinkObject;
                if (aLinkObjectX == aLinkObjectY)
                {
                    return 0;
                }
           
                if (aLinkObjectX == null)
                {
                    return -1;
                }

                if (aLinkObjectY == null)
                {
                    return 1;
                }

                return aLinkObjectY.TargetVisitStamp - aLinkObjectX.TargetVisitStamp;
            }
        }

        public virtual WalletObject[] GetAllObjects (bool fSort)
        {
            // Link folders drop links whose targets are gone before listing.
            if (m_nObjectType == WalletObjectType.Links)
            {
                ((WalletLinkFolder) this).RemoveDeadLinks ();
            }

            WalletObject[] aResult;
            // Children of the categories folder are built from the keychain entries of the
            // category with this folder's name. They are always sorted by name, whatever fSort
            // says.
            if (m_nParentOID == 3)
            {

                System.Collections.Generic.List<WalletObject> aList = 
                    new System.Collections.Generic.List<WalletObject>();
                KeychainWallet aKeyWallet = this.Wallet as KeychainWallet;

                if (aKeyWallet != null)
                {
                    foreach (var entry in aKeyWallet.Keychain.GetEntriesByCategory(this.Name))
                    {
                        // A keychain object's OID is the CRC32 hash of its entry GUID. Entries
                        // whose hashed OID resolves to no object are logged and skipped.
                        int oid = gfoidl.HashFunktionen.CRC32.GetHash(
                            entry.GetGuid());

                        WalletObject workObject = aKeyWallet.GetObject(oid);
                        if (workObject == null)
                        {
                            Quatetec.AppBase.AppBase.Singleton.Logging.Message(
                                "Category object not found for guid: "
                                + entry.GetGuid()
                                + " oid:" + oid.ToString());
                            continue;
                        }
                        else
                        {
                            // Each found object is linked into this folder and the link is listed;
                            // a null result is left out.
                            WalletObject newObject = (this as WalletLinkFolder).LinkHere(workObject);

                            if (newObject != null)
                                aList.Add(newObject);
                        }
                    }
                    
                }

                // A wallet that is not a KeychainWallet yields an empty list here.
                aResult = aList.ToArray();
                
                Array.Sort (aResult, WalletObjectNameComparer.Comparer);

                return aResult;
            }

            WalletObjects aObjects = Objects;

            if (aObjects == null)
            {
                aResult = new WalletObject [0];
            }
            else
            {
                aResult = new WalletObject [aObjects.Count];

                aObjects.CopyTo (aResult, 0);

                if (fSort)
                {
                    // The history folder (OID 1) is sorted by most recent visit; every other
                    // folder is sorted by name.
                    if (m_nOID == 1)
                    {
                        Array.Sort (aResult, new VisitDateComparer ());
                    }
                    else
                    {
                        Array.Sort (aResult, WalletObjectNameComparer.Comparer);
                    }
                }
            }

            return aResult;
        }



        //
        // content creation / access
        //
        
        public IWalletObject[] GetAllContent (bool fIncludeSpecialFolders)
        {
            List<IWalletObject> aList = new List<IWalletObject>();

            // Only the root lists the special folders. Reading SearchFolder creates the search
            // folder if it does not exist yet, and categories are shown only for keychain wallets.
            if (fIncludeSpecialFolders && this.m_nOID == 0)
            {
                WalletLinkFolder aSearchFolder = this.m_aWallet.SearchFolder;
                if (aSearchFolder != null)
                {
                    aList.Add (aSearchFolder);
                }

                WalletLinkFolder aHistoryFolder = this.m_aWallet.HistoryFolder;
                if (aHistoryFolder != null)
                {
                    aList.Add (aHistoryFolder);
                }

                if (this.m_aWallet is KeychainWallet)
                {
                    WalletFolder aCategoriesFolder = this.m_aWallet.CategoriesFolder;
                    if (aCategoriesFolder != null)
                    {
                        aList.Add(aCategoriesFolder);
                    }
                }
            }

            // The root's subfolders are left in folder-list order; deeper levels are sorted by
            // name.
            WalletFolder[] aFolders = this.GetAllSubFolders (this.OID != 0); // Sort folders, if not the root folder
            aList.AddRange (aFolders);

            WalletObject[] aObjects = this.GetAllObjects (true); // Sort objects
            aList.AddRange (aObjects);

            return aList.ToArray ();
        }


        /// <summary>
        /// Returns null for plain folders. Otherwise the subclass creates the object, which gets a
        /// unique default name and then its defaults.
        /// </summary>
        public WalletObject CreateObject ()
        {
            if (m_nObjectType == WalletObjectType.Folder)
                return null;

            WalletObject aObject = OnCreateObject ();

            string sName = OnGetDefaultObjectName ();
            if (sName != null && sName != "")
            {
                // If "Entry" is taken in this folder, the name becomes "Entry 2", then "Entry 3"
                // and so on.
                aObject.Name = _CreateUniqueName (sName);
            }

            aObject.OnInitDefault ();

            return aObject;
        }

        /// <summary>
        /// A direct subfolder with that OID is removed from the folder list, which is flushed at
        /// once. Otherwise the OID is deleted from this folder's objects.
        /// </summary>
        public virtual void DeleteObject (int nOID)
        {
            WalletFolder aFolder = GetSubFolder (nOID);
            if (aFolder != null)
            {
                m_aFolders.Delete (aFolder);
                m_aWallet.FlushFolders ();
                return;
            }
            
            WalletObjects aObjects = Objects;
            if (aObjects != null)
            {
                aObjects.DeleteObject (nOID);
            }
        }

        /// <summary>
        /// Removes every direct subfolder and flushes the folder list once, then clears this
        /// folder's objects.
        /// </summary>
        public void DeleteAllObjects ()
        {
            WalletFolder[] aFolders = GetAllSubFolders (false);
            if (aFolders.Length > 0)
            {
                for (int i = 0; i < aFolders.Length; i++)
                {
                    m_aFolders.Delete (aFolders[i]);
                }

                m_aWallet.FlushFolders ();
            }

            WalletObjects aObjects = Objects;
            if (aObjects != null)
            {
                aObjects.DeleteAllObjects ();
            }
        }

        public WalletObject[] FindObjects (string sSearchPattern, bool fDeepSearch)
        {
            ArrayList aResult = new ArrayList (42);
            // The pattern is lowercased once here. The recursive calls below get the already
            // lowered pattern.
            sSearchPattern = sSearchPattern.ToLower ();

            // Plain and link folders are not matched themselves, so search results are only
            // objects from record and notes folders, never links.
            if (this.m_nObjectType != WalletObjectType.Folder 
                && this.m_nObjectType != WalletObjectType.Links)
            {
                foreach (WalletObject aObject in this.Objects)
                {
                    // An object matches on its name, its notes, or a subclass-specific test.
                    if (WalletModel.MatchSearchPattern (aObject.Name, sSearchPattern)
                        || WalletModel.MatchSearchPattern (aObject.Notes, sSearchPattern)
                        || aObject.OnMatchSearchPattern (sSearchPattern))
                    {
                        aResult.Add (aObject);
                    }
                }
            }

            // Deep search adds the results of each direct subfolder after this folder's own hits.
            if (fDeepSearch)
            {
                foreach (WalletFolder aFolder in this.GetAllSubFolders (false))
                {
                    aResult.AddRange (aFolder.FindObjects (sSearchPattern, fDeepSearch));
                }
            }

            return (WalletObject[]) aResult.ToArray (typeof (WalletObject));
        }

        
        //
        // IWalletObject (vor allem auch für Zugriff aus dem UI)
        //
        
        public WalletObjectType ObjectType
        {
            get { return this.m_nObjectType; }
        }

        public int OID
        {
            get { return this.m_nOID; }
        }

        public string Name
        {
            get { return this.m_sName; }
            set
            {
                // Only an actual change triggers _Save, which rewrites the folder list.
                if (value != this.m_sName)
                {
                    this.m_sName = value;
                    this._Save ();
                }
            }
        }

        public string IconName
        {
            get { return this.m_sIconName; }
        }

        /// <summary>
        /// Folders have no notes or preview items, and these members return null for them.
        /// </summary>
        public string Notes
        {
            get { return null; }
        }

        public WalletPreviewItem[] GetPreviewItems ()
        {
            return null;
        }

        
        //
        // abstrakte methoden
        //
        
        protected virtual void OnInitTableSchema (CsvTable aCsvTable)
        {
        }

        /// <summary>
        /// A null or empty default name makes CreateObject keep whatever name the new object
        /// already has.
        /// </summary>
        protected virtual string OnGetDefaultObjectName ()
        {
            return TxtImpl.Get ("WalletFolder_DefaultObjectName");
        }

        protected virtual WalletObject OnCreateObject ()
        {
            return null;
        }

        
        //
        // interne Methoden für Wallet-Objekte
        //
        
        private CsvTable m_aCsvTable;

        /// <summary>
        /// The five base columns always come first. Subclasses append their own columns through
        /// OnInitTableSchema, and the table is built once.
        /// </summary>
        internal CsvTable GetCsvTable ()
        {
            if (this.m_nObjectType == WalletObjectType.Folder)
                return null;

            if (m_aCsvTable == null)
            {
                m_aCsvTable = new CsvTable ();
                m_aCsvTable.AddColumn ("OID");
                m_aCsvTable.AddColumn ("UpdateStamp");
                m_aCsvTable.AddColumn ("Name");
                m_aCsvTable.AddColumn ("IconName");
                m_aCsvTable.AddColumn ("Notes");
                this.OnInitTableSchema (m_aCsvTable);
            }
            return m_aCsvTable;
        }


        /// <summary>
        /// Returns false when there is no table GUID or no stream of that name, leaving the
        /// collection empty.
        /// </summary>
        protected virtual bool LoadTable ()
        {
            if (m_sTableGUID != null && m_sTableGUID != "")
            {
                Stream aStream = m_aWallet.OpenRead (m_sTableGUID);
                if (aStream == null)
                    return false;

                try
                {
                    this.LoadTable (aStream);
                }
                finally
                {
                    aStream.Close ();
                }
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates an object per record until ReadRecord reports no more data. The object created
        /// for that final failed read is dropped.
        /// </summary>
        internal void LoadTable (Stream aStream, bool bEnsureNewOID = false)
        {
            CsvFile aCsvFile = new CsvFile ();
            aCsvFile.Asv = true;

            StreamReader aStreamReader = new StreamReader (aStream, Encoding.UTF8);
            CsvReader aCsvReader = new CsvReader (aCsvFile, aStreamReader);

            for (;;)
            {
                WalletObject aObject = this.OnCreateObject ();
                // bEnsureNewOID is passed through to each record read. The history load sets it to
                // true.
                if (!aObject.ReadRecord (aCsvReader, bEnsureNewOID))
                    break;

                this.Objects.InternalInsertObject (aObject);
            }

            aCsvReader.Close ();
        }
        


        /// <summary>
        /// A folder without a table GUID is not persisted.
        /// </summary>
        public virtual void SaveTable ()
        {
            if (m_sTableGUID != null && m_sTableGUID != "")
            {
                Stream aStream = m_aWallet.OpenWrite (m_sTableGUID, true);
                try
                {
                    this.SaveTable (aStream);
                }
                finally
                {
                    aStream.Close ();
                }
            }
        }

        /// <summary>
        /// Writes every object as one record. The writer is flushed before it is closed.
        /// </summary>
        internal void SaveTable (Stream aStream)
        {
            CsvFile aCsvFile = new CsvFile ();
            aCsvFile.Asv = true;

            StreamWriter aStreamWriter = new StreamWriter (aStream, Encoding.UTF8);
            CsvWriter aCsvWriter = new CsvWriter (aCsvFile, aStreamWriter);

            foreach (WalletObject aObject in this.Objects)
            {
                aObject.WriteRecord (aCsvWriter);
            }

            aCsvWriter.Flush ();
            aCsvWriter.Close ();
        }

        internal void DeleteTable ()
        {
            if (m_sTableGUID != null && m_sTableGUID != "")
            {
                m_aWallet.Delete (m_sTableGUID);
            }
        }


        /// <summary>
        /// Mirrors the column order read by the CsvRecord constructor.
        /// </summary>
        internal void FillRecord (CsvRecord aFolderRecord)
        {
            aFolderRecord[0] = m_nOID.ToString ();
            aFolderRecord[1] = m_nParentOID.ToString (CultureInfo.InvariantCulture);
            aFolderRecord[2] = m_sName;
            aFolderRecord[3] = m_sIconName;
            aFolderRecord[4] = ((int) m_nObjectType).ToString ();
            aFolderRecord[5] = m_sSchemaGUID;
            aFolderRecord[6] = m_sTableGUID;
        }

        /// <summary>
        /// Marks the folder list dirty without writing it, so the caller must call
        /// Wallet.FlushFolders afterwards.
        /// </summary>
        internal void SetParentOID (int nParentOID)
        {
            m_nParentOID = nParentOID;
            m_aFolders.SetDirty ();
        }

        internal void SetTableGUID (string sTableGUID)
        {
            m_sTableGUID = sTableGUID;
            m_aFolders.SetDirty ();
        }


        //
        // private Methoden
        //

        private void _Save ()
        {
            // The search folder (OID 2) is transient, so changing it never rewrites the folder
            // list.
            if (this.m_nOID != 2)
            {
                m_aFolders.SetDirty ();
                m_aWallet.FlushFolders ();
            }
        }

        private string _CreateUniqueName (string sBaseName)
        {
            string sName = sBaseName;
            int nCounter = 1;

            while (!this._IsUniqueName (sName))
            {
                nCounter++;
                sName = sBaseName + " " + nCounter.ToString ();
            }

            return sName;
        }

        /// <summary>
        /// Names are compared case-sensitively against direct subfolders and this folder's objects.
        /// </summary>
        private bool _IsUniqueName (string sName)
        {
            WalletFolder[] aFolders = m_aFolders.GetAllSubFolders (m_nOID);
            foreach (WalletFolder aFolder in aFolders)
            {
                if (aFolder.Name == sName)
                {
                    return false;
                }
            }

            WalletObjects aObjects = this.Objects;
            if (aObjects != null)
            {
                foreach (WalletObject aObject in aObjects)
                {
                    if (aObject.Name == sName)
                    {
                        return false;
                    }
                }
            }

            return true;
        }


        public override string ToString()
        {
            // A folder "Notes" with OID 17 prints as "Notes (17)".
            return this.Name + " (" + this.OID.ToString() + ")";
        }
    }
}
