/*
 * Reports whether Android has an active, available network, using a connectivity manager taken
 * from the context passed to the setter, which MsgBoxImpl.SetContext calls.
 */
namespace Quatetec.Util
{
	public class OnlineStatusImpl
	{
		private static Android.Content.Context g_aContext;

		public static Android.Content.Context Context
		{
			set
			{
				if(value != null)
				{
					g_aContext = value;
					g_aConnectivityManager = (Android.Net.ConnectivityManager)g_aContext.GetSystemService(Android.Content.Context.ConnectivityService);
				}
			}
		}

		private static Android.Net.ConnectivityManager g_aConnectivityManager;

		internal static bool IsNetworkAvailable()
		{
			// Returns false until a non-null context has been set, and also when no network is
			// active.
			if(g_aConnectivityManager != null)
			{
				Android.Net.NetworkInfo ni = g_aConnectivityManager.ActiveNetworkInfo;

				if (ni != null && ni.IsAvailable == true)
					return true;
			}

			return false;
		}
	}

}
