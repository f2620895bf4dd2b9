/*
 * Represents one wallet kept in a SubFile. Its folder tree lives in WalletFolders and is written
 * to the encrypted "_Folders" stream. Schema XML and each folder's record table are separate
 * streams, which folders reach through OpenRead and OpenWrite. Four folder OIDs are fixed: 0 root,
 * 1 history, 2 search and 3 categories. The last three are built on demand with ParentOID -1.
 * History is kept outside the SubFile in a ".history" file under the model's history path, and
 * each Visit call rewrites it. Schema lookups try the model first and fall back to a per-wallet
 * cache filled from the wallet's own streams.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using Quatetec.AppBase;
using Quatetec.SubFileSystem;
using Quatetec.Csv;
using Quatetec.Util;


namespace Quatetec.SubWallet.Model
{
    public class Wallet
    {
        //
        // construction
        //

        protected WalletModel     m_aModel;
        private   SubFile         m_aSubFile;
        protected Hashtable       m_vaIcons;
        /// <summary>
        /// Schemas loaded from or saved to this wallet's streams, keyed by schema GUID. _GetSchema
        /// and SaveSchema fill it.
        /// </summary>
        protected Hashtable       m_vaSchemas;
        protected WalletFolders   m_aFolders;
        protected WalletFolder    m_aRootFolder;
        /// <summary>
        /// Stays null until _ProcureHistoryFolder builds it, so GetFolder(1) returns null before
        /// the first HistoryFolder access or Visit.
        /// </summary>
        private   WalletLinkFolder m_aHistoryFolder;
        /// <summary>
        /// Full path of the history file, fixed when the history folder is first built.
        /// </summary>
        private   string          m_sHistoryFolderPath;
        private   WalletFolder    m_aCategoriesFolder;
        /// <summary>
        /// Built on first use by SearchFolder or Search. GetObject and GetIObject look here after
        /// checking m_aFolders.
        /// </summary>
        private   WalletLinkFolder m_aSearchFolder;
        private   string          m_sLastSearchPattern;


        public Wallet ()
        {
        }

        /// <summary>
        /// Sets up empty caches and the folder list but no root folder, so a caller must set
        /// m_aRootFolder afterwards, as CreateWallet does.
        /// </summary>
        private Wallet (WalletModel aModel, SubFile aSubFile)
        {
            this.m_aModel = aModel;
            this.m_aSubFile = aSubFile;
            this.m_vaIcons = new Hashtable ();
            this.m_vaSchemas = new Hashtable ();
            this.m_aFolders = new WalletFolders (aModel, this);
        }

        public static Wallet CreateWallet (WalletModel aModel, SubFile aSubFile, string sName)
        {
            Wallet aWallet = new Wallet (aModel, aSubFile);
            // The root goes through m_aFolders.Create with the fixed OID 0 and parent -1, so it
            // becomes part of the persisted folder list.
            aWallet.m_aRootFolder = aWallet._CreateRootFolder (sName);
            // Writes "_Folders" only if creating the root left the folder list dirty.
            aWallet.FlushFolders ();
            return aWallet;
        }

        public WalletModel Model
        {
            get { return this.m_aModel; }
        }

        public WalletFolders Folders
        {
            get { return this.m_aFolders; }
        }

        public WalletFolder RootFolder
        {
            get { return this.m_aRootFolder; }
        }

        public WalletLinkFolder HistoryFolder
        {
            get { return this._ProcureHistoryFolder (); }
        }

        public WalletFolder CategoriesFolder
        {
            get { return this._ProcureCategoriesFolder (); }
        }

        public WalletLinkFolder SearchFolder
        {
            get
            {
                if (m_aSearchFolder == null)
                {
                    m_aSearchFolder = _CreateSearchFolder ();
                }
                return this.m_aSearchFolder;
            }
        }


        /// <summary>
        /// Adds one top-level folder for each model schema that has a non-empty PresetName, plus
        /// one text-notes folder. The folder list is flushed once at the end rather than after each
        /// Create.
        /// </summary>
        public void CreateDefaultContent ()
        {
            WalletFolderInfo aFolderInfo;

            foreach (WalletSchema aSchema in this.m_aModel.Schemas)
            {
                if (aSchema.PresetName != null && aSchema.PresetName != "")
                {
                    aFolderInfo = aSchema.GetFolderInfo ();
                    aFolderInfo.Name = aSchema.PresetName;
                    // ParentOID 0 places the folder directly under the root.
                    aFolderInfo.ParentOID = 0;
                    this.m_aFolders.Create (aFolderInfo);
                }
            }

            aFolderInfo = new WalletFolderInfo ();
            aFolderInfo.Name = TxtImpl.Get ("Wallet_TextNotes");
            aFolderInfo.ObjectType = WalletObjectType.TextNotes;
            aFolderInfo.ParentOID = 0;

            this.m_aFolders.Create (aFolderInfo);

            this.FlushFolders ();
        }


        //
        // folder access (beim Model abfragen)
        //

        public WalletFolder GetFolder (int nOID)
        {
            // -1 is the parent OID of the root and the special folders, so it resolves to no
            // folder.
            if (nOID == -1)
                return null;

            // Special OIDs map to fields; a special folder that has not been built yet yields
            // null. Every other OID is looked up in the folder list.
            switch (nOID)
            {
                case 0: return this.m_aRootFolder;
                case 1: return this.m_aHistoryFolder;
                case 3: return this.m_aCategoriesFolder;
                case 2: return this.m_aSearchFolder;
                default: return this.m_aFolders.GetFolder (nOID);
            }
        }


        //
        // object access (von Folder abfragen)
        //

        public WalletObject GetObject (int nOID)
        {
            if (nOID == -1)
                return null;

            WalletObject aResult;

            // Plain folders of type Folder return null from Objects and are skipped. The first
            // folder that holds the OID wins.
            foreach (WalletFolder aFolder in this.m_aFolders)
            {
                WalletObjects aObjects = aFolder.Objects;
                if (aObjects != null)
                {
                    aResult = aObjects.GetObject (nOID);
                    if (aResult != null)
                        return aResult;
                }
            }

            // The search folder is checked separately from the folder loop. Its link objects can
            // then be resolved by OID too.
            if (this.m_aSearchFolder != null)
            {
                aResult = this.m_aSearchFolder.Objects.GetObject (nOID);
                if (aResult != null)
                    return aResult;
            }

            return null;
        }

        /// <summary>
        /// Unlike GetObject, this also finds subfolders, because WalletFolder.GetIObject checks
        /// subfolders before objects. There is no -1 shortcut here.
        /// </summary>
        public IWalletObject GetIObject (int nOID)
        {
            IWalletObject aResult = null;

            foreach (WalletFolder aFolder in this.m_aFolders)
            {
                aResult = aFolder.GetIObject (nOID);
                if (aResult != null)
                    return aResult;
            }

            if (this.m_aSearchFolder != null)
            {
                aResult = this.m_aSearchFolder.GetIObject (nOID);
                if (aResult != null)
                    return aResult;
            }

            return null;
        }


        //
        // verschiedene Methoden
        //

        public WalletLinkFolder Search (string sSearchPattern)
        {
            // The search folder is reused, so each search first clears the links left by the
            // previous one.
            if (this.m_aSearchFolder == null)
            {
                this.m_aSearchFolder = _CreateSearchFolder ();
            }
            else
            {
                this.m_aSearchFolder.DeleteAllObjects ();
            }

            // With pattern "tax", the name becomes the localized search name followed by " (tax)".
            // Renaming OID 2 does not rewrite the folder list, because _Save skips that OID.
            string sFolderName = TxtImpl.Get ("folderfragment_searchfoldername");
            if (sSearchPattern != null && sSearchPattern != "")
            {
                sFolderName += " (" + sSearchPattern + ")";
            }
            this.m_aSearchFolder.Name = sFolderName;

            this.m_sLastSearchPattern = sSearchPattern;

            // A null or empty pattern leaves the search folder empty.
            if (sSearchPattern != null && sSearchPattern != "")
            {
                // Deep search starts at the root. Each hit is added as a link whose TargetOID is
                // the hit's OID, not as a copy.
                WalletObject[] actResult = this.m_aRootFolder.FindObjects (sSearchPattern, true);

                foreach (WalletObject aObject in actResult)
                {
                    WalletLinkObject aLinkObject = (WalletLinkObject)this.m_aSearchFolder.CreateObject ();
                    aLinkObject.TargetOID = aObject.OID;
                    this.m_aSearchFolder.Objects.InsertObject (aLinkObject);
                }
            }

            return this.m_aSearchFolder;
        }

        /// <summary>
        /// Records a visit in the history folder: it refreshes or adds a link to the target, trims
        /// the history to 20 entries and rewrites the history file.
        /// </summary>
        public void Visit (WalletObject aObject)
        {
            if (this.m_aHistoryFolder == null)
            {
                this._ProcureHistoryFolder ();
            }

            // Visiting a link records its target, so the history always points at the real object
            // rather than at another link.
            int nLinkOID = aObject.OID;
            if (aObject.ObjectType == WalletObjectType.Link)
                nLinkOID = ((WalletLinkObject) aObject).TargetOID;

            WalletObject[] aObjects = this.m_aHistoryFolder.GetAllObjects (false);

            WalletLinkObject aHistoryLink = null;

            // Each history entry is cast to WalletLinkObject. An existing entry for the same
            // target only has its visit stamp updated.
            foreach (WalletLinkObject aObjectLink in aObjects)
            {
                if (aObjectLink.TargetOID == nLinkOID)
                {
                    aHistoryLink = aObjectLink;
                    aHistoryLink.Visit ();
                    break;
                }
            }

            if (aHistoryLink == null)
            {
                // A new entry goes in through InternalInsertObject, and the history is then saved
                // to its file rather than through a folder table.
                aHistoryLink = (WalletLinkObject) this.m_aHistoryFolder.CreateObject ();
                aHistoryLink.TargetOID = nLinkOID;
                this.m_aHistoryFolder.Objects.InternalInsertObject (aHistoryLink);
            }

            // Removes least recently used entries one at a time until at most 20 remain. One new
            // entry normally means one removal.
            while (m_aHistoryFolder.Objects.Count > 20)
            {
                int nOIDToDelete = this.m_aHistoryFolder.FindLeastRecentlyUsed ();
                this.m_aHistoryFolder.Objects.InternalRemoveObject (nOIDToDelete);
            }

            this._SaveHistory ();
        }

        public WalletSchema GetSchema (string sSchemaGUID)
        {
            // Model schemas take priority. The wallet's own streams are only consulted for GUIDs
            // the model does not know.
            WalletSchema aSchema = this.m_aModel.Schemas.GetSchema (sSchemaGUID);
            if (aSchema == null)
            {
                aSchema = this._GetSchema (sSchemaGUID);
            }
            return aSchema;
        }

        public WalletSchema[] GetAllSchemas ()
        {
            // Merges the wallet's own schemas with the model's, keyed by GUID, and returns them
            // sorted by name.
            WalletSchema[] aModelSchemas = this.m_aModel.Schemas.GetSchemas ();
            WalletSchema[] aWalletSchemas = this._GetAllSchemas ();

            Hashtable aHash = new Hashtable ();
                        
            foreach (WalletSchema aSchema in aWalletSchemas)
            {
                aHash[aSchema.SchemaGUID] = aSchema;
            }
            // Model schemas are inserted second, so they overwrite a wallet schema with the same
            // GUID.
            foreach (WalletSchema aSchema in aModelSchemas)
            {
                aHash[aSchema.SchemaGUID] = aSchema;
            }

            WalletSchema[] aResult = new WalletSchema[aHash.Count];
            aHash.Values.CopyTo(aResult, 0);

            Array.Sort (aResult, 0, aResult.Length, new SchemaNameComparer ());

            return aResult;
        }


        /// <summary>
        /// Caches the schema and writes it as XML to an encrypted stream named by its GUID,
        /// replacing that stream's content.
        /// </summary>
        internal void SaveSchema (WalletSchema aSchema)
        {
            string sSchemaGUID = aSchema.SchemaGUID;
            this.m_vaSchemas[sSchemaGUID] = aSchema;

            Stream aStream = this.OpenWrite (sSchemaGUID, true);
            XmlTextWriter aXmlWriter = new XmlTextWriter (aStream, null);
            try
            {
                aSchema.WriteXml (aXmlWriter);
            }
            finally
            {
                // The writer is closed before the stream it writes into.
                aXmlWriter.Close ();
                aStream.Close ();
            }
        }


        /// <summary>
        /// Returns null when no entry with that name exists, and callers test for that.
        /// </summary>
        internal Stream OpenRead (string sStreamName)
        {
            SubDirEntry aEntry = this.m_aSubFile.RootDir.GetEntry (sStreamName);
            if (aEntry == null)
            {
                return null;
            }
            
            return aEntry.OpenRead ();
        }

        internal Stream OpenWrite (string sStreamName, bool fEncrypted)
        {
            SubDirEntry aEntry = this.m_aSubFile.RootDir.GetEntry (sStreamName);
            if (aEntry == null)
            {
                // The encryption flag only applies when the entry is created. An existing entry is
                // opened as it is.
                SubDirEntryFlags nFlags = fEncrypted ? SubDirEntryFlags.Encrypted : SubDirEntryFlags.None;
                aEntry = this.m_aSubFile.RootDir.CreateEntry (sStreamName, nFlags);
            }

            return aEntry.OpenWrite ();
        }

        internal void Delete (string sStreamName)
        {
            this.m_aSubFile.RootDir.DeleteEntry (sStreamName);
        }



        /// <summary>
        /// Writes the folder list only when it is dirty, so repeated calls without changes do no
        /// I/O.
        /// </summary>
        public void FlushFolders()
        {
            if (this.m_aFolders.IsDirty)
            {
                this._SaveFolders();
            }
        }


        //
        // private Methoden
        //

        private WalletFolder _CreateRootFolder (string sName)
        {
            // The root uses the fixed OID 0 and parent -1, which WalletFolder's CSV constructor
            // also enforces when reloading.
            WalletFolderInfo aFolderInfo = new WalletFolderInfo ();
            aFolderInfo.Name = sName;
            aFolderInfo.IconName = "Wallet.ico";
            aFolderInfo.ObjectType = WalletObjectType.Folder;
            aFolderInfo.OID = 0;
            aFolderInfo.ParentOID = -1;

            return this.m_aFolders.Create (aFolderInfo);
        }

        /// <summary>
        /// The search folder uses OID 2. It is built directly as a WalletLinkFolder rather than
        /// through m_aFolders.Create.
        /// </summary>
        private WalletLinkFolder _CreateSearchFolder ()
        {
            WalletFolderInfo aSearchFolderInfo = new WalletFolderInfo ();
            aSearchFolderInfo.Name = TxtImpl.Get ("folderfragment_searchfoldername");
            aSearchFolderInfo.IconName = "Search.ico";
            aSearchFolderInfo.ObjectType = WalletObjectType.Links;
            aSearchFolderInfo.OID = 2;
            aSearchFolderInfo.ParentOID = -1;
            return new WalletLinkFolder (this, aSearchFolderInfo);
        }

        private WalletLinkFolder _ProcureHistoryFolder()
        {
            // Returns null while the model has no history path. Otherwise the folder is built once
            // and loaded from its file.
            if (m_aHistoryFolder == null     
                && m_aModel.HistoryFolderPath != null)
            {
                WalletFolderInfo aHistoryFolderInfo = new WalletFolderInfo ();
                aHistoryFolderInfo.Name = TxtImpl.Get ("folderfragment_historyfoldername");
                aHistoryFolderInfo.IconName = "History.ico";
                aHistoryFolderInfo.ObjectType = WalletObjectType.Links;
                aHistoryFolderInfo.OID = 1;
                aHistoryFolderInfo.ParentOID = -1;
                this.m_aHistoryFolder = new WalletLinkFolder (this, aHistoryFolderInfo);


                if (this.m_aSubFile != null)
                {
                    // For a wallet backed by a SubFile, the history file is named after the
                    // SubFile's GUID, for example "<guid>.history" under the history path.
                    m_sHistoryFolderPath = Path.Combine (m_aModel.HistoryFolderPath, m_aSubFile.FileGuid.ToString()+".history");
                    this._LoadHistory ();
                }
                else
                {   //keychain
                    // Without a SubFile the wallet is treated as a KeychainWallet, and the
                    // keychain's name becomes the history file name.
                    m_sHistoryFolderPath = Path.Combine (m_aModel.HistoryFolderPath, ((KeychainWallet) this).Keychain.Name+".history");
                    this._LoadHistory ();
                }
            }

            return m_aHistoryFolder;
        }

        private WalletFolder _ProcureCategoriesFolder()
        {
            // The categories folder is created once with OID 3, and folders whose parent OID is 3
            // list their content through it.
            if (this.m_aCategoriesFolder == null)
            {
                WalletFolderInfo aCategoriesFolderInfo = new WalletFolderInfo ();
                aCategoriesFolderInfo.Name = TxtImpl.Get ("folderfragment_categoriesfoldername");
                aCategoriesFolderInfo.IconName = "Categories.ico";
                aCategoriesFolderInfo.ObjectType = WalletObjectType.Links;
                aCategoriesFolderInfo.OID = 3;
                aCategoriesFolderInfo.ParentOID = -1;
                this.m_aCategoriesFolder = new WalletLinkFolder(this, aCategoriesFolderInfo);
            }

            // For keychain wallets, categories are reloaded on every access of CategoriesFolder,
            // not only when the folder is first built.
            if (m_aSubFile == null)
            {   //keychain
                ((KeychainWallet) this).LoadCategories ();
            }

            return this.m_aCategoriesFolder;
        }

        /// <summary>
        /// Serializes the whole folder list into the encrypted "_Folders" stream.
        /// </summary>
        private void _SaveFolders()
        {
            Stream aStream = this.OpenWrite ("_Folders", true);

            try
            {
                this.m_aFolders.Write (aStream);
            }
            finally
            {
                aStream.Close ();
            }
        }

        /// <summary>
        /// A missing history file leaves the history empty. Passing true lets loaded entries
        /// receive new OIDs, and any read or parse exception is ignored.
        /// </summary>
        private void _LoadHistory ()
        {
            try
            {
                if (File.Exists (m_sHistoryFolderPath))
                {
                    using (Stream aHistoryInStream = File.OpenRead (m_sHistoryFolderPath))
                    {
                        this.m_aHistoryFolder.LoadTable (aHistoryInStream, true);
                    }
                }
            }
            catch (Exception)
            {
                // Doof, passiert eben manchmal.
            }
        }

        private void _SaveHistory ()
        {
            try
            {
                // File.Create replaces any existing history file with the current contents.
                using (Stream aHistoryOutStream = File.Create (m_sHistoryFolderPath))
                {
                    this.m_aHistoryFolder.SaveTable (aHistoryOutStream);
                }
            }
            catch (Exception)
            {
                // Doof, passiert eben manchmal.
            }
        }


        /// <summary>
        /// Loads into the cache every schema referenced by a folder, then returns everything
        /// cached, including schemas that were only saved through SaveSchema.
        /// </summary>
        private WalletSchema[] _GetAllSchemas ()
        {
            foreach (WalletFolder aFolder in this.m_aFolders)
            {
                string sSchemaGUID = aFolder.SchemaGUID;
                if (sSchemaGUID != null && sSchemaGUID != "")
                {
                    _GetSchema (sSchemaGUID);
                }
            }

            WalletSchema[] aSchemas = new WalletSchema [this.m_vaSchemas.Count];
            this.m_vaSchemas.Values.CopyTo (aSchemas, 0);
            return aSchemas;
        }

        /// <summary>
        /// A schema that cannot be loaded is not cached, so a later call tries the stream again.
        /// </summary>
        private WalletSchema _GetSchema (string sSchemaGUID)
        {
            WalletSchema aSchema = (WalletSchema) this.m_vaSchemas[sSchemaGUID];
            if (aSchema == null)
            {
                aSchema = this._LoadSchema (sSchemaGUID);
                if (aSchema != null)
                {
                    m_vaSchemas[sSchemaGUID] = aSchema;
                }
            }

            return aSchema;
        }

        private WalletSchema _LoadSchema (string sSchemaGUID)
        {
            Stream aStream = this.OpenRead (sSchemaGUID);
            if (aStream == null)
            {
                return null;
            }

            XmlTextReader xmlReader = new XmlTextReader (aStream);
            // With no resolver, external references in the schema XML are not fetched.
            xmlReader.XmlResolver = null;
            WalletSchema aSchema = new WalletSchema ();

            // A parse failure yields null, just like a missing stream. The reader and stream are
            // still closed below.
            try
            {
                aSchema.ReadXml (xmlReader);
            }
            catch (Exception)
            {
                // Man kann nichts machen.
                aSchema = null;
            }

            xmlReader.Close ();
            aStream.Close ();

            return aSchema;
        }


        /// <summary>
        /// Orders schemas by Name using string.CompareTo, which compares by the current culture.
        /// </summary>
        private class SchemaNameComparer : IComparer
        {
            int IComparer.Compare (Object x, Object y) 
            {
                return ((WalletSchema) x).Name.CompareTo (((WalletSchema) y).Name);
            }
        }
    }
}
