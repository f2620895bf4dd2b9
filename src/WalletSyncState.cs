
/*
 * Sync states of a wallet between its local and cloud copies.
 */
namespace Quatetec
{
	public enum WalletSyncState
	{
		NoCloud,
		LocalOnly,
		InSync,
		RemoteOutdated,
		LocalOutdated,
		RemoteOnly,
		Unknown
	}
}
