/*
 * Hosts link objects, each pointing at another wallet object through the OID stored in an added
 * TargetOID column beside a TargetVisitStamp column. LinkHere checks a candidate with CanLinkHere,
 * creates a link with CreateObject and inserts it, which stores the table. RemoveDeadLinks drops
 * links whose target no longer resolves. FindLeastRecentlyUsed compares the visit stamps to pick
 * the link visited longest ago.
 */
using System;

using Quatetec.Csv;

using Quatetec.SubFileSystem;


namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// WalletFolder specialized to host WalletLinkObjects.
/// </summary>
public class WalletLinkFolder : WalletFolder
{
    // Methods
    //----------------------------------------------------------------------------
    public WalletLinkFolder(Wallet aWallet, WalletFolderInfo aFolderInfo) : 
        base(aWallet, aFolderInfo)
    {
    }

    //----------------------------------------------------------------------------
    public WalletLinkFolder(Wallet aWallet, CsvRecord aFolderRecord) : 
        base(aWallet, aFolderRecord)
    {
    }

    // Overrides and functions of WalletFolder
    //----------------------------------------------------------------------------
    protected override void OnInitTableSchema(CsvTable aCsvTable)
    {
		// These columns back WalletLinkObject.TargetOID and WalletLinkObject.TargetVisitStamp.
		aCsvTable.AddColumn("TargetOID");
		aCsvTable.AddColumn("TargetVisitStamp");
    }

    //----------------------------------------------------------------------------
    protected override string OnGetDefaultObjectName()
    {
		// A new link gets no default name; a link without its own name shows its target's name
		// through WalletLinkObject.Name.
		return null;
    }

    //----------------------------------------------------------------------------
    protected override WalletObject OnCreateObject()
    {
        return new WalletLinkObject(this);
    }
    
    // Public methods
    //----------------------------------------------------------------------------
    public bool CanLinkHere(IWalletObject aObject)
    {
        // Rejects, in this order: a null object; this folder being a meta folder (OID 1, 2 or 3;
        // the root does not count because bIncludeRoot is false); a link as target, so links never
        // chain; the folder itself; and a target that is the root (0) or a meta folder. For
        // example, a folder with OID 2 accepts nothing.
        if(aObject == null)
        {
            return false;
        }
        if(WalletModel.IsMetaFolderOID(OID, false))
        {
            return false;
        }
        if(aObject.ObjectType == WalletObjectType.Link)
        {
            return false;
        }
        if(aObject.OID == this.OID)
        {
            return false;
        }
        if (aObject.OID == 0/*Minimal OID*/ || WalletModel.IsMetaFolderOID(aObject.OID, false))
        {
            return false;
        }
        return true;
    }

    //----------------------------------------------------------------------------
    /// <summary>
    /// Inserts new link, pointing to the provided object.
    /// Returns Null, if such a link cannot be created.
    /// </summary>
    public WalletLinkObject LinkHere(IWalletObject aObject)
    {
        if(aObject == null)
        {
            return null;
        }
        if(!CanLinkHere(aObject))
        {
            return null;
        }
        
        // create new empty link
        WalletLinkObject aLink = (WalletLinkObject) this.CreateObject();
        // Setting TargetOID clears the link's cached target. InsertObject then places the link by
        // OID and saves the folder's table.
        aLink.TargetOID = aObject.OID;
        this.Objects.InsertObject(aLink);
        return aLink;
    }

    //----------------------------------------------------------------------------
    /// <summary>
    /// Removes links that point to non-existing objects.
    /// </summary>
    internal void RemoveDeadLinks()
    {
        WalletObjects aLinks = this.Objects;
        int nIndex = 0;   
        // The index advances only when a link stays, because removing a link shifts the next one
        // into nIndex. InternalRemoveAt does not save, so the table is not stored here.
        while(nIndex < aLinks.Count)
        {
            int nTargetOID = ((WalletLinkObject)aLinks[nIndex]).TargetOID;
            IWalletObject aTarget = this.Wallet.GetIObject(nTargetOID);
            if(aTarget == null)
            {
                aLinks.InternalRemoveAt(nIndex);
            }
            else
            {
                nIndex++;
            }
        }
    }

    //----------------------------------------------------------------------------
    internal int FindLeastRecentlyUsed()
    {
    	// The strict < keeps the first link in OID order when stamps tie, and an empty folder
    	// yields -1. With stamps 50, 20 and 20, the second link's OID is returned. A stamp that
    	// doesn't parse reads as 0, so such a link is chosen first.
    	int nLastVisitStamp = int.MaxValue;
    	int nFoundOID = -1;
    	foreach(WalletLinkObject aLink in Objects)
        {
    		int nStamp = aLink.TargetVisitStamp;
    		if(nStamp < nLastVisitStamp)
            {
    			nLastVisitStamp = nStamp;
    			nFoundOID = aLink.OID;
    		}
    	}
    	return nFoundOID;
    }
}
//--------------------------------------------------------------------------------
} // namespace
