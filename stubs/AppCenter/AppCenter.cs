// Stand-in for Microsoft.AppCenter (Analytics, Crashes), the analytics/crash service, which NuGet
// does not serve here: it sends nothing.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static void TrackEvent(string name, IDictionary<string, string> properties = null)
		{
		}
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public static class Crashes
	{
		public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
		{
		}
	}
}
