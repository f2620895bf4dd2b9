// Stand-in for Android.Net (ConnectivityManager, NetworkInfo) of the Android runtime for C#: the
// active network is available when this machine has a network.
namespace Android.Net
{
	public class ConnectivityManager
	{
		public NetworkInfo ActiveNetworkInfo { get { return new NetworkInfo(); } }
	}

	public class NetworkInfo
	{
		public bool IsAvailable
		{
			get { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
		}
	}
}
