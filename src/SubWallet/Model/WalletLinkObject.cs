/*
 * Represents a link whose own record holds a target OID and a visit stamp, plus an optional name,
 * icon and notes. The target is resolved lazily through the wallet's GetIObject and then cached.
 * Name, IconName and Notes fall back to the target's values when the link's own are empty, and
 * GetPreviewItems and URL come entirely from the target. Visit stamps are written without saving,
 * so visiting a link leaves its UpdateStamp and the stored table untouched.
 */
using Quatetec.Csv;
using Quatetec.SubFileSystem;
using Quatetec.Util;


namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// WalletObject of the type WalletObjectType.Link used as User Interface navigation objects or goto pages.
/// </summary>
public class WalletLinkObject : WalletObject
{
    // Members
    private IWalletObject m_aLinkTarget;

    // Methods
    //----------------------------------------------------------------------------
    public WalletLinkObject(WalletLinkFolder aFolder) : 
        base(aFolder, WalletObjectType.Link)
    {
    }

    //----------------------------------------------------------------------------
    public int TargetOID
    {
        // Falls back to -1, the value LinkTarget treats as no target.
        get { return TxtBase.TryParseInt32(this["TargetOID"], -1); }
        set
        {
            this["TargetOID"] = value.ToString();
            // The assignment goes through the indexer, so _Update saves it. Clearing the cache
            // makes the next LinkTarget read resolve the new OID.
            m_aLinkTarget = null; // lazy
        }
    }

    //----------------------------------------------------------------------------
    public IWalletObject LinkTarget
    {
        get 
        {
            // Only a found target is cached; while GetIObject returns null, every read repeats the
            // lookup.
            if(m_aLinkTarget == null)
            {
                int nTargetOID = this.TargetOID;
                if(nTargetOID != -1)
                {
                    m_aLinkTarget = Folder.Wallet.GetIObject(nTargetOID);
                }
            }
            return m_aLinkTarget;
        }
    }

    // Overrides of WalletObject
    //----------------------------------------------------------------------------
    public override string Name
    {
        get 
        {
            string sName = base.Name;
            // The link's own non-empty name wins, then the target's name; with no target the
            // result is an empty string.
            if(sName != null && sName != "")
            {
                return sName;
            }
            if(this.LinkTarget != null)
            {
                return this.LinkTarget.Name;
            }
            return string.Empty;
        }
        set { base.Name = value; }
    }
    
    //----------------------------------------------------------------------------
    public override string IconName
    {
        get
        {
            string sIconName = base.IconName;
            if(sIconName != null && sIconName != "")
            {
                return sIconName;
            }
            string sFileName = string.Empty;
            // With no target the result is empty. A target without its own icon gets the default
            // for its type, so a link to a Table shows Table.ico.
            if(this.LinkTarget != null)
            {
                sFileName = this.LinkTarget.IconName;
                if(sFileName == null || sFileName == "")
                {
                    sFileName = WalletIcons.GetDefaultIconName(LinkTarget.ObjectType);
                }
            }
            return sFileName;
        }
    }
    //----------------------------------------------------------------------------
    public override string Notes
    {
        get 
        {
            string sNotes = base.Notes;
            if(sNotes != null && sNotes != "")
            {
                return sNotes;
            }
            if(this.LinkTarget != null)
            {
                return this.LinkTarget.Notes;
            }
            return string.Empty;
        }
        set { base.Notes = value; }
    }
    //----------------------------------------------------------------------------
    public override WalletPreviewItem[] GetPreviewItems()
    {
         if(this.LinkTarget != null)
         {
             return this.LinkTarget.GetPreviewItems();
         }
         return null;
    }
    
    //----------------------------------------------------------------------------
    internal override void OnInitDefault()
    {
        // Gives a new link the current time instead of 0, the fallback that would make
        // FindLeastRecentlyUsed pick it first.
        this.Visit();
    }

    //----------------------------------------------------------------------------
    internal int TargetVisitStamp
    {
    	get { return TxtBase.TryParseInt32(this["TargetVisitStamp"], 0); }
    }

    //----------------------------------------------------------------------------
    internal void Visit()
    {
    	int nVisitStamp = WalletModel.GenerateTimeStamp();
    	// SetValueWithoutSaving marks the record dirty but skips _Update. The stamp is therefore
    	// not refreshed and the folder's table is not saved.
    	this.SetValueWithoutSaving("TargetVisitStamp", nVisitStamp.ToString());
    }

    //----------------------------------------------------------------------------
    public override string URL
    {
        get
        {
            if(this.LinkTarget == null)
            {
                return "";
            }
            // Only a target that is a WalletObject provides a URL; any other IWalletObject gives
            // an empty string.
            if(!(this.LinkTarget is WalletObject))
            {
                return "";
            }
            return (this.LinkTarget as WalletObject).URL;
        }
    }
}
//--------------------------------------------------------------------------------
} // namespace
