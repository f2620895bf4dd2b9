using Quatetec.Csv;


namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// WalletObject of the type WalletObjectType.TextNote holding a text notes only.
/// </summary>
public class WalletNotesObject : WalletObject
{
    // Methods
    //----------------------------------------------------------------------------
    internal WalletNotesObject(WalletNotesFolder aFolder) : 
        base(aFolder, WalletObjectType.TextNote)
    {
    }
    
}
//--------------------------------------------------------------------------------
} // namespace
