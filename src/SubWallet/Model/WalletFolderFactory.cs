/*
 * Maps a folder type to the WalletFolder subclass that handles it, either from a WalletFolderInfo
 * when a folder is created or from a folder-list record when it is loaded. Keychain wallets get
 * keychain-specific classes for plain and table folders. An unknown type yields null.
 */
using Quatetec;
using Quatetec.Util;
using Quatetec.Csv;
using Quatetec.SubFileSystem;


namespace Quatetec.SubWallet.Model
{
    internal class WalletFolderFactory
    {
        internal static WalletFolder CreateFolder (Wallet aWallet, WalletFolderInfo aFolderInfo)
        {
            WalletFolder aFolder = null;

            // Only these four types can be created; any other type returns null.
            switch (aFolderInfo.ObjectType)
            {
                case WalletObjectType.Folder:
                    aFolder = new WalletFolder (aWallet, aFolderInfo);
                    break;

                case WalletObjectType.Table:
                    aFolder = new WalletRecordFolder (aWallet, aFolderInfo);
                    break;
                    
                case WalletObjectType.TextNotes:
                    aFolder = new WalletNotesFolder (aWallet, aFolderInfo);
                    break;
                    
                case WalletObjectType.Links:
                    aFolder = new WalletLinkFolder (aWallet, aFolderInfo);
                    break;

                default:
                    return null;
            }

            return aFolder;
        }

        internal static WalletFolder CreateFolder (Wallet aWallet, CsvRecord aFolderRecord)
        {
            // A type column that cannot be parsed falls back to 0 before the switch.
            WalletObjectType nObjectType = (WalletObjectType) TxtBase.TryParseInt32 (aFolderRecord[4], 0);

            bool bKeychain = aWallet is KeychainWallet;

            switch (nObjectType)
            {
                case WalletObjectType.Folder:
                // Stored type value 1 loads as a plain folder.
                case (WalletObjectType)1: // Support older versions
                    if (!bKeychain)
                        return new WalletFolder (aWallet, aFolderRecord);
                    else
                        return new KeychainWalletFolder (aWallet, aFolderRecord);

                case WalletObjectType.Table:
                    if (!bKeychain)
                        return new WalletRecordFolder (aWallet, aFolderRecord);
                    else
                        return new KeychainWalletRecordFolder (aWallet, aFolderRecord);
                    

                // Notes and link folders use the same class whether or not the wallet is a
                // keychain wallet.
                case WalletObjectType.TextNotes:
                    return new WalletNotesFolder (aWallet, aFolderRecord);

                case WalletObjectType.Links:
                    return new WalletLinkFolder (aWallet, aFolderRecord);

                default:
                    return null;
            }
        }
    }
}
