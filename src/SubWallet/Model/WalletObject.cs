/*
 * Base for every object stored as a row of a folder's CSV table. Each instance wraps one CsvRecord
 * whose columns 0 to 4 hold the OID, update stamp, name, icon name and notes. Every change made
 * through the indexer or the Name, IconName and Notes setters goes through _Update. _Update stamps
 * the object and asks the folder to save its table, unless BeginUpdate calls are still pending.
 * Saving only happens while a WalletObjects collection is attached. The two comparers order
 * objects by OID for binary search and by name ignoring case.
 */
using System;
using System.Collections;

using Quatetec.Csv;
using Quatetec.SubFileSystem;
using Quatetec.Util;

namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// Abstract base class for all viewable and editable wallet objects.
/// Wraps an entry in a wallet table that was seperatly loaded into the WalletModel.
/// </summary>
public abstract class WalletObject : IWalletObject
{
    // Members
    protected WalletFolder      m_aFolder;
    protected WalletObjectType  m_nObjectType;
    protected CsvRecord       m_aCsvRecord;

    /// <summary>
    /// -1 means no OID has been assigned yet; the OID getter assigns one on first read.
    /// </summary>
    protected int               m_nOID;
    protected int               m_nUpdateStamp;
    /// <summary>
    /// Counts pending BeginUpdate calls; saving resumes only when the count is back at 0.
    /// </summary>
    protected int               m_nSuspendUpdateCount;
    protected bool              m_fDirty;
    
    /// <summary>
    /// WalletObjects sets this when the object is inserted and clears it when the object is
    /// removed. While it is null, _Save only refreshes the stamp.
    /// </summary>
    private WalletObjects       m_aObjectsCollection;

    // Methods

    //----------------------------------------------------------------------------
    protected WalletObject()
    {
    }
        
    //----------------------------------------------------------------------------
    protected WalletObject(WalletFolder aFolder, WalletObjectType nObjectType)
    {
        m_aFolder           = aFolder;
        m_nObjectType       = nObjectType;
        // The record is built on the folder's table, so its columns are the ones that table
        // defines.
        m_aCsvRecord      = new CsvRecord(aFolder.GetCsvTable());
        m_nOID              = -1;
        // A new object counts as unsaved until it is read or written.
        m_fDirty            = true;
    }

    //----------------------------------------------------------------------------
    public WalletFolder Folder
    {
        get { return m_aFolder; }
    }

    //----------------------------------------------------------------------------
    /// <summary>
    /// Use for storing multiple values in one shot (e.g. during import).
    /// </summary>
    public void BeginUpdate()
    {
        m_nSuspendUpdateCount++;
    }
    
    //----------------------------------------------------------------------------
    /// <summary>
    /// Use for storing multiple values in one shot (e.g. during import).
    /// </summary>
    public void EndUpdate()
    {
        // Example: call BeginUpdate twice, set Name, then call EndUpdate; the count is 1 and
        // nothing is saved. The second EndUpdate brings the count to 0 with the dirty flag set, so
        // one _Save covers every change. A clean object is not saved at all.
        if(--m_nSuspendUpdateCount == 0 && m_fDirty)
        {
            _Save();
        }
    }

    //----------------------------------------------------------------------------
    public virtual string this[string sColName]
    {
        get
        {
            return m_aCsvRecord[sColName];
        }
        set
        {
            // The value is saved at once unless an update is suspended; SetValueWithoutSaving
            // changes a column without saving.
            m_aCsvRecord[sColName] = value;
            _Update();
        }
    }
    //----------------------------------------------------------------------------
    public virtual WalletObjectType ObjectType
    {
        get
        {
            return m_nObjectType;
        }
    }
    //----------------------------------------------------------------------------
    public virtual int OID
    {
        get
        {
            // The first read draws from the shared OID counter, so a new object gets its OID when,
            // for example, a collection's _Find first reads it.
            if(m_nOID == -1)
            {
                m_nOID = WalletModel.GenerateOID();
            }
            return m_nOID;
        }
    }
    //----------------------------------------------------------------------------
    public virtual int UpdateStamp
    {
        get { return m_nUpdateStamp; }
    }
    //----------------------------------------------------------------------------
    public virtual string Name
    {
        // Name, IconName and Notes use the fixed indexes 2, 3 and 4, because ReadRecord and
        // WriteRecord use 0 and 1 for the OID and the stamp.
        get { return m_aCsvRecord[2]; }
        set
        {
            m_aCsvRecord[2] = value;
            _Update();
        }   
    }
    //----------------------------------------------------------------------------
    public virtual string IconName
    {
        get { return m_aCsvRecord[3]; }
        set
        {
            m_aCsvRecord[3] = value;
            _Update();
        }   
    }
    //----------------------------------------------------------------------------
    public virtual string Notes
    {
        get { return m_aCsvRecord[4]; }
        set
        {
            m_aCsvRecord[4] = value;
            _Update();
        }   
    }
    //----------------------------------------------------------------------------
    public virtual WalletPreviewItem[] GetPreviewItems()
    {
        return null;
    }

    //----------------------------------------------------------------------------
    internal virtual void OnInitDefault()
    {
    }
    
    //----------------------------------------------------------------------------
    internal virtual void OnDeleteObject()
    {
    }
    
    //----------------------------------------------------------------------------
    internal virtual bool OnMatchSearchPattern(string sSearchPattern)
    {
        return false;
    }
    
    // Internally used functions
    //----------------------------------------------------------------------------
    /// <summary>
    /// Reads record from a csv-table. If record contains invalid OID, a unique new one is
    /// persisted with the object (per table).
    /// </summary>
    internal bool ReadRecord(CsvReader aCsvReader, bool bEnsureNewOID = false)
    {
        // When the reader returns 0, reading ends with false and m_nOID, the stamp and the dirty
        // flag stay as they were.
        if(aCsvReader.ReadRecord(m_aCsvRecord) == 0)
        {
            return false;
        }
        // An OID column that reads as -1 is replaced with a freshly generated OID.
        int nOID = TxtBase.TryParseInt32(m_aCsvRecord[0], -1);
        if (nOID == -1)
        {
            nOID = WalletModel.GenerateOID();
        }

        // prevent OID collision in case we are called during each 20ms tick
        if (bEnsureNewOID)
        {
            // A fresh OID from the shared counter, so it clashes neither with OIDs in use nor
            // with ones generated later.
            nOID = WalletModel.GenerateOID();
        }  

        m_nOID = nOID;

        // A negative or unparseable stamp becomes the current time stamp.
        int nUpdateStamp = TxtBase.TryParseInt32(m_aCsvRecord[1], -1);
        if (nUpdateStamp < 0)
        {
            nUpdateStamp = WalletModel.GenerateTimeStamp();
        }
        m_nUpdateStamp = nUpdateStamp;

        // A loaded object matches its row, so it is not dirty, even when an OID or a stamp was
        // generated above. WriteRecord stores those values the next time the object is written.
        m_fDirty = false;
        return true;
    }

    //----------------------------------------------------------------------------
    internal void WriteRecord(CsvWriter aCsvWriter)
    {
        // The current OID and UpdateStamp are copied into columns 0 and 1 before writing. Reading
        // OID here assigns one if it is still -1.
        m_aCsvRecord[0] = OID.ToString();
        m_aCsvRecord[1] = UpdateStamp.ToString();
        aCsvWriter.WriteRecord(m_aCsvRecord);
        m_fDirty = false;
    }

    //----------------------------------------------------------------------------
    internal void SetValueWithoutSaving(string sColName, string sValue)
    {
        // The record changes and is marked dirty, but nothing is stamped and the table is not
        // saved. WalletLinkObject.Visit relies on this.
        m_aCsvRecord[sColName] = sValue;
        m_fDirty = true;
    }

    //----------------------------------------------------------------------------
    internal void SetObjectsCollection(WalletObjects aObjectsCollection)
    {
        m_aObjectsCollection = aObjectsCollection;
    }
    //----------------------------------------------------------------------------
    protected void _Update()
    {
        m_fDirty = true;
        // Inside BeginUpdate and EndUpdate, the save waits until EndUpdate.
        if(m_nSuspendUpdateCount == 0)
        {
            _Save();
        }
    }

    //----------------------------------------------------------------------------
    private void _Save()
    {
        // The stamp is refreshed on every save attempt, even while the object is not in a
        // collection.
        m_nUpdateStamp = WalletModel.GenerateTimeStamp();
        if(m_aObjectsCollection != null)
        {
            m_aFolder.SaveTable();
        }
    }

    //----------------------------------------------------------------------------
    public override string ToString()
    {
        // Reading OID here can assign an OID to an object that had none.
        return this.Name + " (" + this.OID.ToString() + ")";
    }
    
    // URL Access
    //----------------------------------------------------------------------------
    public static string PrepareUrl(string sUrl)
    {
        if(sUrl == null)
        {
            return "";
        }
        if(!sUrl.StartsWith("http://") && !sUrl.StartsWith("https://") && !sUrl.StartsWith("ftp://"))
        {
            sUrl = "http://" + sUrl;
        }

        try
        {
            UriBuilder aUriBuilder = new UriBuilder(sUrl);
            string sHost = aUriBuilder.Host;
            sHost = new System.Globalization.IdnMapping().GetAscii(sHost);
            aUriBuilder.Host = sHost;
            return aUriBuilder.Uri.AbsoluteUri;
        }
        catch (Exception) 
        {
            return "invalid_url";
        }
    }
    
    //----------------------------------------------------------------------------
    public virtual string URL
    {
        get
        {
            // The URL comes from the record's Domain column.
            return PrepareUrl(this["Domain"]);
        }
    }
    //----------------------------------------------------------------------------
    public bool HasValidURL
    {
        get
        {
            string sUrl = URL;
            // True only when URL is neither empty, null nor the invalid_url marker.
            return (sUrl != "" && sUrl != null && sUrl != "invalid_url");
        }
    }
    //----------------------------------------------------------------------------
}

//--------------------------------------------------------------------------------
/// <summary>
/// Used to compare objects in ordered collections by OID.
/// </summary>
internal sealed class WalletObjectComparer : IComparer
{
    public static WalletObjectComparer Comparer = new WalletObjectComparer();

    /// <summary>
    /// Either side may be an IWalletObject or a boxed int, so a BinarySearch can compare stored
    /// objects against a bare OID; any other value fails the int cast. Callers use only the sign of
    /// the result: an object with OID 5 against 9 gives -4.
    /// </summary>
    public int Compare(object x, object y)
    {
        IWalletObject aObjectX = x as IWalletObject;
        int nOIDx = (aObjectX != null) ? aObjectX.OID : ((int)x);
        IWalletObject aObjectY = y as IWalletObject;
        int nOIDy = (aObjectY != null) ? aObjectY.OID : ((int)y);
        return nOIDx - nOIDy;
    }
}
//--------------------------------------------------------------------------------
/// <summary>
/// Used to compare objects in by name.
/// </summary>
internal sealed class WalletObjectNameComparer : IComparer
{
    public static WalletObjectNameComparer Comparer = new WalletObjectNameComparer();

    public int Compare(object x, object y)
    {
        IWalletObject aObjectX = x as IWalletObject;
        // A value that is not a wallet object is compared by its ToString text. string.Compare
        // with ignoreCase true treats "abc" and "ABC" as equal.
        string sNameX = (aObjectX != null) ? aObjectX.Name : x.ToString();
        IWalletObject aObjectY = y as IWalletObject;
        string sNameY = (aObjectY != null) ? aObjectY.Name : y.ToString();
        return string.Compare(sNameX, sNameY, true);
    }
}
} // namespace
