/*
 * A folder for plain text notes: it creates WalletNotesObject instances and takes the default name
 * of a new note from TxtImpl.
 */
using Quatetec.Csv;
using Quatetec.Util;


namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// WalletFolder specialized to host WalletNotesObjects.
/// </summary>
public class WalletNotesFolder : WalletFolder
{
    // Methods
    //----------------------------------------------------------------------------
    public WalletNotesFolder(Wallet aWallet, WalletFolderInfo aFolderInfo) : 
        base(aWallet, aFolderInfo)
    {
    }

    //----------------------------------------------------------------------------
    public WalletNotesFolder(Wallet aWallet, CsvRecord aFolderRecord) : 
        base(aWallet, aFolderRecord)
    {
    }
    // Overrides and functions of WalletFolder
    //----------------------------------------------------------------------------
    protected override string OnGetDefaultObjectName()
    {
        return TxtImpl.Get("WalletNotesFolder_DefaultTextNoteName", null);
    }

    //----------------------------------------------------------------------------
    protected override WalletObject OnCreateObject()
    {
        // Each object created here has type TextNote and adds no behaviour to WalletObject.
        return new WalletNotesObject(this);
    }
}
//--------------------------------------------------------------------------------
} // namespace
