/*
 * Keeps every folder of a wallet in one list ordered by OID, so that lookups by OID can use a
 * binary search through WalletObjectComparer. Create builds a folder with WalletFolderFactory,
 * places it with _InsertFolder and then stores its schema. Delete empties a folder's objects
 * before taking the folder out of the list. The dirty flag is raised by _InsertFolder, Delete and
 * SetDirty, and only Write clears it; Write streams each folder as one CSV record. The IList and
 * ICollection members expose the list read-only, and each of them that would change it throws
 * NotSupportedException.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

using Quatetec.Csv;


namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// Collection holding all folders in the wallet.
/// </summary>
public class WalletFolders : IList
{
    // Members
    private WalletModel m_aModel;
    /// <summary>
    /// Sorted ascending by OID; _InsertFolder keeps that order and the BinarySearch in _Find
    /// depends on it.
    /// </summary>
    protected ArrayList m_vaFolders;
    protected Wallet    m_aWallet;
    /// <summary>
    /// Starts true, so a newly built collection counts as unsaved until the first Write.
    /// </summary>
    private bool        m_fDirty;
    
    // Methods
    //----------------------------------------------------------------------------
    public WalletFolders(WalletModel aModel, Wallet aWallet)
    {
        m_aModel = aModel;
        m_aWallet = aWallet;
        m_vaFolders = new ArrayList();
        m_fDirty = true;
    }
    //----------------------------------------------------------------------------
    public bool IsDirty
    {
        get { return m_fDirty; }
    }
    //----------------------------------------------------------------------------
    internal void SetDirty()
    {
      // Raises the same flag that _InsertFolder and Delete raise; only Write clears it again.
      m_fDirty = true;
    }
    //----------------------------------------------------------------------------
    public void RemoveAllCategoryFolders()
    {
        // Removes every folder whose ParentOID is 3, the same test
        // WalletModel.IsCategoriesSubFolder applies. Removing from an ArrayList inside foreach
        // invalidates the enumerator, so each pass removes one match, breaks out and restarts the
        // scan. The do-while ends after a pass that finds none, so three such folders take four
        // passes.
        Boolean fNoneFound;
        do
        {
            fNoneFound = true;
            foreach(WalletFolder folderToInspect in m_vaFolders)
            {
                if (folderToInspect.ParentOID == 3)
                {
                    m_vaFolders.Remove(folderToInspect);
                    fNoneFound = false;

                    break;
                }  // -> a category folder
            }  // -> loop over all category folders
        }
        while (fNoneFound == false);  // -> loop until no more category folders found
     }
    //----------------------------------------------------------------------------

    public WalletFolder[] GetAllSubFolders(int nParentOID)
    {
        ArrayList arrayList = new ArrayList();
    	for(int i = 0; i < m_vaFolders.Count; i++)
        {
			WalletFolder folder = (WalletFolder)m_vaFolders[i];
            // This is a linear scan rather than _Find, because the list is ordered by OID, not by
            // ParentOID. The folder with OID 0 is never returned, even when its ParentOID equals
            // nParentOID.
            if(folder.ParentOID == nParentOID && folder.OID != 0)
            {
				arrayList.Add(folder);
			}
		}
        // The result keeps the list's OID order, and it is an empty array when nothing matches.
        return (WalletFolder[])arrayList.ToArray(typeof(WalletFolder));
    }
    //----------------------------------------------------------------------------
    public WalletFolder Create(WalletFolderInfo aFolderInfo)
    {
        WalletFolder aFolder = WalletFolderFactory.CreateFolder(m_aWallet, aFolderInfo);
        // The factory may return null; then nothing is inserted and null is handed back to the
        // caller.
        if(aFolder != null)
        {
            // A folder whose ObjectType is anything other than Folder gets a freshly generated
            // table GUID before it is inserted.
            if (aFolder.ObjectType != WalletObjectType.Folder)
            {
                aFolder.SetTableGUID(WalletModel.GenerateGUID());
            }
            // A folder whose OID is already in the list replaces that entry rather than adding a
            // second one.
            _InsertFolder(aFolder);
            // save associated schema (for backward compatibility)
            string schemaGUID = aFolder.SchemaGUID;
            // SaveSchema runs only for a non-empty SchemaGUID that the model's Schemas can
            // resolve; otherwise nothing extra is stored.
            if (schemaGUID != null && schemaGUID != "")
            {
                // if the folder is associated with a user-defined schema, we save the schema to disk here
                WalletSchema schema = m_aModel.Schemas.GetSchema(schemaGUID);
                if (schema != null)
                {
                    m_aWallet.SaveSchema(schema);
                }
            }
        }
        return aFolder;
    }
    //----------------------------------------------------------------------------
    public void Delete(WalletFolder aFolder)
    {
        // The objects are deleted and ParentOID is set to -1 before the folder leaves the list.
        // The folder must be in this collection, because a negative _Find result passed to
        // RemoveAt throws ArgumentOutOfRangeException.
        aFolder.DeleteAllObjects();
        aFolder.SetParentOID(-1);
        int nIndex = _Find(aFolder.OID);
        m_vaFolders.RemoveAt(nIndex);
        m_fDirty = true;
    }
    //----------------------------------------------------------------------------
    public WalletFolder GetFolder(int nFolderOID)
    {
        int nIndex = _Find(nFolderOID);
        // A negative _Find result means the OID is absent.
        if(nIndex >= 0)
        {
            return (WalletFolder)m_vaFolders[nIndex];
        }
        return null;
    }
    //----------------------------------------------------------------------------
    internal void Write(Stream aStream)
    {
        // The writer is flushed rather than disposed, because disposing a StreamWriter would also
        // close aStream.
        StreamWriter sw = new StreamWriter(aStream, Encoding.UTF8);
        CsvWriter aWriter = new CsvWriter(new CsvFile { Asv = true }, sw);
        // One CsvRecord is built once and refilled by each folder's FillRecord before it is
        // written.
        CsvRecord aCsvRecord = new CsvRecord(7);
        foreach(WalletFolder aFolder in m_vaFolders)
        {
            aFolder.FillRecord(aCsvRecord);
            aWriter.WriteRecord(aCsvRecord);
        }
        // The CSV writer is flushed before the StreamWriter, so whatever either one holds reaches
        // aStream before the dirty flag is cleared.
        aWriter.Flush();
        sw.Flush();
        m_fDirty = false;
    }
    //----------------------------------------------------------------------------
    internal int _InsertFolder(WalletFolder aFolder)
    {
        int nIndex = _Find(aFolder.OID);
        if(nIndex < 0)
        {
            // Example: with OIDs 10, 20 and 30, inserting 25 makes BinarySearch return ~2 (-3).
            // Its complement is 2, so 25 lands between 20 and 30.
            nIndex = ~nIndex;
            m_vaFolders.Insert(nIndex, aFolder);
        }
        else
        {
            m_vaFolders[nIndex] = aFolder;
        }
        m_fDirty = true;
        return nIndex;
    }
    
    //----------------------------------------------------------------------------
    private int _Find(int nFolderOID)
    {
        // WalletObjectComparer accepts either a folder or a boxed int, so the bare OID can be the
        // search value. The result is the index when found, otherwise the negative complement of
        // the insertion point.
        return m_vaFolders.BinarySearch(0, m_vaFolders.Count, nFolderOID, WalletObjectComparer.Comparer);
    }

    // IList Members
    //----------------------------------------------------------------------------
    bool IList.IsReadOnly
    {
        // The list can only be changed through Create, Delete and RemoveAllCategoryFolders.
        get { return true; }
    }

    //----------------------------------------------------------------------------
    object IList.this[int nIndex]
    {
        get { return m_vaFolders[nIndex]; }
        set { throw new NotSupportedException(); }
    }

    //----------------------------------------------------------------------------
    void IList.RemoveAt(int nIndex)
    {
        throw new NotSupportedException();
    }

    //----------------------------------------------------------------------------
    void IList.Insert(int nIndex, object aObject)
    {
        throw new NotSupportedException();
    }

    //----------------------------------------------------------------------------
    void IList.Remove(object aObject)
    {
        throw new NotSupportedException();
    }

    //----------------------------------------------------------------------------
    bool IList.Contains(object aObject)
    {
        // Contains and IndexOf search linearly by object equality, not by OID.
        return m_vaFolders.Contains(aObject);
    }

    //----------------------------------------------------------------------------
    void IList.Clear()
    {
        throw new NotSupportedException();
    }

    //----------------------------------------------------------------------------
    int IList.IndexOf(object aObject)
    {
        return m_vaFolders.IndexOf(aObject);
    }

    //----------------------------------------------------------------------------
    int IList.Add(object aObject)
    {
        throw new NotSupportedException();
    }

    //----------------------------------------------------------------------------
    bool IList.IsFixedSize
    {
        get { return true; }
    }

    // ICollection Members
    //----------------------------------------------------------------------------
    int ICollection.Count
    {
        get { return m_vaFolders.Count; }
    }

    //----------------------------------------------------------------------------
    void ICollection.CopyTo(Array vArray, int nIndex)
    {
        m_vaFolders.CopyTo(vArray, nIndex);
    }

    //----------------------------------------------------------------------------
    object ICollection.SyncRoot
    {
        get { return m_vaFolders.SyncRoot; }
    }

    //----------------------------------------------------------------------------
    bool ICollection.IsSynchronized
    {
        get { return m_vaFolders.IsSynchronized; }
    }

    // IEnumerable Members
    //----------------------------------------------------------------------------
    IEnumerator IEnumerable.GetEnumerator()
    {
        return m_vaFolders.GetEnumerator();
    }
}
//--------------------------------------------------------------------------------
} // namespace
