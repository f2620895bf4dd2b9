/*
 * Common members of wallet items: type, id, name, icon, notes, previews.
 */
namespace Quatetec.SubWallet.Model
{
	public interface IWalletObject
	{
		WalletObjectType ObjectType {get;}
		int OID {get;}
		string Name {get;set;}
		string IconName {get;}
		string Notes {get;}
		WalletPreviewItem[] GetPreviewItems();
	}
}
