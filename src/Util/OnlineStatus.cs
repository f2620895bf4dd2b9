namespace Quatetec.Util
{
	/// <summary>
	/// Online means the device has an available network; the host name is not checked.
	/// </summary>
	public class OnlineStatus : OnlineStatusImpl
	{
		public static bool IsOnline(string sHost)
		{
			return IsNetworkAvailable();
		}
	}
}
