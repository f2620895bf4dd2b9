/*
 * Holds one folder's objects in a list ordered by OID, and keeps each object's back-reference to
 * the collection in step with membership. The public InsertObject and DeleteObject change the list
 * and then store the owning folder's table. The Internal methods change only the list and leave
 * saving to the caller. DeleteAllObjects notifies and detaches every object, then deletes the
 * folder's table instead of saving it.
 */
using System;
using System.Collections;

namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// Ordered collection of WalletObject.
/// </summary>
public sealed class WalletObjects : ICollection
{
    // Members
    WalletFolder   m_aFolder;  // owner
    /// <summary>
    /// Sorted ascending by OID; the early exit in _Find depends on that order.
    /// </summary>
    ArrayList   m_vObjects;

    // Methods
    //----------------------------------------------------------------------------
    internal WalletObjects(WalletFolder aFolder)
    {
        m_aFolder = aFolder;
        m_vObjects = new ArrayList();
    }

    //----------------------------------------------------------------------------
    public int Count
    {
        get { return m_vObjects.Count; }
    }

    //----------------------------------------------------------------------------
    public WalletObject GetObject(int nOID)
    {
        int nIndex = _Find(nOID);
        if(nIndex >= 0)
        {
            return (WalletObject)m_vObjects[nIndex];
        }
        return null;
    }
    //----------------------------------------------------------------------------
    /// <summary>
    /// Inserts the object, stores it and returns the affected index.
    /// </summary>
    public int InsertObject(WalletObject aObject)
    {
        // InternalInsertObject replaces an object that has the same OID instead of adding a second
        // one.
        int nIndex = InternalInsertObject(aObject);
        m_aFolder.SaveTable();
        return nIndex;
    }
    //----------------------------------------------------------------------------
    /// <summary>
    /// Deletes the object with the given OID, stores the table and returns tru, if successful.
    /// </summary>
    public bool DeleteObject(int nOID)
    {
        WalletObject aObjectToRemove = InternalRemoveObject(nOID);
        // An unknown OID returns false and saves nothing. OnDeleteObject runs only after the
        // object has left the list.
        if(aObjectToRemove != null)
        {
            aObjectToRemove.OnDeleteObject();
            m_aFolder.SaveTable();
            return true;
        }
        return false;
    }
    //----------------------------------------------------------------------------
    public void DeleteAllObjects()
    {
        // Detaching stops later edits to the removed objects from saving this folder's table. The
        // list is cleared after the loop, because clearing it during foreach would break the
        // enumeration.
        foreach(WalletObject aObjectToRemove in m_vObjects)
        {
            aObjectToRemove.OnDeleteObject();
            aObjectToRemove.SetObjectsCollection(null);
        }
        m_vObjects.Clear();
        m_aFolder.DeleteTable();
    }
    //----------------------------------------------------------------------------
    public WalletObject this[int nIndex]
    {
        get 
        {
            // An index out of range returns null rather than throwing.
            if(nIndex >= 0 && nIndex < m_vObjects.Count)
            {
                return (WalletObject)m_vObjects[nIndex];
            }
            return null;
        }
    }
    //----------------------------------------------------------------------------
    public void CopyTo(Array vArray, int nIndex)
    {
        m_vObjects.CopyTo(vArray, nIndex);
    }

    //----------------------------------------------------------------------------
    public IEnumerator GetEnumerator()
    {
        return m_vObjects.GetEnumerator();
    }
    //----------------------------------------------------------------------------
    object ICollection.SyncRoot
    {
        get { return m_vObjects.SyncRoot; }
    }
    //----------------------------------------------------------------------------
    bool ICollection.IsSynchronized
    {
        get { return m_vObjects.IsSynchronized; }
    }
    //----------------------------------------------------------------------------
    internal int InternalInsertObject(WalletObject aObject)
    {
        // _Find gives the complement of the insertion point for a new OID, so the list stays
        // ordered by OID; an object with an OID already there replaces that entry.
        int nIndex = _Find(aObject.OID);
        if(nIndex < 0)
        {
            nIndex = ~nIndex;
            m_vObjects.Insert(nIndex, aObject);
        }
        else
        {
            m_vObjects[nIndex] = aObject;
        }
        // The back-reference lets the object's _Save store this folder's table.
        aObject.SetObjectsCollection(this);
        return nIndex;
    }
    //----------------------------------------------------------------------------
    internal WalletObject InternalRemoveObject(int nOID)
    {
        int nIndex = _Find(nOID);
        if(nIndex >= 0)
        {
            return InternalRemoveAt(nIndex);
        }
        return null;
    }
    //----------------------------------------------------------------------------
    internal WalletObject InternalRemoveAt(int nIndex)
    {
        // An invalid index returns null and leaves the list unchanged.
        if(nIndex < 0 || nIndex >= m_vObjects.Count)
        {
            return null;
        }
        WalletObject aObject = (WalletObject)m_vObjects[nIndex];
        m_vObjects.RemoveAt(nIndex);
        // Once detached, the object's later edits no longer save the folder's table.
        aObject.SetObjectsCollection(null);
        return aObject;
    }
    //----------------------------------------------------------------------------
    private int _Find(int nOID)
    {
        // The list is ordered by OID; a missing OID gives the complement of its insertion point.
        for(int i = 0; i < m_vObjects.Count; i++)
        {
            // With OIDs 10, 20 and 30: looking up 20 returns 1; looking up 25 stops at i = 2 and
            // returns ~2 (-3); looking up 40 finishes the loop and returns ~3 (-4).
            int nObjectOID = ((WalletObject)m_vObjects[i]).OID;
            if(nObjectOID == nOID)
            {
                return i;
            }
            if(nObjectOID > nOID)
            {
                return ~i;
            }
        }
        return ~m_vObjects.Count;
    }

}
//--------------------------------------------------------------------------------
} // namespace
