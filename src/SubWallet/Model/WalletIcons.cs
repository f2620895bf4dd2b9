/*
 * Maps each wallet object type to the file name of its built-in icon, and holds fixed icon
 * dimensions.
 */
namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// Icons built into the wallet application.
/// </summary>
public class WalletIcons
{
    // Members
    private static int g_nIconWidth;
    private static int g_nIconHeight;

    /// <summary>
    /// Both dimensions are set to 32 before the class is first used.
    /// </summary>
    static WalletIcons()
    {
        g_nIconWidth = 32;
        g_nIconHeight = 32;
    }

    // Methods
    //----------------------------------------------------------------------------
    public static string GetDefaultIconName(WalletObjectType nType)
    {
    	// Link shares Record.ico with Record. Folder, and any type not listed here, gets
    	// Folder.ico through the fallback return after the switch.
    	switch(nType)
        {
    		case WalletObjectType.Folder:
    			return "Folder.ico";
    		case WalletObjectType.Table:
    			return "Table.ico";
    		case WalletObjectType.Record:
    			return "Record.ico";
    		case WalletObjectType.TextNotes:
    			return "Notes.ico";
    		case WalletObjectType.TextNote:
    			return "Note.ico";
    		case WalletObjectType.Links:
    			return "Favorites.ico";
    		case WalletObjectType.Link:
    			return "Record.ico";
    	}
    	return "Folder.ico";
    }
}
//--------------------------------------------------------------------------------
} // namespace
