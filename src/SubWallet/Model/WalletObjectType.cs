
/*
 * Kinds of wallet objects, with explicitly assigned, non-contiguous numeric values.
 */
namespace Quatetec.SubWallet.Model
{
	public enum WalletObjectType
	{
		Unknown,
		Folder = 2,
		Table = 3,
		Record = 4,
		TextNotes = 11,
		TextNote = 12,
		Links = 13,
		Link = 14,
	}
}
